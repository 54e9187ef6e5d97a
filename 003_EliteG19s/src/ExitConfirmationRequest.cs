/*
 * One-shot cancel signal: the first Cancel completes the task, later calls do nothing, and
 * continuations run asynchronously, not inline on the caller of Cancel.
 */
using System.Threading.Tasks;

namespace EliteG19s
{
    internal sealed class ExitConfirmationRequest
    {
        private readonly TaskCompletionSource<bool> cancellationSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal bool IsCancellationRequested => cancellationSource.Task.IsCompleted;
        internal Task CancellationTask => cancellationSource.Task;

        internal void Cancel()
        {
            cancellationSource.TrySetResult(true);
        }
    }
}
