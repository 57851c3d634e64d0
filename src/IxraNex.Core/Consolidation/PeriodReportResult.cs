namespace IxraNex.Core.Consolidation;

/// <summary>
/// Summary of period report artifact generation.
/// </summary>
/// <param name="Folder">Absolute period folder path.</param>
/// <param name="Issued">Generated issued report count.</param>
/// <param name="Received">Generated received report count.</param>
/// <param name="Warnings">Warnings raised during generation.</param>
public sealed record PeriodReportResult(
    string Folder,
    int Issued,
    int Received,
    IReadOnlyList<string> Warnings);
