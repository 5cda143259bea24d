// SKELETON - to be replaced
namespace DraleRio.Reinnoire.Core.UI;
public sealed class PinGate(IPinPrompt prompt, IWorkRunner runner)
{
    public Task<(bool Finished, T? Result)> RunAsync<T>(bool needsPin, PinRequest request, Func<string?, T> work, Action started, Action stopped) => throw new NotImplementedException();
}
