/*
 * Runs one schedule for a given time and exposes whether it is busy.
 */
namespace IxraNex.Core.Schedules;

public interface IScheduleExecutor
{
    bool Busy { get; }

    Task<ScheduleRunResult> RunAsync(ScheduleDef schedule, DateTimeOffset when, CancellationToken cancellation);
}
