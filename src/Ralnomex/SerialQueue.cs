/*
 * Runs queued work strictly one job after another by chaining each new job as a continuation of
 * the previous job's task. The last task is held only through a weak reference under a lock; when
 * that reference is empty, the next job starts fresh with Task.Run.
 */
using System.Threading.Tasks;

namespace Ralnomex
{
    /// <summary>
    /// A queue that makes sure that jobs queued using its Enqueue methods are ran one after another
    /// while minimizing Task allocations
    /// </summary>
    public class SerialQueue
    {
        private readonly object _locker = new object();
        /// <summary>
        /// Holds the tail of the chain without keeping that task alive.
        /// </summary>
        private readonly System.WeakReference<Task> _lastTask = new System.WeakReference<Task>(null);

        public Task Enqueue(System.Action action)
        {
            // Wraps the action as a function returning true, so it shares the generic path.
            return Enqueue(() =>
            {
                action();
                return true;
            });
        }

        public Task<T> Enqueue<T>(System.Func<T> function)
        {
            lock (_locker)
            {
                Task<T> task;
                // A continuation runs whatever the outcome of the previous task, so a job that
                // throws does not stop the next one.
                if (_lastTask.TryGetTarget(out var lastTask))
                    task = lastTask.ContinueWith(_ => function(), TaskContinuationOptions.ExecuteSynchronously);
                else
                    task = Task.Run(function);

                // The tail is set inside the lock, so each enqueue chains onto the task from the
                // call before it.
                _lastTask.SetTarget(task);
                return task;
            }
        }

        public Task Enqueue(System.Func<Task> asyncAction)
        {
            lock (_locker)
            {
                Task task;
                // Unwrap makes the returned task finish when the async job finishes, not when it
                // starts, so the next job waits for the whole async body.
                if (_lastTask.TryGetTarget(out var lastTask))
                    task = lastTask.ContinueWith(_ => asyncAction(), TaskContinuationOptions.ExecuteSynchronously).Unwrap();
                else
                    task = Task.Run(asyncAction);

                _lastTask.SetTarget(task);
                return task;
            }
        }

        public Task<T> Enqueue<T>(System.Func<Task<T>> asyncFunction)
        {
            lock (_locker)
            {
                Task<T> task;
                // Same chaining as above; the unwrapped task carries the async function's result.
                if (_lastTask.TryGetTarget(out var lastTask))
                    task = lastTask.ContinueWith(_ => asyncFunction(), TaskContinuationOptions.ExecuteSynchronously).Unwrap();
                else
                    task = Task.Run(asyncFunction);

                _lastTask.SetTarget(task);
                return task;
            }
        }
    }
}
