namespace IxraNex.Core.Consolidation;

/// <summary>
/// A plan for bringing folders created by older versions under the current consolidated layout: the moves to
/// make, the folders that cannot be moved, and whether the root is a network folder.
/// </summary>
public sealed record MigrationPlan(
    IReadOnlyList<MigrationMove> Moves,
    IReadOnlyList<MigrationConflict> Conflicts,
    bool NetworkFolder)
{
    /// <summary>
    /// A plan with only conflicts is not empty, and Run copies those conflicts into the outcome's
    /// problems.
    /// </summary>
    public bool IsEmpty => Moves.Count == 0 && Conflicts.Count == 0;
}

public sealed record MigrationOutcome(int Moved, int AlreadyDone, IReadOnlyList<MigrationConflict> Problems);
