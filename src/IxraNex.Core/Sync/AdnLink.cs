/*
 * Shared records and exceptions for syncing: batch items and responses from the transport, the
 * retry and pause policy, result and progress summaries, and exceptions separating permanent,
 * temporary and no-proxy failures.
 */
namespace IxraNex.Core.Sync;

public sealed record AdnBatchItem(long Nsu, string ArquivoXmlBase64);
public sealed record AdnBatchResponse(
    int Status,
    IReadOnlyList<AdnBatchItem> Items);
public sealed record SyncPolicy(
    int AttemptsPerBatch = 6,
    IReadOnlyList<int>? DelaysSeconds = null,
    TimeSpan? PauseBetweenBatches = null,
    int MaxBatchItems = 100)
{
    /// <summary>
    /// When DelaysSeconds is null, six delays from 15 to 600 seconds apply.
    /// </summary>
    public IReadOnlyList<int> Delays =>
        DelaysSeconds ?? [15, 30, 60, 120, 300, 600];

    /// <summary>
    /// Defaults to 1.5 seconds when no pause is given.
    /// </summary>
    public TimeSpan Pause =>
        PauseBetweenBatches ?? TimeSpan.FromSeconds(1.5);
}

public sealed record SyncResult(
    long LastNsu,
    int NewDocuments,
    int Batches,
    int Rejected,
    long StartNsu = 0);

public sealed class AdnPermanentException : Exception
{
    public AdnPermanentException(string message) : base(message)
    {
    }
}

public sealed class AdnTemporaryException : Exception
{
    public AdnTemporaryException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown by AdnHttpTransport when a 400 reply lists NoProxyCode.
/// </summary>
public sealed class AdnNoProxyException : Exception
{
    public AdnNoProxyException()
        : base("Sem procuração da empresa para o certificado usado")
    {
    }
}

public sealed record SyncProgress(long Nsu, int Documents);
