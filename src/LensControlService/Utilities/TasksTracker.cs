/*
 * Keeps a list of started tasks so that shutdown code can wait for all of them. Each Run overload
 * starts work on the thread pool and registers the task through Add. Under the lock, Add first
 * drops tasks that finished successfully, so faulted and cancelled tasks stay until
 * WaitForAllTasksToComplete observes them.
 */
using System.Threading;

namespace LensControlService.Utilities {
    public class TasksTracker {
        private readonly List<Task> tasks = [];
        private readonly Lock syncLock = new();

        public void Run(Func<Task> function) {
            Add(Task.Run(function));
        }

        public void Run(Action action) {
            Add(Task.Run(action));
        }
        public void Run<TResult>(Func<TResult> function) {
            Add(Task.Run(function));
        }

        public void RunLongRunning(Func<Task> function) {
            // Unwrap makes the tracked task finish when the async function's task finishes, not
            // when the function first yields.
            Add(Task.Factory.StartNew(function, TaskCreationOptions.LongRunning).Unwrap());
        }

        public Task Add(Task task) {

            using (syncLock.EnterScope()) {
                RemoveCompleted();
                tasks.Add(task);
            }

            return task;
        }

        public void WaitForAllTasksToComplete(CancellationToken cancellationToken) {

            Task[] tasksCopy;

            using (syncLock.EnterScope()) {
                // The snapshot is taken under the lock, so tasks added during the wait are not
                // waited for and Add can keep changing the list.
                tasksCopy = [.. tasks];
            }

            try {
                Task.WaitAll(tasksCopy, cancellationToken);
            }
            catch (AggregateException ex) when (AllExceptionsAreCancellation(ex)) {
                throw new OperationCanceledException("One or more tracked tasks were cancelled during shutdown", ex);
            }
        }

        private static bool AllExceptionsAreCancellation(AggregateException ex) {
            return ex.Flatten().InnerExceptions.All(inner => inner is OperationCanceledException);
        }

        private void RemoveCompleted() {
            tasks.RemoveAll(task => task.IsCompletedSuccessfully);
        }
    }
}
