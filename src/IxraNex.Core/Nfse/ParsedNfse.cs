/*
 * ParsedNfse holds the parse results and, given a company CNPJ, reports whether the note was
 * issued or received; NfseEvent is the shape returned by ReadEvent.
 */
namespace IxraNex.Core.Nfse;

public sealed record ParsedNfse(
    string AccessKey, DateOnly Competence, string ContentHash,
    Party Provider, Party Taker, Party Intermediary,
    IReadOnlyDictionary<string, string> Fields, Party Destination = null)
{
    /// <summary>
    /// Compares normalized values with the provider first, so a company that is both provider and
    /// taker gets Issued; an empty normalized company always yields Unclassified.
    /// </summary>
    public DocumentDirection DirectionFor(string companyCnpj)
    {
        var company = Cnpj.Normalize(companyCnpj);
        if (company.Length > 0 && company == Cnpj.Normalize(Provider.Document))
            return DocumentDirection.Issued;
        if (company.Length > 0 && company == Cnpj.Normalize(Taker.Document))
            return DocumentDirection.Received;
        return DocumentDirection.Unclassified;
    }
}

public sealed record NfseEvent(
    string AccessKey, string EventCode, string Description,
    string EventAt, bool CancelsNote, bool SubstitutesNote);
