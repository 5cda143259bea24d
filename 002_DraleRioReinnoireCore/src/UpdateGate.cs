// SKELETON - to be replaced
namespace DraleRio.Reinnoire.Core;
public sealed class UpdateGate
{
    public UpdateGate(Version? running = null) { } // TEMPORARY (app branch): drop at merge
    public void ApplyAppcast(string appcastXml) => throw new NotImplementedException(); // TEMPORARY (app branch)
    public event Action? Changed;
    public bool IsUpdateRequired => throw new NotImplementedException();
    public Version? RequiredVersion => throw new NotImplementedException();
    public bool TryEnter() => throw new NotImplementedException();
}
