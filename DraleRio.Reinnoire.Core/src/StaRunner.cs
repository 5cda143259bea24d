/*
 * Runs each work item on a new background STA thread and hands back its result or exception
 * through a task, with a new thread per call that does not keep the process alive.
 */
namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Runs work on a dedicated background STA thread, as the CertEnroll COM objects require. A
/// dedicated thread also keeps those objects off any UI apartment and off the thread the
/// operation was requested on.
/// </summary>
public sealed class StaRunner : IWorkRunner
{
    public Task<T> RunAsync<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously stops awaiting code from continuing on the STA thread
        // when the result is set.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                tcs.SetResult(work());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "CertEnroll STA",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }
}
