/*
 * Two immutable records: a source with destination details, or a source with a reason.
 */
namespace IxraNex.Core.Consolidation;

public sealed record MigrationMove(string Source, string Destination, string Company, string What);
public sealed record MigrationConflict(string Source, string Reason);
