namespace IxraNex.Core.Consolidation;

/// <summary>
/// Watermark applied to a rendered DANFSe based on the authoritative status.
/// </summary>
public enum DanfseWatermark
{
    /// <summary>
    /// First member, so default(DanfseWatermark) and the IsCurrent default both mean no watermark.
    /// </summary>
    None,
    Cancelled,
    Substituted
}
