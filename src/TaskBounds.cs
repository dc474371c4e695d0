/*
 * Waits for a task for at most a given time. It throws OperationCanceledException if the caller
 * cancels first and TimeoutException if the deadline passes first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlvaRio.SellerChecker
{
    internal static class TaskBounds
    {
        internal static async Task<T> Within<T>(Task<T> task, int milliseconds, CancellationToken token)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var delay = Task.Delay(milliseconds, deadline.Token);
                var winner = await Task.WhenAny(task, delay);
                // Cancelling the linked source stops the pending delay once the task wins.
                if (winner == task) { deadline.Cancel(); return await task; }
                // The abandoned task keeps running, and its later fault is read so it is not left
                // unobserved.
                ObserveFailure(task);
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("The operation timed out.");
            }
        }

        private static void ObserveFailure(Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
