/*
 * Walks the server's queue of proxy checks and tests each company's proxy logins against the ADN,
 * using the best matching certificate for each login, then reports the outcomes back. RunAsync
 * spreads queue items over worker tasks that share one cursor. Each item's logins go through
 * CheckAsync until one returns "ok" or a stop reason halts the whole run. One lock guards the
 * results, the first stop reason and the archive, which is opened lazily and stores successful
 * batches.
 */
using IxraNex.Core.Sync;

namespace IxraNex.Core.Client;

public sealed record CompanyOutcome(long CompanyId, string Name, string Status, string ErrorCode, string Folder);

public sealed record RunSummary(long RunId, string Status, IReadOnlyList<CompanyOutcome> Companies);

public sealed class ProxyVerifier
{
    public static readonly TimeSpan DefaultPause = TimeSpan.FromSeconds(1);

    private readonly IProxyCheckApi api;
    private readonly ICertificateSource certificates;
    private readonly ITransportProvider transports;
    private readonly string archivePath;
    private readonly TimeSpan _pause;
    /// <summary>
    /// Defaults to Task.Delay; any replacement receives the pause and the run's token.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly int maxBatchItems;
    private readonly int maxParallel;

    public ProxyVerifier(IProxyCheckApi api, ICertificateSource certificates, ITransportProvider transports, string archivePath,
        TimeSpan? pause = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        int maxBatchItems = 100, int maxParallel = 1)
    {
        this.api = api;
        this.certificates = certificates;
        this.transports = transports;
        this.archivePath = archivePath;
        _pause = pause ?? DefaultPause;
        _delay = delay ?? Task.Delay;
        this.maxBatchItems = maxBatchItems;
        this.maxParallel = maxParallel;
    }

