/*
 * Holds a company's CNPJ and name, plus a mutable tally of document counts by outcome, a folder
 * path and warnings; every count is a plain settable property, so nothing here keeps the counts
 * consistent with each other.
 */
namespace IxraNex.Core.Consolidation;

public sealed record Company(string Cnpj, string Name);

public sealed class ConsolidationResult
{
    public int NewDocuments { get; set; }
    public int ExistingDocuments { get; set; }
    public int ChangedDocuments { get; set; }
    public int RejectedDocuments { get; set; }
    public int CancelledDocuments { get; set; }
    public int IgnoredEvents { get; set; }
    public int TotalDocuments { get; set; }
    public int IssuedDocuments { get; set; }
    public int ReceivedDocuments { get; set; }
    public int UnclassifiedDocuments { get; set; }
    public int PdfErrors { get; set; }
    public int NotesWithoutReformGroup { get; set; }
    public int PdfsRefreshed { get; set; }
    public int CancelledInFolder { get; set; }
    public int SubstitutedInFolder { get; set; }
    public string Folder { get; set; } = "";
    /// <summary>
    /// Get-only, so the list is created once with the result and callers add warnings to it rather
    /// than replacing it.
    /// </summary>
    public List<string> Warnings { get; } = [];
}
