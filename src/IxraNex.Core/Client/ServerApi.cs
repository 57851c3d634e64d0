using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxraNex.Core.Login;
using IxraNex.Core.Schedules;

namespace IxraNex.Core.Client;

/// <summary>
/// The product's client side for its server: posts DPoP-bound requests, parses the few
/// responses the client needs, and turns a non-2xx answer into a <see cref="ServerException"/>
/// holding the server's stable <c>detail</c> code.
/// </summary>
public sealed class ServerApi : IServerApi, IScheduleApi, IProxyCheckApi
{
    private readonly HttpClient _http;
    private readonly string _server;
    private readonly DpopSigner _signer;
    private readonly Func<string> _accessToken;
    private readonly Func<DateTimeOffset> _clock;

    public ServerApi(HttpClient http, string serverBaseUrl, DpopSigner signer,
        Func<string> accessToken, Func<DateTimeOffset>? clock = null)
    {
        // The URL is validated before anything is assigned, so a bad server throws from the
        // constructor.
        _server = LoginClient.ValidateServer(serverBaseUrl);
        _http = http;
        _signer = signer;
        _accessToken = accessToken;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public string Server => _server;

    /// <summary>Sends one request and returns its JSON body on 2xx, else throws.</summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body,
        CancellationToken cancellation)
    {
        var url = _server + path;
        // Read on every request so a refreshed token is picked up.
        var token = _accessToken();

        using var request = new HttpRequestMessage(method, url);
        // The session binding the server checks the DPoP key against (RFC 9449 section 4.2).
        request.Headers.TryAddWithoutValidation("Authorization", "DPoP " + token);
        // The proof binds method, URL, time and token. It must be built from the same url string
        // that is sent.
        request.Headers.Add("DPoP", _signer.CreateProof(method.Method, url, _clock(), token));
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        using var response = await _http.SendAsync(request, cancellation);
        // Read before the status check so an error body can supply its detail code.
        var text = await response.Content.ReadAsStringAsync(cancellation);

        if (!response.IsSuccessStatusCode)
        {
            // Without a string "detail" the code falls back to the status, for example "http_503".
            throw new ServerException(DetailOf(text) ?? $"http_{(int)response.StatusCode}",
                (int)response.StatusCode);
        }

        // A 2xx the client cannot shape is a fault, not an answer to hide behind an empty result:
        // an empty pullable list would look like "nothing to do" and the agent would stand idle.
        try
        {
            using var document = JsonDocument.Parse(text);
            // Cloned because the document is disposed when this method returns.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Every 2xx must carry JSON, including calls whose result is discarded. An empty body
            // also ends here.
            throw new ServerException("resposta_invalida", (int)response.StatusCode);
        }
    }

