namespace IxraNex.Core.Nfse;

/// <summary>The direction of a downloaded document.</summary>
public enum DocumentDirection
{
    Issued,
    Received,
    /// <summary>
    /// For documents that are neither issued nor received.
    /// </summary>
    Unclassified,
}
