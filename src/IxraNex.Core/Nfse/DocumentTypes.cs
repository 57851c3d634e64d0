namespace IxraNex.Core.Nfse;

/// <summary>
/// Any value other than Issued or Received, including one outside the enum, maps to
/// NAO_CLASSIFICADAS, so a folder name is always returned.
/// </summary>
public static class DocumentDirectionExtensions
{
    /// <summary>The folder name for documents of this direction.</summary>
    public static string FolderName(this DocumentDirection direction) => direction switch
    {
        DocumentDirection.Issued => "EMITIDAS",
        DocumentDirection.Received => "RECEBIDAS",
        _ => "NAO_CLASSIFICADAS",
    };
}

/// <summary>
/// A party named on a document. Every field left out is empty rather than
/// missing.
/// </summary>
public sealed record Party(
    string Document = "",
    string Name = "",
    string MunicipalRegistration = "",
    string Address = "",
    string Phone = "",
    string Email = "",
    string StreetLine = "",
    string CityCode = "",
    string Zip = "");
