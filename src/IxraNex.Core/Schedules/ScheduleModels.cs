/*
 * Defines the records that describe schedules and run outcomes, plus a mutable ScheduleSnapshot
 * that gathers the schedule items, a Handled map, pending reports and the last warned day.
 * IScheduleStore loads, saves and clears a snapshot, and the in-memory store simply holds one
 * instance in a field.
 */
namespace IxraNex.Core.Schedules;

public sealed record ScheduleDef(
    string Id,
    string Name,
    bool Active,
    string PeriodKind,
    int PeriodN,
    int? StartYear,
    int? StartMonth,
    int? EndYear,
    int? EndMonth,
    string Recurrence,
    string RunTime,
    IReadOnlyList<int> Weekdays,
    int MonthDay,
    string RunDate,
    IReadOnlyList<long> CompanyIds,
    double UpdatedAt,
    double LastRunAt);

public sealed record ScheduleList(
    bool Enabled,
    double ServerTime,
    double SessionExpiresAt,
    IReadOnlyList<ScheduleDef> Items);

public sealed record ScheduleRunResult(string Status, string Code, long? RunId);

public sealed record PendingReport(string ScheduleId, string Status, string Code, long? RunId, long AtUnix);

public sealed class ScheduleSnapshot
{
    public bool Enabled { get; set; }
    public double SessionExpiresAt { get; set; }
    public double SkewSeconds { get; set; }
    public List<ScheduleDef> Items { get; set; } = new();
    public Dictionary<string, long> Handled { get; set; } = new();
    public List<PendingReport> Pending { get; set; } = new();
    public string LastWarnedDay { get; set; } = "";
}

public interface IScheduleStore
{
    ScheduleSnapshot Load();
    void Save(ScheduleSnapshot snapshot);
    void Clear();
}

public sealed class MemoryScheduleStore : IScheduleStore
{
    private ScheduleSnapshot _snapshot = new();

    /// <summary>
    /// Returns the held instance itself rather than a copy, so edits to a loaded snapshot are seen
    /// by later Load calls even before Save.
    /// </summary>
    public ScheduleSnapshot Load() => _snapshot;

    public void Save(ScheduleSnapshot snapshot) => _snapshot = snapshot;

    /// <summary>
    /// Resets to a new snapshot, so Enabled becomes false and every collection is empty.
    /// </summary>
    public void Clear() => _snapshot = new ScheduleSnapshot();
}
