using IxraNex.Core.Consolidation;
using IxraNex.Core.Sync;

namespace IxraNex.Core.Client;

/// <summary>
/// A company a run can pull: its id on the server, its CNPJ and its name.
/// </summary>
public sealed record PullableCompany(long CompanyId, string Cnpj, string Name);

/// <summary>
/// The run, from the client's side: create it, walk the companies, one at a
/// time, on this very machine, and keep telling the server how it went.
///
/// A certificate that cannot read a company hands it to the next one that can;
/// a company the server did not queue for this machine is reported as the
/// server left it and never turns into a query against the ADN.
/// </summary>
public sealed class RunCoordinator
{
    /// <summary>
    /// How often the run tells the server it is still alive.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long heartbeats may keep failing before the run stops, judging the
    /// server unreachable.
    /// </summary>
    public static readonly TimeSpan HeartbeatGrace = TimeSpan.FromMinutes(2);

    private readonly IServerApi _api;
    private readonly ICertificateSource _certificates;
    private readonly ITransportProvider _transports;
    private readonly IDanfseRenderer? _renderer;
    private readonly string _archivePath;
    private readonly SyncPolicy _policy;
    private readonly TimeSpan _heartbeatInterval;
    private readonly TimeSpan _heartbeatGrace;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Set only while a run is in progress, and always under _gate, so Cancel() reaches the run
    /// that is active at that moment.
    /// </summary>
    private CancellationTokenSource? _current;
    private volatile bool _busy;

    // Where each company's files went, by run.
    private readonly Dictionary<(long RunId, long CompanyId), string> _folders = new();
    private readonly object _gate = new();

    public RunCoordinator(
        IServerApi api,
        ICertificateSource certificates,
        ITransportProvider transports,
        IDanfseRenderer? renderer,
        string archivePath,
        SyncPolicy? policy = null,
        TimeSpan? heartbeatInterval = null,
        TimeSpan? heartbeatGrace = null,
        Func<DateTimeOffset>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        _certificates = certificates;
        _transports = transports;
        _renderer = renderer;
        _archivePath = archivePath;
        _policy = policy ?? new SyncPolicy(6, null, null, 100);
        _heartbeatInterval = heartbeatInterval ?? HeartbeatInterval;
        _heartbeatGrace = heartbeatGrace ?? HeartbeatGrace;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    /// <summary>True while a run is in progress.</summary>
    public bool Busy => _busy;

    /// <summary>Where a company's files landed in a given run, if anything landed.</summary>
    public string? FolderFor(long runId, long companyId)
    {
        // Guarded because the running company writes here while callers may read.
        lock (_gate)
            return _folders.GetValueOrDefault((runId, companyId));
    }

    /// <summary>
    /// Stop going to the ADN for the run in progress, without breaking anything:
    /// the current company reports what it got and the queued ones do not start.
    /// Safe to call when nothing is running.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
            _current?.Cancel();
    }

    /// <summary>
    /// The single-competência run. Exactly a period run with one month in it:
    /// the same pull, the same heartbeat, the same per-company report.
    /// Not a second implementation.
    /// </summary>
    public async Task<RunSummary> RunAsync(
        string outputFolder,
        IReadOnlyList<long> companyIds,
        int year,
        int month,
        CancellationToken cancellation)
    {
        var period = await RunPeriodAsync(
            outputFolder, companyIds, [(year, month)], cancellation);
        // RunPeriodAsync either returns exactly one run or throws.
        return period.Runs.Count > 0
            ? period.Runs[0]
            : throw new OperationCanceledException(cancellation);
    }

