using System.Text;
using System.Text.RegularExpressions;

namespace IxraNex.Core.Consolidation;

/// <summary>
/// Brings XML folders created by older versions under the current consolidated layout.
/// A MOVE record is written to the journal before each filesystem Move and a DONE record after it, so paths
/// already applied stay idempotent. On failure the journal stays next to the folder, and a new run resumes from it.
/// </summary>
public static partial class FolderMigration
{
    public const string JournalName = "migracao-pastas.journal";

    [GeneratedRegex(@"^\d{4}$")] private static partial Regex YearName();
    [GeneratedRegex(@"^\d{2} - ")] private static partial Regex MonthName();
    [GeneratedRegex(@"^\d{4}-\d{2} a \d{4}-\d{2}$")] private static partial Regex PeriodName();

    public static bool IsNetworkPath(string root) => root.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>True when there is something to migrate there, or a migration was left half done.</summary>
    public static bool NeedsAttention(string root)
    {
        // A root that cannot be read reports nothing to do rather than throwing.
        try
        {
            if (!Directory.Exists(root)) return false;
            // A leftover journal means a run stopped partway or ended with problems.
            if (File.Exists(Path.Combine(root, JournalName))) return true;
            return OldMonthFolders(root).Any() || OldPeriodFolders(root).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static IEnumerable<(string Year, string Month, string Source, string Name)> OldMonthFolders(string root)
    {
        // Every direct child of a month folder is yielded as a company folder.
        foreach (var year in Directory.EnumerateDirectories(root).Where(d => YearName().IsMatch(Path.GetFileName(d))))
            foreach (var month in Directory.EnumerateDirectories(year).Where(d => MonthName().IsMatch(Path.GetFileName(d))))
                foreach (var company in Directory.EnumerateDirectories(month))
                    yield return (Path.GetFileName(year), Path.GetFileName(month), company, Path.GetFileName(company));
    }

    private static IEnumerable<(string Source, string Company, string Period)> OldPeriodFolders(string root)
    {
        var periods = Path.Combine(root, "Períodos");
        if (!Directory.Exists(periods)) yield break;
        foreach (var company in Directory.EnumerateDirectories(periods))
            foreach (var period in Directory.EnumerateDirectories(company).Where(d => PeriodName().IsMatch(Path.GetFileName(d))))
                yield return (period, Path.GetFileName(company), Path.GetFileName(period));
    }

    public static MigrationOutcome Run(string root, MigrationPlan plan, Action<int, int>? progress = null)
    {
        var journal = Path.Combine(root, JournalName);
        // DONE paths match regardless of letter case.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(journal))
            foreach (var line in File.ReadAllLines(journal, Encoding.UTF8))
                if (line.StartsWith("DONE\t", StringComparison.Ordinal)) done.Add(line[5..]);

        var problems = new List<MigrationConflict>(plan.Conflicts);
        int moved = 0, already = 0;
        int index = 0;
        foreach (var move in plan.Moves)
        {
            // Progress is 1-based: the first move reports (1, Count) and the last reports (Count,
            // Count).
            progress?.Invoke(++index, plan.Moves.Count);
            // A source listed in a DONE record counts as already done, not moved. So does a source
            // that is gone while its destination exists, as when a run stopped between Move and
            // its DONE record.
            if (done.Contains(move.Source) || (!Directory.Exists(move.Source) && Directory.Exists(move.Destination)))
            { already++; continue; }
            try
            {
                // Do not merge into a place that already has files (previous consolidations may have put them there).
                if (Directory.Exists(move.Destination) && Directory.EnumerateFileSystemEntries(move.Destination).Any())
                { problems.Add(new MigrationConflict(move.Source, "destino_existe")); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(move.Destination)!);
                // This record is written before Move so that an interrupted run leaves its intent
                // in the journal. Only DONE records are read back.
                File.AppendAllText(journal, $"MOVE\t{move.Source}\t{move.Destination}\n", Encoding.UTF8);
                // This delete is not recursive, and the check above has shown the destination is
                // empty. Directory.Move fails when the destination already exists.
                if (Directory.Exists(move.Destination)) Directory.Delete(move.Destination); // the empty shell a previously interrupted run may have left
                Directory.Move(move.Source, move.Destination);
                File.AppendAllText(journal, "DONE\t" + move.Source + "\n", Encoding.UTF8);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { problems.Add(new MigrationConflict(move.Source, "bloqueada")); }
        }
        // Old layer folders that became empty leave the explorer with something that looks like files.
        TidyEmptyOldFolders(root);
        // Plan conflicts count as problems too, so any conflict keeps the journal and
        // NeedsAttention keeps returning true.
        if (problems.Count == 0 && File.Exists(journal)) File.Delete(journal);
        return new MigrationOutcome(moved, already, problems);
    }

    /// <summary>Removes the old year/month and Períodos layers once they are empty; a folder with something left is left alone.</summary>
    private static void TidyEmptyOldFolders(string root)
    {
        try
        {
            // ToList takes each listing before folders are deleted from it. Every subfolder of a
            // year is tried, not only month-named ones.
            foreach (var year in Directory.EnumerateDirectories(root).Where(d => YearName().IsMatch(Path.GetFileName(d))).ToList())
            {
                foreach (var month in Directory.EnumerateDirectories(year).ToList()) TryRemoveEmpty(month);
                TryRemoveEmpty(year);
            }
            var periods = Path.Combine(root, "Períodos");
            if (Directory.Exists(periods))
            {
                foreach (var company in Directory.EnumerateDirectories(periods).ToList()) TryRemoveEmpty(company);
                TryRemoveEmpty(periods);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryRemoveEmpty(string folder)
    {
        try { if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
