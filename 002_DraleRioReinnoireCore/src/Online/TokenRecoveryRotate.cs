// SKELETON - to be replaced
namespace DraleRio.Reinnoire.Core.Online;
public sealed partial class TokenRecovery
{
    private Task<RecoveryProgress?> RotateAsync(TokenAdminInfo info) => throw new NotImplementedException();
}
