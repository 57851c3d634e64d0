using IxraNex.Core.Nfse;

namespace IxraNex.Core.Consolidation;

public interface IDanfseRenderer
{
    /// <summary>
    /// Required; the watermark overload falls back here when not overridden.
    /// </summary>
    void Render(ParsedNfse note, string outputPath);

    /// <summary>
    /// Renders applying a status watermark. The base implementation ignores it so
    /// existing renderers and test doubles keep compiling.
    /// </summary>
    void Render(ParsedNfse note, string outputPath, DanfseWatermark watermark)
    {
        // Drops the watermark; implementers that draw one must override this overload.
        Render(note, outputPath);
    }

    /// <summary>
    /// True when an existing rendered file was produced by the <b>current</b> renderer
    /// version and watermark, so it can be kept instead of re-rendered. A file from an
    /// older renderer (e.g. one still carrying a watermark that no longer matches its
    /// status) returns false so the caller replaces it with the canonical output.
    /// </summary>
    bool IsCurrent(string pdfPath, DanfseWatermark watermark = DanfseWatermark.None) => true;
}