    private static string? DetailOf(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String
                    ? detail.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task PutInventoryAsync(IReadOnlyList<CertificateReport> certificates,
        string appVersion, CancellationToken cancellation) =>
        await SendAsync(HttpMethod.Put, "/v1/inventory",
            new { certificates, app_version = appVersion }, cancellation);

    // A body the client cannot read into the typed shape is the same kind of fault as a body it
    // cannot parse at all (SendAsync): the shaping sits outside that guard, so a body shape the
    // contract does not require — a missing element the client reads as required, e.g. "items" on
    // CreateRun — would otherwise escape as KeyNotFoundException /
    // InvalidOperationException / FormatException instead of a ServerException.
    private static T Shape<T>(Func<T> read, int status = 200)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is KeyNotFoundException
            or InvalidOperationException or FormatException or InvalidCastException or NullReferenceException)
        {
            throw new ServerException("resposta_invalida", status);
        }
    }

    public async Task<Pullable> GetPullableAsync(CancellationToken cancellation)
    {
        var root = await SendAsync(HttpMethod.Get, "/v1/pullable", null, cancellation);
        return Shape(() =>
        {
            IReadOnlyList<PullableCompany> Read(string name)
            {
                if (!root.TryGetProperty(name, out var list) || list.ValueKind is not JsonValueKind.Array)
                {
                    // An absent "ready" or "pending" list is empty, but each element in a list
                    // must have all three fields.
                    return [];
                }

                return list.EnumerateArray().Select(element => new PullableCompany(
                    element.GetProperty("company_id").GetInt64(),
                    element.GetProperty("cnpj").GetString() ?? throw new InvalidOperationException(),
                    element.GetProperty("name").GetString() ?? throw new InvalidOperationException()))
                    .ToList();
            }

            // "unregistered" arrives as a list but only its count is kept: a company with no
            // certificate of its own needs an operator to install one, so there is nothing to pull.
            var unregistered = root.TryGetProperty("unregistered", out var un)
                && un.ValueKind == JsonValueKind.Array ? un.GetArrayLength() : 0;

            return new Pullable(Read("ready"), Read("pending"), unregistered);
        });
    }

    public async Task<RunCreated> CreateRunAsync(IReadOnlyList<long> companyIds, int year, int month,
        CancellationToken cancellation, int? endYear = null, int? endMonth = null, string? scheduleId = null)
    {
        // Optional keys are left out rather than sent as null.
        var body = new Dictionary<string, object>
        {
            ["company_ids"] = companyIds,
            ["year"] = year,
            ["month"] = month
        };
        // The end is sent only when both year and month are given.
        if (endYear.HasValue && endMonth.HasValue)
        {
            body["end_year"] = endYear.Value;
            body["end_month"] = endMonth.Value;
        }
        if (scheduleId is not null)
        {
            body["schedule_id"] = scheduleId;
        }

        var root = await SendAsync(HttpMethod.Post, "/v1/runs", body, cancellation);

        return Shape(() =>
        {
            var items = root.GetProperty("items").EnumerateArray().Select(element =>
            {
                IReadOnlyList<string>? certificates = null;
                // Absent or JSON null gives null; an empty array gives an empty list.
                if (element.TryGetProperty("certificates", out var list)
                    && list.ValueKind != JsonValueKind.Null)
                {
                    certificates = Texts(list);
                }

                return new RunItem(
                    element.GetProperty("company_id").GetInt64(),
                    element.GetProperty("cnpj").GetString() ?? throw new InvalidOperationException(),
                    element.GetProperty("name").GetString() ?? throw new InvalidOperationException(),
                    element.GetProperty("status").GetString() ?? throw new InvalidOperationException(),
                    certificates);
            }).ToList();

            return new RunCreated(root.GetProperty("run_id").GetInt64(), items);
        });
    }

    // Read a list of texts without trusting its shape: an element that is not a string is a fault.
    private static List<string> Texts(JsonElement list) =>
        list.EnumerateArray().Select(c => c.ValueKind == JsonValueKind.String
            ? c.GetString()!
            : throw new InvalidOperationException()).ToList();

    public async Task<IReadOnlyList<ProxyCheck>> GetProxyChecksAsync(CancellationToken cancellation)
    {
        var root = await SendAsync(HttpMethod.Get, "/v1/proxy-checks", null, cancellation);
        // A root that is not the declared object shape is the same fault SendAsync already rejects
        // for a body it cannot parse at all, and a check missing a required field (company_id, cnpj)
        // the client reads unconditionally; Shape maps it to a ServerException, never to "nothing to check".
        return Shape<IReadOnlyList<ProxyCheck>>(() =>
        {
            // No checks pending is a different thing from a check that reports the internet down,
            // so an absent list is empty rather than an error.
            if (!root.TryGetProperty("checks", out var list) || list.ValueKind is not JsonValueKind.Array)
            {
                return Array.Empty<ProxyCheck>();
            }

            return list.EnumerateArray().Select(element => new ProxyCheck(
                element.GetProperty("company_id").GetInt64(),
                element.GetProperty("cnpj").GetString() ?? throw new InvalidOperationException(),
                element.TryGetProperty("proxies", out var proxies) && proxies.ValueKind == JsonValueKind.Array
                    ? Texts(proxies) : []))
                .ToList();
        });
    }

    public async Task ReportProxyChecksAsync(IReadOnlyList<ProxyCheckResult> results,
        CancellationToken cancellation) =>
        await SendAsync(HttpMethod.Post, "/v1/proxy-checks", new { results }, cancellation);

    public async Task<bool> HeartbeatAsync(long runId, CancellationToken cancellation)
    {
        var root = await SendAsync(HttpMethod.Post, $"/v1/runs/{runId}/heartbeat", null, cancellation);
        // The agent reads this one answer forever: a body without it would stop the worker silently
        // instead of failing, so a shape the client cannot read is a fault, not "continue".
        return Shape(() => root.GetProperty("continue").GetBoolean());
    }

    /// <summary>
    /// Shapes a value read from an already parsed root; its faults map to
    /// <see cref="ServerException"/> as in the other overload.
    /// </summary>
    private static T Shape<T>(JsonElement root,
        Func<JsonElement, T> read) => Shape<T>(() => read(root));

    public async Task StartCompanyAsync(long runId, long companyId, CancellationToken cancellation) =>
        await SendAsync(HttpMethod.Post, $"/v1/runs/{runId}/companies/{companyId}/start",
            null, cancellation);

    /// <summary>
    /// Numbers are not padded: month 3 travels as "3", not "03".
    /// </summary>
    public async Task ReportMonthAsync(long runId, long companyId, int year, int month,
        CompanyResult result, CancellationToken cancellation) =>
        await SendAsync(HttpMethod.Post,
            $"/v1/runs/{runId}/companies/{companyId}/months/{year}-{month}/result",
            result, cancellation);

    public async Task ReportCompanyAsync(long runId, long companyId, CompanyResult result,
        CancellationToken cancellation) =>
        await SendAsync(HttpMethod.Post, $"/v1/runs/{runId}/companies/{companyId}/result",
            result, cancellation);

    private static AccountState ReadState(JsonElement root) => Shape(() =>
    {
        string? Text(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        // Each invite needs "id", "office_name" and "role" present. Null values read as "" and
        // "operador".
        var invites = root.TryGetProperty("invites", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(i => new InviteInfo(
                i.GetProperty("id").GetString() ?? throw new InvalidOperationException(),
                i.GetProperty("office_name").GetString() ?? "",
                i.GetProperty("role").GetString() ?? "operador")).ToList()
            : new List<InviteInfo>();
        return new AccountState(
            root.GetProperty("state").GetString() ?? throw new InvalidOperationException(),
            Text("email") ?? "", Text("office_name"), Text("computer_name"), invites);
    });

    public async Task<AccountState> GetAccountStateAsync(CancellationToken cancellation) =>
        ReadState(await SendAsync(HttpMethod.Get, "/v1/account/state", null, cancellation));

    public async Task<AccountState> AcceptInviteAsync(string inviteId, CancellationToken cancellation) =>
        ReadState(await SendAsync(HttpMethod.Post, $"/v1/invites/{Uri.EscapeDataString(inviteId)}/accept",
            null, cancellation));

    public async Task<AccountState> DeclineInviteAsync(string inviteId, CancellationToken cancellation) =>
        ReadState(await SendAsync(HttpMethod.Post, $"/v1/invites/{Uri.EscapeDataString(inviteId)}/decline",
            null, cancellation));

    public async Task<AccountState> RequestAccessAsync(string officeCode, CancellationToken cancellation) =>
        ReadState(await SendAsync(HttpMethod.Post, "/v1/join-requests",
            new { office_code = officeCode }, cancellation));

    public async Task<AccountState> CancelAccessRequestAsync(CancellationToken cancellation) =>
        ReadState(await SendAsync(HttpMethod.Post, "/v1/join-requests/cancel", null, cancellation));

    /// <summary>The enabled schedules and the server's clock; parsed into the pure value the desk
    /// surface renders. Enum text here always travels as strings, never as numbers.</summary>
    public async Task<ScheduleList> GetSchedulesAsync(CancellationToken cancellation)
    {
        var root = await SendAsync(HttpMethod.Get, "/v1/schedules", null, cancellation);
        return Shape(() =>
        {
            var items = root.GetProperty("items").EnumerateArray().Select(e => new ScheduleDef(
                e.GetProperty("id").GetString() ?? throw new InvalidOperationException(),
                e.GetProperty("name").GetString() ?? "",
                e.GetProperty("active").GetBoolean(),
                e.GetProperty("period_kind").GetString() ?? throw new InvalidOperationException(),
                OptInt(e, "period_n") ?? 1,
                OptInt(e, "start_year"), OptInt(e, "start_month"),
                OptInt(e, "end_year"), OptInt(e, "end_month"),
                e.GetProperty("recurrence").GetString() ?? throw new InvalidOperationException(),
                e.GetProperty("run_time").GetString() ?? throw new InvalidOperationException(),
                (OptText(e, "weekdays") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse).ToArray(),
                OptInt(e, "month_day") ?? 0,
                OptText(e, "run_date"),
                e.GetProperty("company_ids").EnumerateArray().Select(c => c.GetInt64()).ToList(),
                OptDouble(e, "updated_at"),
                OptDouble(e, "last_run_at")))
                .ToList();
            return new ScheduleList(
                root.GetProperty("enabled").GetBoolean(), OptDouble(root, "server_time"),
                OptDouble(root, "session_expires_at"), items);
        });
    }

    /// <summary>Reports one schedule's latest resolution.</summary>
    public async Task ReportScheduleAsync(string scheduleId, string status, string? code,
        long? runId, DateTimeOffset at, CancellationToken cancellation) =>
        await SendAsync(HttpMethod.Post, $"/v1/schedules/{Uri.EscapeDataString(scheduleId)}/report",
            new { status, code = code ?? "", run_id = runId, at = at.ToUnixTimeSeconds() },
            cancellation);

    public async Task<string> FinishRunAsync(long runId, bool cancelled, CancellationToken cancellation)
    {
        var root = await SendAsync(HttpMethod.Post, $"/v1/runs/{runId}/finish",
            new { cancelled }, cancellation);
        return Shape(() => root.GetProperty("status").GetString()
            ?? throw new InvalidOperationException());
    }

    public async Task<string> WebTicketAsync(CancellationToken cancellation)
    {
        var root = await SendAsync(HttpMethod.Post, "/v1/web-ticket", null, cancellation);
        return Shape(() => root.GetProperty("ticket").GetString()
            ?? throw new InvalidOperationException());
    }

    public async Task LogoutAsync(CancellationToken cancellation) =>
        await SendAsync(HttpMethod.Post, "/v1/logout", null, cancellation);

    // Absent and JSON null both read as "not set": the server emits these fields as null on the
    // wire for a value that does not apply.
    internal static int? OptInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    internal static string? OptText(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns 0, not null, so an absent time and a time of 0 read the same.
    /// </summary>
    internal static double OptDouble(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    // The contract is snake_case on the wire and the bodies are built as anonymous snake_case
    // objects, so the serializer must not camelCase them.
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
}
