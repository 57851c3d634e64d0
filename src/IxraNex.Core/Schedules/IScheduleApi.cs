/*
 * Gets the schedule list and reports one schedule's status, code, optional run id and time.
 */
namespace IxraNex.Core.Schedules;

public interface IScheduleApi
{
    Task<ScheduleList> GetSchedulesAsync(CancellationToken cancellation);

    Task ReportScheduleAsync(
        string scheduleId,
        string status,
        string code,
        long? runId,
        DateTimeOffset at,
        CancellationToken cancellation);
}
