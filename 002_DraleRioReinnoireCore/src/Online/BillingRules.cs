// SKELETON - to be replaced
namespace DraleRio.Reinnoire.Core.Online;
public static class BillingRules
{
    public static BillingData Normalize(BillingData billing) => throw new NotImplementedException();
    public static IEnumerable<(UI.BillingField Field, string Key)> Validate(BillingData billing) => throw new NotImplementedException();
}
