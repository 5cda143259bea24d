// SKELETON - to be replaced
namespace DraleRio.Reinnoire.Core;
public sealed class UpdateGate
{
    public event Action? Changed;
    public bool IsUpdateRequired => throw new NotImplementedException();
    public Version? RequiredVersion => throw new NotImplementedException();
    public bool TryEnter() => throw new NotImplementedException();
}
