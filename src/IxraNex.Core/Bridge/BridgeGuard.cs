/*
 * Validates each JSON message that the dashboard page posts before any host operation runs. Handle
 * checks the origin, the UTF-8 size, a sliding-window call rate and the top-level shape. Dispatch
 * then routes the action name to a per-action validator, which checks its own arguments and calls
 * one IBridgeHost member. State persists across calls: the recent-call queue, a last-call time per
 * throttled action and the confirming flag. A long-lived instance therefore enforces these limits
 * over the page's whole session.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxraNex.Core.Bridge;

/// <summary>
/// Application side of the single dashboard bridge: every message from the loaded page is
/// origin-checked, size-capped, shape-checked and allow-listed here before it can touch the host.
/// Nothing a page posts reaches <see cref="IBridgeHost"/> except through a known action with
/// fully validated arguments.
/// </summary>
public sealed partial class BridgeGuard
{
    /// <summary>
    /// Measured in UTF-8 bytes, not characters, so multi-byte text reaches the 8192-byte cap
    /// sooner.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024;
    public const int MaxCompanies = 1000;
    public const int MaxMonths = 24;

    /// <summary>
    /// Together with RateWindow, allows at most 10 accepted messages in any 10-second window,
    /// shared by all actions.
    /// </summary>
    private const int RateLimit = 10;
    private static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// One interval, but each throttled action keeps its own last-call timestamp, so they never
    /// block one another.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    private readonly IReadOnlySet<string> _allowedOrigins;
    private readonly IBridgeHost _host;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Timestamps of messages that passed the rate check, oldest at the front.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recent = new();
    /// <summary>
    /// Starting at MinValue makes now minus this huge, so the first call of each throttled action
    /// always passes.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;
    private DateTimeOffset _lastRenewal = DateTimeOffset.MinValue;
    private DateTimeOffset _lastScheduleSync = DateTimeOffset.MinValue;
    /// <summary>
    /// Set while ConfirmPull is in progress, so a second pull handled in that time is refused with
    /// execucao_em_andamento.
    /// </summary>
    private bool _confirming;

    /// <summary>
    /// Demonstration mode. Only the actions in
    /// <see cref="DemoActions"/> pass; every other action is rejected inside the app rather than
    /// merely hidden.
    /// </summary>
    public bool DemoMode { get; set; }

    /// <summary>
    /// Compared with the default string comparer, so action names must match exactly, case
    /// included.
    /// </summary>
    private static readonly HashSet<string> DemoActions = new()
    {
        "importarXml", "abrirTelaDoComputador", "atualizarCertificados", "definirTema", "renovarAcesso",
    };

    public BridgeGuard(IEnumerable<string> allowedOrigins, IBridgeHost host, Func<DateTimeOffset>? clock = null)
    {
        _allowedOrigins = allowedOrigins.Select(o => o.TrimEnd('/')).ToHashSet(StringComparer.Ordinal);
        _host = host;
        // An injectable clock drives all rate, interval and period checks; the default uses UTC.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The only entry point from the page; the page console is never trusted state.</summary>
    public BridgeResult Handle(string origin, string json)
    {
        // A null origin is treated as empty instead of throwing.
        if (!_allowedOrigins.Contains((origin ?? "").TrimEnd('/')))
        {
            return BridgeResult.Fail("origem_nao_permitida");
        }

        // Origin and size are checked before the rate, so messages rejected here never take a rate
        // slot.
        if (json is null || System.Text.Encoding.UTF8.GetByteCount(json) > MaxMessageBytes)
        {
            return BridgeResult.Fail("mensagem_grande_demais");
        }

        // Recorded before parsing, so malformed messages that pass the rate check still consume a
        // slot.
        if (!WithinRate())
        {
            return BridgeResult.Fail("limite_de_chamadas");
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return BridgeResult.Fail("mensagem_invalida");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return BridgeResult.Fail("mensagem_invalida");
            }

            // Any top-level key besides action and args fails the whole message.
            if (root.EnumerateObject().Any(p => p.Name is not ("action" or "args")))
            {
                return BridgeResult.Fail("campo_desconhecido");
            }

            if (!root.TryGetProperty("action", out var action) || action.ValueKind != JsonValueKind.String)
            {
                return BridgeResult.Fail("mensagem_invalida");
            }

            // A missing args yields a default element whose kind is Undefined, which NoArgs
            // accepts.
            var args = root.TryGetProperty("args", out var value) ? value : default;
            try
            {
                return Dispatch(action.GetString()!, args);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or FormatException or ArgumentException
                    or OverflowException)
            {
                return BridgeResult.Fail("mensagem_invalida");
            }
        }
    }

    /// <summary>
    /// Allows 1 to 18 ASCII digits, so every matching id fits in a long.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,18}$")]
    private static partial Regex NumericId();

    private BridgeResult Dispatch(string action, JsonElement args)
    {
        // Demonstration mode lets only the listed actions through; every other one is
        // refused here rather than merely hidden in the page.
        if (DemoMode && !DemoActions.Contains(action))
        {
            return BridgeResult.Fail("demonstracao");
        }

        return action switch
        {
            "baixar" => Pull(args),
            "cancelar" => NoArgs(args) ? Run(_host.Cancel) : BridgeResult.Fail("argumentos_invalidos"),
            "atualizarCertificados" => RefreshCertificates(args),
            "abrirPasta" => OpenFolder(args),
            "abrirTelaDoComputador" => NoArgs(args) ? Run(_host.OpenComputerScreen) : BridgeResult.Fail("argumentos_invalidos"),
            "importarXml" => NoArgs(args) ? Run(_host.ImportXml) : BridgeResult.Fail("argumentos_invalidos"),
            "renovarAcesso" => RenewAccess(args),
            "definirTema" => SetTheme(args),
            "sair" => NoArgs(args) ? Run(_host.SignOut) : BridgeResult.Fail("argumentos_invalidos"),
            "agendamentosAlterados" => SchedulesChanged(args),
            _ => BridgeResult.Fail("acao_desconhecida"),
        };
    }

    private BridgeResult Pull(JsonElement args)
    {
        // Only the five listed keys are allowed; empresas must be an array, and ano and mes must
        // be numbers that fit in an int.
        if (args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Any(p => p.Name is not ("empresas" or "ano" or "mes" or "anoFim" or "mesFim"))
            || !args.TryGetProperty("empresas", out var list)
            || list.ValueKind != JsonValueKind.Array
            || !args.TryGetProperty("ano", out var year)
            || year.ValueKind != JsonValueKind.Number
            || !year.TryGetInt32(out var startYear)
            || !args.TryGetProperty("mes", out var month)
            || month.ValueKind != JsonValueKind.Number
            || !month.TryGetInt32(out var startMonth))
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        // The end month is optional and must arrive as a complete pair; absent it, the
        // start month is the whole span (the existing single-month pull).
        var hasEnd = args.TryGetProperty("anoFim", out var yearEnd);
        var hasEndMonth = args.TryGetProperty("mesFim", out var monthEnd);
        // Passing only one of anoFim and mesFim is rejected.
        if (hasEnd != hasEndMonth)
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }
        // With no end pair, the span is exactly the start month.
        var endYear = startYear;
        var endMonth = startMonth;
        if (hasEnd)
        {
            if (yearEnd.ValueKind != JsonValueKind.Number || !yearEnd.TryGetInt32(out endYear)
                || monthEnd.ValueKind != JsonValueKind.Number || !monthEnd.TryGetInt32(out endMonth))
            {
                return BridgeResult.Fail("argumentos_invalidos");
            }
        }

        // Every period is within now and not before 2020-01 ("competencia_invalida"),
        // checked against the injected clock and evaluated as calendar arithmetic,
        // never as DateTime parsing ("mes 13" must never exist).
        var now = _clock();
        // Months 1 to 12 and years from 2020 to the clock's year are valid, with the current year
        // capped at the clock's month. The month boundary follows the clock's offset.
        bool Valid(int y, int m) => m is >= 1 and <= 12
            && y >= 2020 && y <= now.Year && (y != now.Year || m <= now.Month);
        if (!Valid(startYear, startMonth) || !Valid(endYear, endMonth))
        {
            return BridgeResult.Fail("competencia_invalida");
        }

        // The span itself: end first, length bound, then months in order
        // ("ano" ascending, "mes" ascending inside it).
        var count = (endYear - startYear) * 12 + (endMonth - startMonth) + 1;
        // A count below 1 means the end comes before the start.
        if (count < 1)
        {
            return BridgeResult.Fail("periodo_invalido");
        }

        if (count > MaxMonths)
        {
            return BridgeResult.Fail("periodo_longo_demais");
        }

        var months = Enumerable.Range(0, count)
            .Select(i =>
            {
                // Zero-based months from the start's January. For a start month of 11, i = 2 gives
                // ordinal 12, which is year +1, month 1.
                var ordinal = startMonth - 1 + i;
                return (year: startYear + ordinal / 12, month: ordinal % 12 + 1);
            })
            .ToList();

        // Companies: decimal ids, no duplicates, within the bound.
        var ids = new List<string>();
        foreach (var item in list.EnumerateArray())
        {
            // Each element must be a digit string; a number or any other kind fails the whole
            // request.
            if (item.ValueKind != JsonValueKind.String || !NumericId().IsMatch(item.GetString()!))
            {
                return BridgeResult.Fail("argumentos_invalidos");
            }

            ids.Add(item.GetString()!);
        }

        // Checked after enumeration, so an empty array and one with more than 1000 ids are both
        // rejected here.
        if (ids.Count > MaxCompanies || ids.Count == 0)
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        // Duplicates fail the request rather than being collapsed.
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        // The desktop id list is the only pullable permission: an id the server did not
        // issue is refused before anything starts.
        if (ids.Any(id => !_host.PullableCompanyIds.Contains(id)))
        {
            return BridgeResult.Fail("empresa_desconhecida");
        }

        // A pull is refused while the host runs one or while this guard is still awaiting
        // confirmation.
        if (_host.Busy || _confirming)
        {
            return BridgeResult.Fail("execucao_em_andamento");
        }

        // The finally clears the flag even when ConfirmPull or StartPull throws.
        _confirming = true;
        try
        {
            if (!_host.ConfirmPull(ids, months))
            {
                return BridgeResult.Fail("nao_confirmado");
            }

            // Busy is checked again because a pull may have started while the confirmation was
            // pending.
            if (_host.Busy)
            {
                return BridgeResult.Fail("execucao_em_andamento");
            }

            _host.StartPull(ids, months);
            return BridgeResult.Success;
        }
        finally
        {
            _confirming = false;
        }
    }

    private BridgeResult RefreshCertificates(JsonElement args)
    {
        if (!NoArgs(args))
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        var now = _clock();
        // A second call within 5 seconds fails with limite_de_chamadas and leaves the timestamp
        // unchanged.
        if (now - _lastRefresh < RefreshInterval)
        {
            return BridgeResult.Fail("limite_de_chamadas");
        }

        // The timestamp is stored before the host call, so a call that throws still starts a new
        // interval.
        _lastRefresh = now;
        return Run(_host.RefreshCertificates);
    }

    private BridgeResult SchedulesChanged(JsonElement args)
    {
        if (!NoArgs(args))
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        var now = _clock();
        // Unlike the other throttles, a call within the interval reports Success without reaching
        // the host, so these notifications are coalesced.
        if (now - _lastScheduleSync < RefreshInterval)
        {
            return BridgeResult.Success;
        }

        _lastScheduleSync = now;
        return Run(_host.SchedulesChanged);
    }

    private BridgeResult SetTheme(JsonElement args)
    {
        // tema must be the only key, and its value must be one of the three listed strings.
        if (args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Any(p => p.Name != "tema")
            || !args.TryGetProperty("tema", out var theme)
            || theme.ValueKind != JsonValueKind.String
            || theme.GetString() is not ("sistema" or "claro" or "escuro"))
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        _host.SetTheme(theme.GetString()!);
        return BridgeResult.Success;
    }

    private BridgeResult RenewAccess(JsonElement args)
    {
        if (!NoArgs(args))
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        var now = _clock();
        // Throttled the same way as certificate refresh, with its own timestamp.
        if (now - _lastRenewal < RefreshInterval)
        {
            return BridgeResult.Fail("limite_de_chamadas");
        }

        _lastRenewal = now;
        return Run(_host.RenewAccess);
    }

    private BridgeResult OpenFolder(JsonElement args)
    {
        // execucao and empresa are the only keys; both must be strings of 1 to 18 digits.
        if (args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Any(p => p.Name is not ("execucao" or "empresa"))
            || !args.TryGetProperty("execucao", out var exec)
            || exec.ValueKind != JsonValueKind.String
            || !args.TryGetProperty("empresa", out var company)
            || company.ValueKind != JsonValueKind.String
            || !NumericId().IsMatch(exec.GetString()!)
            || !NumericId().IsMatch(company.GetString()!))
        {
            return BridgeResult.Fail("argumentos_invalidos");
        }

        // When the host reports that the ids resolve to no folder, the result is
        // pasta_indisponivel.
        return _host.OpenFolder(exec.GetString()!, company.GetString()!)
            ? BridgeResult.Success
            : BridgeResult.Fail("pasta_indisponivel");
    }

    /// <summary>
    /// Accepts a missing args, null or an empty object; an empty array or any other value counts as
    /// arguments.
    /// </summary>
    private static bool NoArgs(JsonElement args) => args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        || (args.ValueKind == JsonValueKind.Object && !args.EnumerateObject().Any());

    /// <summary>
    /// Wraps void host calls; an exception thrown inside reaches Handle's exception filter.
    /// </summary>
    private static BridgeResult Run(Action action)
    {
        action();
        return BridgeResult.Success;
    }

    private bool WithinRate()
    {
        var now = _clock();
        // Drops timestamps older than the window; one exactly 10 seconds old still counts, because
        // the comparison is strict.
        while (_recent.Count > 0 && now - _recent.Peek() > RateWindow)
        {
            _recent.Dequeue();
        }

        // With 10 timestamps inside the window, the 11th call is refused and not enqueued, so
        // refused calls do not extend the lockout.
        if (_recent.Count >= RateLimit)
        {
            return false;
        }

        _recent.Enqueue(now);
        return true;
    }
}