    /// <summary>
    /// Percorre a fila do servidor. Cancelar devolve o que já foi homologado, sem reportá-lo ao servidor.
    /// </summary>
    public async Task<ProxyVerification> RunAsync(IProgress<ProxyCheckProgress>? progress, Func<bool>? busy, CancellationToken cancellation)
    {
        var queue = await api.GetProxyChecksAsync(cancellation);
        if (queue.Count == 0) return new ProxyVerification(Array.Empty<ProxyCheckResult>(), null);

        var results = new List<ProxyCheckResult>();
        string? stopped = null;
        var sync = new object();
        var starts = new SemaphoreSlim(1, 1);
        int calls = 0;
        int started = 0;
        AdnArchive? archive = null;

        // The first reason wins, because later calls leave stopped unchanged, so the returned
        // reason is whatever halted the run first.
        void Stop(string reason) { lock (sync) stopped ??= reason; }
        bool Halted() { lock (sync) return stopped is not null; }

        async Task ProcessAsync(ProxyCheck check)
        {
            var company = Cnpj.Normalize(check.Cnpj);
            // A company whose CNPJ normalizes to empty is skipped before progress is counted.
            if (company.Length == 0) return;
            progress?.Report(new ProxyCheckProgress(Interlocked.Increment(ref started), queue.Count));

            var certificates = this.certificates.List();
            // Logins are normalized, empty ones are dropped and duplicates are removed, so each
            // login is tried at most once per company.
            var logins = check.Proxies.Select(Cnpj.Normalize).Where(p => p.Length > 0).Distinct();
            foreach (var login in logins)
            {
                var certificate = CertificateChoice.Best(certificates, login);
                if (certificate is null) continue;
                // These checks run before every login, so a stop, a cancellation or a busy signal
                // ends the company between calls.
                if (Halted()) return;
                if (cancellation.IsCancellationRequested) { Stop("cancelado"); return; }
                if (busy?.Invoke() == true) { Stop("ocupado"); return; }
                try
                {
                    await starts.WaitAsync(cancellation);
                    try
                    {
                        // Only the first call of the run skips the pause. The delay runs while the
                        // semaphore is held, so call starts stay spaced across workers: with a
                        // one-second pause and three workers, calls start at about 0, 1 and 2
                        // seconds.
                        if (Interlocked.Increment(ref calls) > 1) await _delay(_pause, cancellation);
                    }
                    finally { starts.Release(); }
                    // Another worker may have stopped the run during the pause.
                    if (Halted()) return;

                    // The archive factory is called only inside CheckAsync's lock on sync, so the
                    // archive is opened at most once, on first need.
                    var outcome = await CheckAsync(certificate.Thumbprint, company, () => archive ??= AdnArchive.OpenOrRecover(archivePath, out _), sync, cancellation);
                    if (outcome.Stop is not null) { Stop(outcome.Stop); return; }
                    if (outcome.Status is null) continue;

                    lock (sync) results.Add(new ProxyCheckResult(check.CompanyId, login, outcome.Status, outcome.NoteName));
                    // Only "ok" finishes the company. Other statuses, such as "sem_procuracao",
                    // are recorded and the next login is still tried.
                    if (outcome.Status == "ok") return;
                }
                catch (OperationCanceledException) { Stop(cancellation.IsCancellationRequested ? "cancelado" : "ocupado"); return; }
            }
        }

        var cursor = -1;
        async Task Worker()
        {
            while (!Halted())
            {
                // Each index goes to exactly one worker, and starting the cursor at -1 makes the
                // first index 0.
                var next = Interlocked.Increment(ref cursor);
                if (next >= queue.Count) return;
                await ProcessAsync(queue[next]);
            }
        }

        try
        {
            // The worker count is clamped between 1 and the queue size: maxParallel 4 with 2
            // queued checks gives 2 workers, and maxParallel 0 still gives 1.
            var workers = Math.Max(1, Math.Min(maxParallel, queue.Count));
            await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Task.Run(Worker)));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Se já existia outro motivo, Stop o preserva.
            Stop("cancelado");
        }
        finally { archive?.Dispose(); }

        // A cancelled run returns its results without reporting them. A stop for any other reason
        // still reports what was collected.
        if (results.Count > 0 && !cancellation.IsCancellationRequested)
            await api.ReportProxyChecksAsync(results, cancellation);
        return new ProxyVerification(results, stopped);
    }

    private async Task<Outcome> CheckAsync(string thumbprint, string company, Func<AdnArchive> archive, object archiveLock, CancellationToken cancellation)
    {
        AdnBatchResponse reply;
        // No proxy is a definite result. RunFailure, permanent and size errors are uncertain. HTTP
        // errors, temporary errors and cancellations not caused by the caller's token stop the run
        // as unavailable. Caller cancellation propagates.
        try
        {
            using var lease = transports.Open(thumbprint, company);
            reply = await lease.Transport.GetBatchAsync(0, cancellation);
        }
        catch (AdnNoProxyException) { return new Outcome("sem_procuracao"); }
        catch (RunFailure) { return new Outcome(null); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or AdnTemporaryException or OperationCanceledException) { return new Outcome(null, Stop: "adn_indisponivel"); }
        catch (Exception ex) when (ex is AdnPermanentException or SizeLimitException) { return new Outcome(null); }

        // 429 and any status of 500 or more stop the run. 204 and 404 count as ok with nothing
        // stored. 200 goes on to storage, and any other status is uncertain.
        switch (reply.Status)
        {
            case 429:
                // Parar de chamar imediatamente para respeitar o limite do ADN.
                return new Outcome(null, Stop: "adn_limite");
            case 204 or 404:
                return new Outcome("ok");
            case 200:
                break;
            default:
                if (reply.Status >= 500) return new Outcome(null, Stop: "adn_indisponivel");
                return new Outcome(null);
        }

        // As notas recolhidas ajudam a reconhecer o nome da empresa.
        // Só esta escrita usa o cadeado do percurso: baixar nas transportadoras continua paralelo aos demais CNPJs.
        string? note = null;
        try
        {
            lock (archiveLock)
            {
                var opened = archive();
                // The batch is stored only when it has items, but the note name is read either
                // way.
                if (reply.Items.Count > 0)
                {
                    var documents = AdnSync.DecodeBatch(0, reply, maxBatchItems);
                    opened.StoreBatch(company, documents, documents.Max(d => d.Nsu));
                }
                note = ArchiveSummary.Read(opened, company, cancellation).NoteName;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        // Storage or read failures other than cancellation are swallowed, so a 200 reply is still
        // "ok", just with a null note name.
        return new Outcome("ok", NoteName: note);
    }

    /// <summary>Status null é incerteza, o login é testado no próximo; Stop aborta o percurso inteiro.</summary>
    private sealed record Outcome(string? Status, string? NoteName = null, string? Stop = null);
}
