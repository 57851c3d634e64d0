/*
 * Bundles read-only lists of run summaries and per-company period reports.
 */
namespace IxraNex.Core.Client;

public sealed record PeriodSummary(IReadOnlyList<RunSummary> Runs, IReadOnlyList<PeriodReport> Reports);
