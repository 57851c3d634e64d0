namespace IxraNex.Core.Consolidation;

/// <summary>
/// DANFSe PDF page marks.
/// </summary>
public enum DanfseWatermark
{
    None,
    Cancelled,
    Substituted,
}
