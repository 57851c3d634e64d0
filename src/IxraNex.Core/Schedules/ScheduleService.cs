namespace IxraNex.Core.Schedules;

using IxraNex.Core.Client;

public sealed record ScheduleNotice(string Title, string Text, bool IsError);

/// <summary>
/// UI-free scheduling: the service decides WHEN a schedule is due (its own
/// clock, shifted by the server's time when it has one), turns every outcome
/// into one of "ok" / "falhou" / "pulada" / "perdida", reports it to the
/// server, and keeps it so that nothing runs twice and nothing is lost for good.
/// A schedule that keeps being busy is retried in a later tick, never in a loop.
/// </summary>
public sealed class ScheduleService
{
    /// <summary>
    /// Past this, the service declares the slot lost rather than deferring it:
    /// the owner set a day and hour, not a range, so a puxada that starts six
    /// hours late stops making sense.
    /// </summary>
    public static readonly TimeSpan CatchUpWindow = TimeSpan.FromHours(6);

    /// <summary>
    /// How long before the session's end the owner is warned. The expiry
    /// itself stays the server's business: the app only relays the server's
    /// own timestamp.
    /// </summary>
    public static readonly TimeSpan WarnBeforeExpiry = TimeSpan.FromDays(2);

    /// <summary>How often a busy / disconnected slot is tried again.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    private readonly IScheduleApi _api;
    private readonly IScheduleExecutor _executor;
    private readonly IScheduleStore _store;
    private readonly Func<bool> _sessionUsable;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Serialises SyncAsync and TickAsync over the same snapshot. TickAsync skips its pass rather
    /// than waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>slot-in-progress: why it keeps being retried, and until when.</summary>
    private readonly Dictionary<string, (bool Busy, string? Cause, DateTimeOffset RetryAt)> _waiting = new();

