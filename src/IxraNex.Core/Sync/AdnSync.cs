using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using IxraNex.Core.Nfse;

namespace IxraNex.Core.Sync;

/// The NSU synchronization engine: asks for the batches in sequence, validates each
/// one, decompresses and archives it — all for one taxpayer company.
///
/// Every batch goes through `AdnArchive.StoreBatch` in one go: this class never
/// leaves a half-saved batch behind when it cuts off (rate limit, lost connection,
/// process shut down). On a rerun the archive itself tells where to resume from.
///
/// Nothing in here silently skips a bad document: it is stored as `Invalid` with its
/// original XML (needed for manual checks), the hash is computed even when the
/// document did not make it, and the batch count comes from the data — never from the
/// batch field nobody confirmed.
public sealed class AdnSync
{
    private static readonly HashSet<int> RetryableStatus = [429, 500, 502, 503, 504];

    private readonly IAdnTransport _transport;
    private readonly AdnArchive _archive;
    private readonly SyncPolicy _policy;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Random _random;

    /// `delay` is swappable so tests never wait in real time.
    public AdnSync(
        IAdnTransport transport,
        AdnArchive archive,
        SyncPolicy? policy = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Random? random = null)
    {
        _transport = transport;
        _archive = archive;
        _policy = policy ?? new SyncPolicy(6, null, null, 100);
        _delay = delay ?? Task.Delay;
        _random = random ?? Random.Shared;
    }

    public async Task<SyncResult> SyncAsync(
        string cnpj,
        IProgress<SyncProgress>? progress,
        CancellationToken cancellation)
    {
        var nsu = _archive.GetLastNsu(cnpj);
        var startNsu = nsu;
        var batches = 0;
        var newDocuments = 0;
        var rejected = 0;

        while (true)
        {
            cancellation.ThrowIfCancellationRequested();

            var response = await RequestAsync(nsu, cancellation);
            if (response.Items.Count == 0)
                break; // nothing new: the archive is up to date

            var decoded = DecodeBatch(nsu, response, _policy.MaxBatchItems);
            rejected += decoded.Count(d => d.Kind == ArchivedKind.Invalid);
            var nextNsu = decoded.Max(d => d.Nsu);

            _archive.StoreBatch(cnpj, decoded, nextNsu);

            newDocuments += decoded.Count;
            batches++;
            nsu = nextNsu;
            progress?.Report(new SyncProgress(nsu, newDocuments));

            await _delay(_policy.Pause, cancellation);
        }

        return new SyncResult(nsu, newDocuments, batches, rejected, startNsu);
    }

    /// Turns a batch's raw items into documents; the NSU has to move forward on every one.
    internal static List<ArchivedDocument> DecodeBatch(
        long fromNsu, AdnBatchResponse response, int maxItems)
    {
        if (response.Items.Count > maxItems)
            throw new AdnPermanentException("Lote do ADN acima do limite permitido");

        var result = new List<ArchivedDocument>(response.Items.Count);
        var previousNsu = fromNsu;
        foreach (var item in response.Items)
        {
            if (item.Nsu <= previousNsu)
                throw new AdnPermanentException($"A API repetiu o NSU {item.Nsu}");
            previousNsu = item.Nsu;
            result.Add(Decode(item));
        }
        return result;
    }

    /// The Base64→gzip→UTF-8→reading chain. An unreadable document is not thrown away:
    /// it becomes `Invalid` with the original XML and its hash.
    internal static ArchivedDocument Decode(AdnBatchItem item)
    {
        string xml;
        string hash;
        try
        {
            var compressed = Convert.FromBase64String(item.ArquivoXmlBase64);
            xml = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(SafeGzip.Decompress(compressed));
        }
        catch (Exception exception) when (exception is FormatException
            or InvalidDataException or SizeLimitException or DecoderFallbackException)
        {
            var placeholder = $"<!-- documento ilegível: {exception.GetType().Name} -->";
            return new ArchivedDocument(
                item.Nsu, ArchivedKind.Invalid, null, null,
                placeholder, NfseXml.ContentHash(placeholder));
        }

        hash = NfseXml.ContentHash(xml);

        try
        {
            var evt = NfseXml.ReadEvent(xml);
            if (evt is not null)
                return new ArchivedDocument(item.Nsu, ArchivedKind.Event, evt.AccessKey, null, xml, hash);

            var parsed = NfseXml.Parse(xml);
            return new ArchivedDocument(
                item.Nsu,
                ArchivedKind.Note,
                parsed.AccessKey,
                $"{parsed.Competence.Year:D4}-{parsed.Competence.Month:D2}",
                xml,
                hash);
        }
        catch (NfseFormatException)
        {
            return new ArchivedDocument(item.Nsu, ArchivedKind.Invalid, null, null, xml, hash);
        }
    }

