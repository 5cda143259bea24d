/*
 * Runs token work that may need the holder's PIN on the work runner. The PIN is asked through the
 * prompt first; a PIN the token calls wrong is asked for again with the token's message, and a
 * cancelled prompt ends the run unfinished.
 */
namespace DraleRio.Reinnoire.Core.UI;

public sealed class PinGate(IPinPrompt prompt, IWorkRunner runner)
{
    /// <summary>
    /// (false, default) when the holder cancels the prompt; otherwise the work's result. started
    /// and stopped bracket each run of the work.
    /// </summary>
    public async Task<(bool Finished, T? Result)> RunAsync<T>(bool needsPin, PinRequest request, Func<string?, T> work, Action started, Action stopped)
    {
        string? error = null;
        while (true)
        {
            string? pin = null;
            if (needsPin && (pin = await prompt.RequestPinAsync(request, error)) is null)
                return (false, default);
            started();
            try
            {
                return (true, await runner.RunAsync(() => work(pin)));
            }
            catch (TokenPinException ex) when (needsPin && ex.Failure == TokenPinFailure.WrongPin)
            {
                AppLog.Info("The token refused the PIN; asking again");
                error = ex.Message;
            }
            finally
            {
                stopped();
            }
        }
    }
}