    public ScheduleService(
        IScheduleApi api,
        IScheduleExecutor executor,
        IScheduleStore store,
        Func<bool> sessionUsable,
        Func<DateTimeOffset>? clock = null)
    {
        _api = api;
        _executor = executor;
        _store = store;
        _sessionUsable = sessionUsable;
        // The default clock is UTC, and Now adds the server skew on top of it.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Something the owner should read, whatever their page is open to.</summary>
    public event Action<ScheduleNotice>? Notice;

    /// <summary>True when at least one schedule is on, for the small timer loop.</summary>
    public bool HasActive
    {
        get
        {
            var snapshot = _store.Load();
            return snapshot.Enabled && snapshot.Items.Any(i => i.Active);
        }
    }

    /// <summary>
    /// The next run across the schedules, for "o próximo é ...", or null
    /// when scheduling is off. Shown only, never used to decide what to run.
    /// </summary>
    public DateTimeOffset? NextRunAt()
    {
        var snapshot = _store.Load();
        if (!snapshot.Enabled)
        {
            return null;
        }

        var now = Now(snapshot);
        return snapshot.Items.Select(i => ScheduleCalculator.NextRun(i, now))
            .Where(t => t.HasValue)
            .Min();
    }

    /// <summary>The server's own expiry, relayed and never re-decided.</summary>
    public DateTimeOffset? SessionExpiresAt()
    {
        var unix = _store.Load().SessionExpiresAt;
        // A value of 0 or less means no expiry is known.
        return unix > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)unix) : null;
    }

    /// <summary>Now, translated by the measured server clock gap (shift, not walk).</summary>
    private DateTimeOffset Now(ScheduleSnapshot snapshot) =>
        _clock().AddSeconds(snapshot.SkewSeconds);

    /// <summary>
    /// Drop everything the last owner left on this machine: their schedules
    /// and their pending reports. Called on log-out, before the next one's
    /// first sync, so that nobody's runs or problems are ever reported under
    /// someone else's account.
    /// </summary>
    public void Forget() => _store.Clear();

    /// <summary>
    /// Adopt the server's list, drop the remembered slots of schedules that
    /// no longer exist, and report anything that finished while this machine
    /// was away.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellation)
    {
        // Fetched before taking the gate, so the request never holds a tick out.
        var list = await _api.GetSchedulesAsync(cancellation);

        await _gate.WaitAsync(cancellation);
        try
        {
            var snapshot = _store.Load();
            snapshot.Enabled = list.Enabled;
            snapshot.SessionExpiresAt = list.SessionExpiresAt;
            // Measures how many seconds the server is ahead of this clock, after the response has
            // arrived. A server reading 100 s ahead gives SkewSeconds = 100, and Now adds 100 s.
            // Without a server time there is no shift.
            snapshot.SkewSeconds = list.ServerTime > 0
                ? list.ServerTime - _clock().ToUnixTimeSeconds()
                : 0;
            // The server's list replaces the items wholesale.
            snapshot.Items = list.Items.ToList();

            // Remembered slots for plans that no longer exist are dropped;
            // this is only dedup bookkeeping.
            var kept = snapshot.Items.Select(i => i.Id).ToHashSet();
            // ToList copies the keys so the dictionary can be changed inside the loop.
            foreach (var id in snapshot.Handled.Keys.Where(k => !kept.Contains(k)).ToList())
            {
                snapshot.Handled.Remove(id);
            }

            _store.Save(snapshot);
            await FlushPendingAsync(cancellation);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Report every pending outcome, in order. An "account cannot be used
    /// right now" answer, or no connection, stops the whole flush: spending
    /// more requests on the rest only burns the same refusal. Any other server
    /// answer is a verdict on that item alone, which is dropped rather than
    /// resent forever. Caller already holds the gate.
    /// </summary>
    private async Task FlushPendingAsync(CancellationToken cancellation)
    {
        var snapshot = _store.Load();
        // Iterates over a copy because each report is removed from Pending inside the loop.
        foreach (var report in snapshot.Pending.ToList())
        {
            try
            {
                await _api.ReportScheduleAsync(
                    report.ScheduleId,
                    report.Status,
                    report.Code,
                    report.RunId,
                    DateTimeOffset.FromUnixTimeSeconds(report.AtUnix),
                    cancellation);
            }
            catch (ServerException ex) when (ex.IsAccessLost && ex.Status != 404)
            {
                // The filtered clause comes first: access lost stops the flush and keeps the rest.
                // A 404 falls through to the next clause, and that item is dropped.
                return;
            }
            catch (ServerException)
            {
                // Nothing to report to, and retrying would only repeat the
                // same answer.
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // On a network failure or cancellation the report stays queued for the next flush.
                return;
            }

            snapshot.Pending.Remove(report);
            // Saved after each report, so a crash mid-flush resends at most the report in flight.
            _store.Save(snapshot);
        }
    }

    /// <summary>
    /// One pass: for every active schedule whose latest slot is past, not yet
    /// handled, and newer than its last edit and this computer's last run,
    /// run it or settle it (missed / busy / session gone). Ticks do not
    /// overlap: a puxada in flight makes the next tick take nothing.
    /// </summary>
    public async Task TickAsync(CancellationToken cancellation)
    {
        // A zero timeout returns false at once when the gate is held, so a tick never queues
        // behind a running one.
        if (!await _gate.WaitAsync(0, cancellation))
        {
            return;
        }

        try
        {
            var snapshot = _store.Load();
            if (!snapshot.Enabled)
            {
                return;
            }

            var now = Now(snapshot);
            WarnAboutExpiry(snapshot, now);

            var due = new List<(ScheduleDef Plan, DateTimeOffset Slot)>();
            foreach (var plan in snapshot.Items.Where(i => i.Active))
            {
                var last = ScheduleCalculator.PreviousRun(plan, now);
                if (last == null)
                {
                    continue;
                }

                var slotUnix = last.Value.ToUnixTimeSeconds();
                // Values are Unix seconds. A slot at or before the plan's last edit or last run is
                // skipped.
                if (slotUnix <= plan.UpdatedAt || slotUnix <= plan.LastRunAt)
                {
                    continue; // edited to start after it, or this PC has it
                }

                // Handled holds the latest settled slot per plan, so that slot and earlier ones
                // never run again.
                if (snapshot.Handled.TryGetValue(plan.Id, out var handled) && slotUnix <= handled)
                {
                    continue;
                }

                due.Add((plan, last.Value));
            }

            // Oldest slot first.
            foreach (var (plan, slot) in due.OrderBy(d => d.Slot))
            {
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }

                // Every plan in this pass is measured against the same now, taken before the first
                // run.
                await HandleAsync(snapshot, plan, slot, now, cancellation);
            }

            // Outcomes settled in this pass, or left from an outage, are
            // reported now rather than waiting for the next sync.
            if (snapshot.Pending.Count > 0 && _sessionUsable())
            {
                await FlushPendingAsync(cancellation);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task HandleAsync(
        ScheduleSnapshot snapshot,
        ScheduleDef schedule,
        DateTimeOffset slot,
        DateTimeOffset now,
        CancellationToken cancellation)
    {
        var late = now - slot;
        // With no entry, the default tuple applies: not busy, no cause, and a RetryAt that is
        // never after now.
        _waiting.TryGetValue(schedule.Id, out var wait);

        // Past the window the slot is settled: "perdida" when the machine was
        // away, "pulada" when it stayed busy, "falhou" when a retry kept failing.
        if (late > CatchUpWindow)
        {
            // Busy with no cause gives pulada/computador_ocupado, neither gives perdida, and any
            // recorded cause gives falhou with that cause, even if the slot was also busy.
            var (status, code) = wait.Cause == null
                ? (wait.Busy ? "pulada" : "perdida", wait.Busy ? "computador_ocupado" : null)
                : ("falhou", wait.Cause);
            Finish(snapshot, schedule, slot, status, code, null);
            _waiting.Remove(schedule.Id);
            NoticeFor(schedule, status, code);
            return;
        }

        // No usable login: there is nothing to run it with, so the slot is
        // settled as failed.
        if (!_sessionUsable())
        {
            Finish(snapshot, schedule, slot, "falhou", "sessao_expirada", null);
            _waiting.Remove(schedule.Id);
            NoticeFor(schedule, "falhou", "sessao_expirada");
            return;
        }

        // Checked after the window and session tests, so a pending retry never delays settling a
        // slot.
        if (wait.RetryAt > now)
        {
            return; // still backing off a previous try at this slot
        }

        // This computer's own runner is the first thing that decides: while
        // a puxada is in flight, nothing else may start.
        if (_executor.Busy)
        {
            // The earlier cause is kept, so a slot that failed once and then stayed busy still
            // settles as falhou.
            _waiting[schedule.Id] = (true, wait.Cause, now + RetryInterval);
            return;
        }

        ScheduleRunResult result;
        try
        {
            result = await _executor.RunAsync(schedule, now, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The app is standing down: the slot is simply retried by the
            // next start's first tick, without racing the teardown now.
            return;
        }
        catch (ServerException ex) when (ex.IsAccessLost)
        {
            // The server refused this computer's login: 401 means it expired,
            // anything else that its access was ended.
            var lost = ex.Status == 401 ? "sessao_expirada" : "sessao_revogada";
            // Only access lost reaches this clause. Other ServerExceptions fall to the next clause
            // and are retried like a network failure.
            Finish(snapshot, schedule, slot, "falhou", lost, null);
            _waiting.Remove(schedule.Id);
            NoticeFor(schedule, "falhou", lost);
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ServerException)
        {
            // Nothing was received: try again in a while, reporting the
            // outage if this slot gives up first.
            _waiting[schedule.Id] = (wait.Busy, "servidor_inacessivel", now + RetryInterval);
            return;
        }
        catch (Exception)
        {
            // Any other failure settles the slot at once, with no retry.
            Finish(snapshot, schedule, slot, "falhou", "erro_inesperado", null);
            _waiting.Remove(schedule.Id);
            NoticeFor(schedule, "falhou", "erro_inesperado");
            return;
        }

        // "Busy" can also come back from the runner itself: same wait.
        if (result.Status == "pulada"
            && result.Code is "execucao_em_andamento" or "computador_ocupado")
        {
            // Uses the same backoff as the local busy check: the slot stays open and is tried
            // again after RetryInterval.
            _waiting[schedule.Id] = (true, wait.Cause, now + RetryInterval);
            return;
        }

        Finish(snapshot, schedule, slot, result.Status, result.Code, result.RunId);
        _waiting.Remove(schedule.Id);
        NoticeFor(schedule, result.Status, result.Code);
    }

    private void Finish(
        ScheduleSnapshot snapshot, ScheduleDef schedule, DateTimeOffset slot,
        string status, string? code, long? runId)
    {
        // The slot is marked handled and its report queued in one Save, so it cannot run again
        // even if the report never goes out.
        snapshot.Handled[schedule.Id] = slot.ToUnixTimeSeconds();

        // "when" is NOW for a success, and the slot for any other outcome.
        snapshot.Pending.Add(new PendingReport(
            schedule.Id,
            status,
            code,
            runId,
            status == "ok" ? Now(snapshot).ToUnixTimeSeconds() : slot.ToUnixTimeSeconds()));

        _store.Save(snapshot);
    }

    /// <summary>
    /// Two days before the session's own end, once per local day: the server's
    /// expiry is not the app's to decide, so the only thing it may do is
    /// relay it as a courtesy.
    /// </summary>
    private void WarnAboutExpiry(ScheduleSnapshot snapshot, DateTimeOffset now)
    {
        if (snapshot.SessionExpiresAt <= 0 || !snapshot.Items.Any(i => i.Active))
        {
            return;
        }

        var expires = DateTimeOffset.FromUnixTimeSeconds((long)snapshot.SessionExpiresAt);
        var remaining = expires - now;
        // Warns only within the last two days: 3 days left stays silent, while 47 hours left
        // warns.
        if (remaining <= TimeSpan.Zero || remaining > WarnBeforeExpiry)
        {
            return;
        }

        // The day is taken at the Brasília offset, so "once a day" follows the local calendar
        // rather than UTC.
        var day = now.ToOffset(ScheduleCalculator.BrasiliaOffset).ToString("yyyy-MM-dd");
        if (snapshot.LastWarnedDay == day)
        {
            return;
        }

        // Saved before the notice is raised, so a later tick on the same day stays silent.
        snapshot.LastWarnedDay = day;
        _store.Save(snapshot);

        var whenLocal = expires.ToOffset(ScheduleCalculator.BrasiliaOffset).ToString("dd/MM 'às' HH:mm");
        Notice?.Invoke(new ScheduleNotice(
            "PuxaNF: o login vai vencer",
            $"Seu login vence em {whenLocal}. Saia e entre de novo no PuxaNF antes disso para os agendamentos continuarem rodando.",
            true));
    }

    private void NoticeFor(ScheduleDef schedule, string status, string? code)
    {
        // perdida gets its own text because it carries no code to describe.
        var text = status switch
        {
            "ok" => $"“{schedule.Name}” terminou.",
            "perdida" => $"“{schedule.Name}” não rodou: o computador estava desligado ou o PuxaNF fechado no horário.",
            _ => $"“{schedule.Name}”: {Describe(code)}",
        };

        Notice?.Invoke(new ScheduleNotice(
            status == "ok" ? "PuxaNF: agendamento concluído" : "PuxaNF: agendamento com problema",
            text,
            status != "ok"));
    }

    /// <summary>
    /// The known codes in owner language; anything not recognised gets a
    /// general message pointing to the schedule's results.
    /// </summary>
    public static string Describe(string? code) => code switch
    {
        "sessao_expirada" => "o login do aplicativo venceu. Entre de novo para continuar.",
        "sessao_revogada" => "o acesso deste computador foi encerrado.",
        "pasta_inacessivel" => "a pasta de destino não está acessível. Escolha outra em Este computador.",
        "sem_empresas" => "nenhuma das empresas estava pronta neste computador.",
        "certificado_indisponivel" => "certificado indisponível neste computador.",
        "certificado_exige_confirmacao" => "o certificado exige confirmação e não pode ser usado sozinho.",
        "sem_procuracao" => "o certificado do escritório não tem procuração da empresa no ADN, e o da própria empresa não está neste computador.",
        "servidor_inacessivel" => "sem conexão com o servidor.",
        "computador_ocupado" or "execucao_em_andamento" => "o computador estava ocupado com outra puxada.",
        "plano_vencido" => "o plano do escritório não permite puxar agora.",
        "adn_indisponivel" => "o ADN estava indisponível.",
        _ => "não foi possível concluir. Veja o resultado em Agendamentos.",
    };
}
