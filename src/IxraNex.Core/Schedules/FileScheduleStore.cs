using System.Text.Json;

namespace IxraNex.Core.Schedules;

/// Reads and writes the `schedules.json` in the data folder. Writes to a temp file
/// first and then swaps it in, so a power cut never leaves the file half-written.
/// A missing or damaged file is treated as "no saved state" so the app never throws
/// on startup because of a bad config file.
public sealed class FileScheduleStore : IScheduleStore
{
    private readonly object _lock = new();
    /// <summary>
    /// After the first Load the file is not read again. Every Load returns this same instance, so
    /// changes a caller makes are visible to other callers before Save.
    /// </summary>
    private ScheduleSnapshot? _cached;

    public FileScheduleStore(string dataFolder)
    {
        _dataFolder = dataFolder;
    }

    private string _dataFolder;

    private string FilePath => System.IO.Path.Combine(_dataFolder, "schedules.json");

    public ScheduleSnapshot Load()
    {
        lock (_lock)
        {
            if (_cached is not null) return _cached;
            try
            {
                // A file holding the JSON literal null also yields an empty snapshot.
                _cached = System.IO.File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<ScheduleSnapshot>(System.IO.File.ReadAllText(FilePath)) ?? new ScheduleSnapshot()
                    : new ScheduleSnapshot();
            }
            catch (Exception err) when (err is JsonException or System.IO.IOException or UnauthorizedAccessException)
            {
                // Damaged or locked file: continue as if there were no saved state.
                _cached = new ScheduleSnapshot();
            }
            return _cached;
        }
    }

    public void Save(ScheduleSnapshot snapshot)
    {
        lock (_lock)
        {
            // The cache takes the snapshot before the write, so this state survives for the rest
            // of the session even if the write fails.
            _cached = snapshot;
            try
            {
                System.IO.Directory.CreateDirectory(_dataFolder);
                // The temp file sits next to the target so the move stays within one folder and
                // volume.
                var temp = FilePath + ".tmp";
                System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(snapshot));
                // Move(temp, target, overwrite: true) is an atomic replace on NTFS/Windows.
                System.IO.File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception err) when (err is System.IO.IOException or UnauthorizedAccessException)
            {
                // Non-critical: the app must not crash just because it could not persist
                // the state. The next save attempt tries again.
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            // The cache resets even when the delete fails, so Load does not return the previous
            // owner's state again in this session.
            _cached = new ScheduleSnapshot();
            try { System.IO.File.Delete(FilePath); }
            catch (Exception err) when (err is System.IO.IOException or UnauthorizedAccessException)
            {
                // Ignore: file did not exist or was in use.
            }
        }
    }
}