    /// <summary>
    /// One run covering every month in the selection in a single pass per
    /// company. Each company's months are reported separately; the run's final
    /// status comes from the server.
    /// </summary>
    public async Task<PeriodSummary> RunPeriodAsync(
        string outputFolder,
        IReadOnlyList<long> companyIds,
        IReadOnlyList<(int Year, int Month)> months,
        CancellationToken cancellation,
        IProgress<RunProgress>? progress = null,
        string? scheduleId = null)
    {
        if (months.Count == 0)
            throw new ArgumentException("Nenhuma competência informada.", nameof(months));

        // Check and set happen under one lock so two concurrent calls cannot both start a run.
        lock (_gate)
        {
            if (_busy)
                throw new InvalidOperationException("Já existe uma execução em andamento.");
            _busy = true;
        }

        // Cancel() must be able to stop this run without stopping the caller's
        // whole session, and the caller's token may also ask for it.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            // Cleared in the finally block before _busy drops, so a later Cancel() never hits a
            // disposed source.
            lock (_gate) _current = stop;

            // Whether this machine can write the Excel at all, before any query
            // goes to the ADN.
            if (!FolderCheck.Verify(outputFolder))
                throw new RunFailure("pasta_inacessivel");

            // Duplicates are dropped and months are sorted oldest first. The server receives only
            // the first and the last: [(Y,3),(Y,1),(Y,3)] becomes [(Y,1),(Y,3)].
            var ordered = months.Distinct().OrderBy(m => m.Year).ThenBy(m => m.Month).ToList();
            var cnpjs = new Dictionary<long, string>();
            var run = await RunPeriodCoreAsync(
                outputFolder, companyIds, ordered, stop, cancellation, cnpjs, progress, scheduleId);
            var reports = new List<PeriodReport>();
            // Period reports exist only for a selection of several months, and only when nothing
            // stopped the run.
            if (ordered.Count > 1 && !stop.IsCancellationRequested)
                reports.AddRange(WritePeriodReports(outputFolder, ordered, run, cnpjs));
            return new PeriodSummary([run], reports);
        }
        finally
        {
            lock (_gate)
            {
                _current = null;
                _busy = false;
            }
        }
    }

    // After the whole run, and only over what the run produced: one Relatório
    // da Competência per month of the selection, in every company folder that
    // completed. Companies that did not finish get nothing, said in the result;
    // ones that were not this machine's to process are left out.
    private List<PeriodReport> WritePeriodReports(
        string outputFolder,
        IReadOnlyList<(int Year, int Month)> months,
        RunSummary run,
        Dictionary<long, string> cnpjs)
    {
        var reports = new List<PeriodReport>();
        var consolidator = new Consolidator(outputFolder, _renderer);
        foreach (var outcome in run.Companies.Where(c =>
            c.Status is not ("blocked_elsewhere" or "no_certificate")))
        {
            // A company that did not complete gets an entry with no folder and
            // "nem_todos_os_meses".
            if (outcome.Status != "completed" || !cnpjs.TryGetValue(outcome.CompanyId, out var cnpj))
            {
                reports.Add(new PeriodReport(
                    outcome.CompanyId, outcome.Name, null, 0, 0, "nem_todos_os_meses"));
                continue;
            }
            try
            {
                var written = consolidator.WritePeriodReports(new Company(cnpj, outcome.Name), months);
                reports.Add(new PeriodReport(
                    outcome.CompanyId,
                    outcome.Name,
                    written.Folder,
                    written.Issued,
                    written.Received,
                    written.Warnings.Count > 0 ? "relatorio_aberto_no_excel" : null));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                reports.Add(new PeriodReport(
                    outcome.CompanyId, outcome.Name, null, 0, 0, "pasta_inacessivel"));
            }
        }
        return reports;
    }

    private async Task<RunSummary> RunPeriodCoreAsync(
        string outputFolder,
        IReadOnlyList<long> companyIds,
        IReadOnlyList<(int Year, int Month)> months,
        CancellationTokenSource stop,
        CancellationToken cancellation,
        Dictionary<long, string> cnpjs,
        IProgress<RunProgress>? progress,
        string? scheduleId)
    {
        var first = months[0];
        var last = months[^1];
        // A single month sends no end, and the server treats it as a one-month run.
        var created = months.Count > 1
            ? await _api.CreateRunAsync(companyIds, first.Year, first.Month, cancellation,
                last.Year, last.Month, scheduleId)
            : await _api.CreateRunAsync(companyIds, first.Year, first.Month, cancellation,
                scheduleId: scheduleId);
        progress?.Report(new RunProgress("created", created.RunId, "", 0, created.Items.Count, 0, months.Count));

        var state = new HeartbeatState();
        // A separate source, so ending the heartbeat normally never marks the run as cancelled. It
        // is still linked to the caller's token.
        using var heartbeatStop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Not awaited here: the heartbeat runs alongside the companies and can cancel stop on its
        // own.
        var heartbeat = HeartbeatLoopAsync(created.RunId, state, stop, heartbeatStop.Token);

        var outcomes = new List<CompanyOutcome>();
        try
        {
            var index = 0;
            foreach (var item in created.Items)
            {
                index++;
                // The CNPJ is recorded for every item, including the ones not queued here.
                cnpjs[item.CompanyId] = item.Cnpj;
                if (item.Status != "queued")
                {
                    // The server already decided this company is not for this
                    // machine to read. Say so and move on.
                    outcomes.Add(new CompanyOutcome(
                        item.CompanyId, item.Name, item.Status, null, null));
                    continue;
                }
                // Checked only after the non-queued branch. Queued companies after a stop are left
                // out of the outcomes entirely.
                if (stop.IsCancellationRequested) break;

                outcomes.Add(await ProcessCompanyAsync(
                    created.RunId, item, outputFolder, months, stop.Token,
                    cancellation, progress, index, created.Items.Count, state));
            }
        }
        finally
        {
            // The heartbeat is ended and awaited before FinishRunAsync, so no heartbeat follows
            // the finish call.
            heartbeatStop.Cancel();
            try { await heartbeat; }
            catch (OperationCanceledException) { }
        }

        // A stop the heartbeat decided is not the user's cancel.
        var cancelled = stop.IsCancellationRequested && state.StopReason is null;
        string status;
        try
        {
            // Not tied to any token, so a cancelled run still tells the server it has finished.
            status = await _api.FinishRunAsync(
                created.RunId, cancelled, CancellationToken.None);
        }
        catch (Exception exception) when (
            exception is ServerException or HttpRequestException or TaskCanceledException)
        {
            // The companies that finished have already told the server what
            // they found; a lost final status report does not turn this run
            // into a failure of its own.
            status = cancelled ? "cancelled" : "completed_with_errors";
        }
        return new RunSummary(created.RunId, status, outcomes);
    }

    private async Task HeartbeatLoopAsync(
        long runId, HeartbeatState state, CancellationTokenSource stop, CancellationToken token)
    {
        // Grace is measured from the last successful heartbeat. With 1 min interval and 2 min
        // grace, the first failure (1 min after lastOk) continues and the second (2 min) stops the
        // run.
        var lastOk = _clock();
        while (!token.IsCancellationRequested)
        {
            try { await _delay(_heartbeatInterval, token); }
            catch (OperationCanceledException) { break; }

            try
            {
                if (!await _api.HeartbeatAsync(runId, token))
                {
                    // The server does not know this run any more. Going on would
                    // only produce company reports nobody attributes to anyone.
                    state.StopReason = "sessao_revogada";
                    stop.Cancel();
                    break;
                }
                lastOk = _clock();
            }
            catch (ServerException exception) when (exception.IsAccessLost)
            {
                state.StopReason = "sessao_revogada";
                stop.Cancel();
                break;
            }
            catch (Exception exception) when (exception is ServerException
                or HttpRequestException or TaskCanceledException)
            {
                // A failure caused by the loop's own shutdown is not judged against the grace
                // window.
                if (token.IsCancellationRequested) break;
                if (_clock() - lastOk < _heartbeatGrace) continue;

                // Past the grace window the server is taken as unreachable.
                state.StopReason = "servidor_inacessivel";
                stop.Cancel();
                break;
            }
        }
    }

    // One company, for every month of the run, in a single pass over its notes.
    private async Task<CompanyOutcome> ProcessCompanyAsync(
        long runId,
        RunItem item,
        string outputFolder,
        IReadOnlyList<(int Year, int Month)> months,
        CancellationToken stop,
        CancellationToken caller,
        IProgress<RunProgress>? progress,
        int index,
        int total,
        HeartbeatState state)
    {
        // Uses the caller's token, not stop. A ServerException with IsAccessLost is not caught
        // here and ends the whole run, and FinishRunAsync is never called.
        try { await _api.StartCompanyAsync(runId, item.CompanyId, caller); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or ServerException { IsAccessLost: false })
        {
            // A start announcement lost on the way does not stop the company:
            // whether the run goes on is the heartbeat's call.
        }
        progress?.Report(new RunProgress(
            "company", runId, item.Name, index, total, 0, months.Count));
        var consolidator = new Consolidator(outputFolder, _renderer);
        var company = new Company(item.Cnpj, item.Name);

        string? folder = null;
        string? firstError = null;
        long? lastNsu = null;
        long? fromNsu = null;
        var batches = 0;
        var completed = 0;
        var cancelled = false;
        string? noteName = null;
        CompanyStats? stats = null;

        try
        {
            // One archive per company, disposed once the company is done.
            using var archive = AdnArchive.OpenOrRecover(_archivePath, out _);

            // Read before the sync, so the final report can carry the NSU range this run covered.
            fromNsu = archive.GetLastNsu(item.Cnpj);
            var sync = await SyncWithCertificatesAsync(item, archive, stop);
            // A sync that returns after a stop does not go on to consolidate. The outer catch
            // turns the stop into a cancelled company without month reports.
            stop.ThrowIfCancellationRequested();
            lastNsu = sync.LastNsu;
            batches = sync.Batches;

            // The note name and the statistics come from the archive, once per
            // company: they do not change between competências.
            (noteName, stats) = Summarize(archive, item.Cnpj, stop);

            for (var n = 0; n < months.Count; n++)
            {
                // A month that was never tried is not a failure: it is how a
                // run that was stopped between months is supposed to look.
                if (stop.IsCancellationRequested) { cancelled = true; break; }

                var (year, month) = months[n];
                progress?.Report(new RunProgress(
                    "month", runId, item.Name, index, total, n + 1, months.Count));
                // Checked again after the progress report, which may run the caller's code.
                if (stop.IsCancellationRequested) { cancelled = true; break; }
                CompanyResult result;
                try
                {
                    var consolidated = consolidator.Consolidate(company, year, month, archive);
                    // One month points at its own folder; several at the company's root.
                    folder = months.Count == 1 ? consolidated.Folder : consolidator.CompanyRoot(company);
                    // Recorded after each month so FolderFor answers while the run is still going.
                    lock (_gate) _folders[(runId, item.CompanyId)] = folder;
                    result = MonthOk(consolidated);
                    completed++;
                }
                catch (Exception exception)
                {
                    // Failure reads the stop token, so a month interrupted by a stop gets
                    // "cancelado" instead of a failure code.
                    result = Failure(exception, stop);
                    firstError ??= result.ErrorCode;
                }
                // Sent with no token so a stop never drops a month that was already done.
                await TryReportAsync(() =>
                    _api.ReportMonthAsync(runId, item.CompanyId, year, month, result,
                        CancellationToken.None));
            }

            // Months left undone by a stop, with no failure among them, make
            // the company cancelled.
            if (stop.IsCancellationRequested && completed < months.Count && firstError is null)
                cancelled = true;
        }
        catch (Exception exception)
        {
            var failure = Failure(exception, stop);
            firstError = failure.ErrorCode;
            // A cancelled company reports no months: its months were never tried.
            cancelled = failure.Status == "cancelled";
            if (!cancelled)
            {
                // The company failed before its months: every month says what happened.
                foreach (var (year, month) in months)
                    await TryReportAsync(() =>
                        _api.ReportMonthAsync(runId, item.CompanyId, year, month, failure,
                            CancellationToken.None));
            }
        }

        // Stopped by the heartbeat, the company failed for the heartbeat's reason.
        if (cancelled && state.StopReason is { } reason)
        {
            cancelled = false;
            firstError = reason;
        }
        // Three months, two completed, one failing with "pasta_inacessivel": status "failed", code
        // "pasta_inacessivel", and "partial" as shown below. A stop with no failure gives
        // "cancelled" with "cancelado".
        var status = completed == months.Count
            ? "completed"
            : cancelled ? "cancelled" : "failed";
        var code = status == "completed"
            ? null
            : firstError ?? (cancelled ? "cancelado" : "erro_inesperado");
        var final = new CompanyResult(
            status, code, 0, 0, 0, 0, 0, 0, 0, 0, 0, lastNsu,
            lastNsu is null ? null : fromNsu, batches, noteName, stats);
        await TryReportAsync(() =>
            _api.ReportCompanyAsync(runId, item.CompanyId, final, CancellationToken.None));
        // A failed company with some months landed shows as partial.
        var visible = status == "failed" && completed > 0 ? "partial" : status;
        return new CompanyOutcome(item.CompanyId, item.Name, visible, code, folder);
    }

    /// <summary>
    /// Per-month counts only. NSU and batch fields stay empty because the company result carries
    /// them.
    /// </summary>
    private static CompanyResult MonthOk(ConsolidationResult consolidated) => new(
        "completed", null,
        consolidated.NewDocuments,
        consolidated.ExistingDocuments,
        consolidated.IssuedDocuments,
        consolidated.ReceivedDocuments,
        consolidated.UnclassifiedDocuments,
        consolidated.CancelledDocuments,
        consolidated.TotalDocuments,
        consolidated.NotesWithoutReformGroup,
        consolidated.PdfErrors,
        null, null, 0);

    // A report that cannot reach the server is dropped rather than failing the
    // company: the Excel is already on disk.
    private static async Task TryReportAsync(Func<Task> report)
    {
        try { await report(); }
        catch (Exception exception) when (exception is ServerException
            or HttpRequestException or TaskCanceledException)
        {
        }
    }

    // The NSU cursor belongs to the CNPJ, not to the certificate: any installed
    // certificate that can read the company works. Certificates are tried one
    // at a time, in the order the server gave.
    //
    // AdnNoProxyException means the CNPJ could not be read with that
    // certificate; the next one in line is tried. A certificate that cannot be
    // used right now also hands the company on. Only when no certificate here
    // can read the company does the company fail.
    private async Task<SyncResult> SyncWithCertificatesAsync(
        RunItem item, AdnArchive archive, CancellationToken stop)
    {
        // Read once per company; every preferred entry is matched against this same list.
        var installed = _certificates.List();
        var noProxy = false;
        RunFailure? firstFailure = null;

        foreach (var preferred in item.CertificateOrder)
        {
            stop.ThrowIfCancellationRequested();
            // Entries in the server's order that have no installed match are skipped.
            var chosen = CertificateChoice.Best(installed, preferred);
            if (chosen is null)
                continue;

            try
            {
                using var lease = _transports.Open(chosen.Thumbprint, item.Cnpj);
                var sync = new AdnSync(lease.Transport, archive, _policy, _delay);
                // The first certificate that syncs wins, and the rest are not tried. Errors other
                // than the two caught below propagate at once.
                return await sync.SyncAsync(item.Cnpj, null, stop);
            }
            catch (AdnNoProxyException)
            {
                noProxy = true;
            }
            catch (RunFailure exception) when (
                exception.ErrorCode is "certificado_indisponivel" or "certificado_exige_confirmacao")
            {
                // This certificate cannot be used right now; another one may.
                firstFailure ??= exception;
            }
        }

        // A missing proxy on any certificate takes precedence over certificates that could not be
        // used.
        if (noProxy) throw new RunFailure("sem_procuracao");
        // With no usable certificate at all, including an empty order, the company fails with
        // "certificado_indisponivel".
        throw firstFailure ?? new RunFailure("certificado_indisponivel");
    }

    // What the ADN carried into the local history for this CNPJ. A failure
    // here must not cost the company its consolidation.
    private static (string? Name, CompanyStats? Stats) Summarize(
        AdnArchive archive, string cnpj, CancellationToken stop)
    {
        try
        {
            var summary = ArchiveSummary.Read(archive, cnpj, stop);
            return (summary.NoteName, CompanyStats.From(summary.Stats));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return (null, null);
        }
    }

    internal static CompanyResult Failure(Exception exception, CancellationToken stop)
    {
        // Order matters: RunFailure keeps its own code, and an OperationCanceledException,
        // TaskCanceledException included, is "cancelado" only when stop was requested. Otherwise
        // it is a timeout and maps to "adn_indisponivel".
        var code = exception switch
        {
            RunFailure failure => failure.ErrorCode,
            AdnNoProxyException => "sem_procuracao",
            SizeLimitException => "limite_de_tamanho",
            AdnPermanentException => "adn_recusou",
            AdnTemporaryException or HttpRequestException => "adn_indisponivel",
            OperationCanceledException when stop.IsCancellationRequested => "cancelado",
            OperationCanceledException => "adn_indisponivel",
            IOException or UnauthorizedAccessException => "pasta_inacessivel",
            _ => "erro_inesperado",
        };
        // "cancelado" is the only code that yields "cancelled".
        return new CompanyResult(
            code == "cancelado" ? "cancelled" : "failed", code,
            0, 0, 0, 0, 0, 0, 0, 0, 0, null, null, 0);
    }

    private sealed class HeartbeatState
    {
        /// <summary>
        /// Written by the heartbeat task and read by the run, hence volatile.
        /// </summary>
        public volatile string? StopReason;
    }
}
