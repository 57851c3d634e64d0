namespace IxraNex.Core.Schedules;

public interface IScheduleStore
{
    ScheduleSnapshot Load();

    void Save(ScheduleSnapshot snapshot);

    void Clear();
}
