/*
 * Exposes Task.Delay through ITaskHelper; cancelling the token ends the wait with a cancelled
 * task.
 */
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

public class TaskHelper : ITaskHelper
{
    public TaskHelper()
    {
    }

    public Task Delay(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }
}