    /// The network call with its retries. Transient errors (429, 5xx, connection lost)
    /// are tried again after a backoff with jitter; permanent ones (401/403/4xx) stop
    /// right away so no credential is retried. 204/404 means the archive is up to date.
    private async Task<AdnBatchResponse> RequestAsync(long nsu, CancellationToken cancellation)
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= _policy.AttemptsPerBatch; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var response = await _transport.GetBatchAsync(nsu, cancellation);
                if (response.Status is 204 or 404)
                    return new AdnBatchResponse(response.Status, []);
                if (RetryableStatus.Contains(response.Status))
                    throw new AdnTemporaryException($"HTTP {response.Status}");
                if (response.Status != (int)HttpStatusCode.OK)
                    throw new AdnPermanentException(
                        $"O ADN recusou a consulta (HTTP {response.Status})");
                return response;
            }
            catch (AdnTemporaryException exception)
            {
                last = exception;
            }
            catch (HttpRequestException exception)
            {
                last = exception;
            }

            if (attempt == _policy.AttemptsPerBatch)
                break;
            var baseDelay = _policy.Delays[Math.Min(attempt - 1, _policy.Delays.Count - 1)];
            var jittered = baseDelay * (0.85 + _random.NextDouble() * 0.30);
            await _delay(TimeSpan.FromSeconds(jittered), cancellation);
        }
        throw new AdnTemporaryException(
            $"Serviço indisponível após as tentativas no NSU {nsu}: {last?.Message}");
    }

}

// ---- archive summary ----

/// Number of notes the archive holds for a company: total, issued/received and the last NSU.
public sealed record ArchiveStats(int Total, int Issued, int Received, long LastNsu);

/// The summary plus the company's name taken from the archive itself.
public sealed record ArchiveSummaryResult(ArchiveStats Stats, string? NoteName);

/// Summarizes what the archive holds for a company. Unreadable documents count as
/// "undetermined direction" (neither issued nor received) — they count in the total
/// only and are skipped on purpose.
public static class ArchiveSummary
{
    public static ArchiveSummaryResult Read(
        AdnArchive archive, string cnpj, CancellationToken cancellation = default)
    {
        var total = 0; var issued = 0; var received = 0;
        string? issuerName = null, takerName = null;
        foreach (var note in archive.AllNotes(cnpj))
        {
            cancellation.ThrowIfCancellationRequested();
            total++;
            ParsedNfse parsed;
            try { parsed = NfseXml.Parse(note.Xml); }
            catch (NfseFormatException) { continue; }

            switch (parsed.DirectionFor(cnpj))
            {
                case DocumentDirection.Issued:
                    issued++;
                    issuerName = Clean(parsed.Provider.Name) ?? issuerName;
                    break;
                case DocumentDirection.Received:
                    received++;
                    takerName = Clean(parsed.Taker.Name) ?? takerName;
                    break;
            }
        }
        return new ArchiveSummaryResult(
            new ArchiveStats(total, issued, received, archive.GetLastNsu(cnpj)),
            issuerName ?? takerName);
    }

    private static string? Clean(string? name)
    {
        var value = string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (value.Length == 0) return null;
        return value.Length <= 200 ? value : value[..200];
    }
}

// ---- safe gzip ----

/// The safety limit for compacted documents: never open up ZIP bombs. A compressed
/// input above its limit is rejected before it is even decompressed, and the output
/// is decompressed in chunks so RAM is not exhausted before the limit is hit.
public sealed class SizeLimitException(string message) : Exception(message);
