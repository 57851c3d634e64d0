/*
 * Fetches one batch of documents from the remote service by sequence number (NSU) and turns the
 * JSON reply into an AdnBatchResponse. GetBatchAsync builds the request from baseUrl, the NSU and
 * an optional escaped cnpj query, then branches on the status. A 400 is checked by
 * HasErrorCodeAsync for NoProxyCode, any other non-200 returns its status with no items, and a 200
 * body is parsed into items. Both body reads go through ReadLimitedAsync, which buffers the stream
 * under a byte cap. Malformed JSON or an unexpected shape raises AdnPermanentException.
 */
using System.Net;
using System.Text.Json;

namespace IxraNex.Core.Sync;

public sealed class AdnHttpTransport(HttpClient client, string baseUrl = "https://adn.nfse.gov.br/contribuintes/DFe", string? cnpj = null) : IAdnTransport
{
    /// <summary>
    /// Cap for a successful batch body (64 MiB); error bodies use the much smaller MaxErrorBytes
    /// (64 KiB), since they are only scanned for a code.
    /// </summary>
    public const long MaxResponseBytes = 64L * 1024 * 1024;
    public const long MaxErrorBytes = 64L * 1024;
    public const string NoProxyCode = "E2245";
    public string? ConsultedCnpj => cnpj;

    public async Task<AdnBatchResponse> GetBatchAsync(
        long nsu,
        CancellationToken cancellation)
    {
        // A negative NSU is rejected before any request is sent.
        if (nsu < 0) throw new ArgumentOutOfRangeException(nameof(nsu));
        string query = string.IsNullOrEmpty(cnpj)
            ? ""
            : "?cnpjConsulta=" + Uri.EscapeDataString(cnpj);
        using HttpResponseMessage response = await client.GetAsync(
            $"{baseUrl}/{nsu}{query}",
            HttpCompletionOption.ResponseHeadersRead,
            cancellation);
        // ResponseHeadersRead returns once headers arrive, so the body is read only through
        // ReadLimitedAsync and its size cap is enforced.
        int status = (int)response.StatusCode;
        if (status == (int)HttpStatusCode.BadRequest)
        {
            // Only a 400 carrying NoProxyCode throws; any other 400 falls through to an empty
            // response that keeps the status.
            if (await HasErrorCodeAsync(response, NoProxyCode, cancellation))
            {
                throw new AdnNoProxyException();
            }

            return new AdnBatchResponse(status, []);
        }

        if (status != (int)HttpStatusCode.OK)
        {
            return new AdnBatchResponse(status, []);
        }

        // The whole body is buffered under the cap before parsing; a SizeLimitException is not
        // caught here and reaches the caller.
        using var limited = await ReadLimitedAsync(
            response,
            MaxResponseBytes,
            cancellation);
        try
        {
            using JsonDocument document =
                await JsonDocument.ParseAsync(limited, cancellationToken: cancellation);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(
                    "LoteDFe",
                    out JsonElement batch) ||
                batch.ValueKind != JsonValueKind.Array)
            {
                throw new AdnPermanentException("Resposta do ADN inválida");
            }

            var items = new List<AdnBatchItem>();
            foreach (JsonElement item in batch.EnumerateArray())
            {
                // Each item needs an NSU that fits in a long and a string ArquivoXml. One bad item
                // fails the whole batch, so no partial list is returned.
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("NSU", out JsonElement itemNsu) ||
                    itemNsu.ValueKind != JsonValueKind.Number ||
                    !itemNsu.TryGetInt64(out long number) ||
                    !item.TryGetProperty("ArquivoXml", out JsonElement xml) ||
                    xml.ValueKind != JsonValueKind.String)
                {
                    throw new AdnPermanentException("Resposta do ADN inválida");
                }

                items.Add(new AdnBatchItem(number, xml.GetString()!));
            }

            return new AdnBatchResponse(status, items);
        }
        catch (JsonException)
        {
            // Parse errors are reported as the same permanent exception as a bad shape.
            throw new AdnPermanentException("Resposta do ADN inválida");
        }
    }

    private static async Task<MemoryStream> ReadLimitedAsync(
        HttpResponseMessage response,
        long limit,
        CancellationToken cancellation)
    {
        // A declared Content-Length over the limit is rejected before reading. When the header is
        // absent, the lifted comparison is false and the loop below enforces the cap.
        if (response.Content.Headers.ContentLength > limit)
        {
            throw new SizeLimitException("Resposta do ADN acima do limite permitido");
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
        var limited = new MemoryStream();
        var buffer = new byte[80 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellation)) > 0)
        {
            // The check runs before writing, so the buffer never exceeds the limit. For example,
            // with a 64 KiB limit, 60 KiB held and 8 KiB read, 68 > 64 throws.
            if (limited.Length + read > limit)
            {
                // The stream is disposed here because the caller never receives it.
                limited.Dispose();
                throw new SizeLimitException("Resposta do ADN acima do limite permitido");
            }

            limited.Write(buffer, 0, read);
        }

        // Rewound so the parser reads from the first byte.
        limited.Position = 0;
        return limited;
    }

    private static async Task<bool> HasErrorCodeAsync(
        HttpResponseMessage response,
        string code,
        CancellationToken cancellation)
    {
        // Any read, size or parse failure yields false, so the 400 becomes a plain status response
        // instead of an exception.
        try
        {
            using var limited = await ReadLimitedAsync(
                response,
                MaxErrorBytes,
                cancellation);
            using JsonDocument document =
                await JsonDocument.ParseAsync(limited, cancellationToken: cancellation);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("Erros", out JsonElement errors) ||
                errors.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (JsonElement error in errors.EnumerateArray())
            {
                // Codes are trimmed and compared ignoring case, so " e2245" matches NoProxyCode.
                if (error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("Codigo", out JsonElement actual) &&
                    actual.ValueKind == JsonValueKind.String &&
                    string.Equals(
                        actual.GetString()?.Trim(),
                        code,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (
            exception is JsonException or SizeLimitException or
                IOException or HttpRequestException)
        {
            return false;
        }

        return false;
    }
}
