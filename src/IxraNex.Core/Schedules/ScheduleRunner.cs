namespace IxraNex.Core.Schedules;

using IxraNex.Core.Client;

/// <summary>
/// Runs the companies of one schedule through the same <see cref="RunCoordinator.RunPeriodAsync"/>
/// the app's manual pull uses: the selected companies that are ready, the
/// schedule's months, failures translated to codes.
/// It holds no run state of its own: the coordinator's one flag decides who may
/// run. When that flag is taken, "busy" is reported rather than raced, and the
/// service just retries later.
/// </summary>
public sealed class ScheduleRunner : IScheduleExecutor
{
    private readonly IServerApi api;
    private readonly RunCoordinator coordinator;
    private readonly Func<string> outputFolder;
    private readonly IProgress<RunProgress>? progress;

    public ScheduleRunner(
        IServerApi api,
        RunCoordinator coordinator,
        Func<string> outputFolder,
        IProgress<RunProgress>? progress = null)
    {
        this.api = api;
        this.coordinator = coordinator;
        this.outputFolder = outputFolder;
        this.progress = progress;
    }

    public bool Busy => coordinator.Busy;

    public async Task<ScheduleRunResult> RunAsync(
        ScheduleDef schedule, DateTimeOffset when, CancellationToken cancellation)
    {
        // Read once per run, so the folder that is checked is the folder the run writes to, and a
        // changed setting applies from the next run.
        var folder = outputFolder();
        if (!FolderCheck.Verify(folder))
        {
            return new ScheduleRunResult("falhou", "pasta_inacessivel", null);
        }

        var pullable = await api.GetPullableAsync(cancellation);
        var wanted = schedule.CompanyIds.ToHashSet();
        // Selected companies that are not ready are dropped silently; the run covers only the
        // overlap.
        var ids = pullable.Ready
            .Where(c => wanted.Contains(c.CompanyId))
            .Select(c => c.CompanyId)
            .ToList();
        if (ids.Count == 0)
        {
            return new ScheduleRunResult("falhou", "sem_empresas", null);
        }

        var months = ScheduleCalculator.Months(schedule, when);
        // Having no months to run is reported as an unexpected failure, not as a skip.
        if (months.Count == 0)
        {
            return new ScheduleRunResult("falhou", "erro_inesperado", null);
        }

        // Server errors that report lost access, and any other exception not caught below,
        // propagate to the caller.
        try
        {
            // Only the first run summary is read to decide the outcome.
            var summary = (await coordinator.RunPeriodAsync(
                folder, ids, months, cancellation, progress, schedule.Id)).Runs[0];
            if (summary.Status == "completed")
            {
                return new ScheduleRunResult("ok", null, summary.RunId);
            }

            // The per-company cause, not the run's own label, is what tells
            // the owner why; the run row is still there for the details.
            var cause = summary.Companies.Select(c => c.ErrorCode)
                .FirstOrDefault(c => !string.IsNullOrEmpty(c))
                ?? (summary.Status == "cancelled" ? "cancelado" : "erro_inesperado");
            return new ScheduleRunResult("falhou", cause, summary.RunId);
        }
        catch (InvalidOperationException)
        {
            // The coordinator's flag was taken after the service's busy
            // check: reported as busy.
            return new ScheduleRunResult("pulada", "computador_ocupado", null);
        }
        catch (RunFailure ex)
        {
            return new ScheduleRunResult("falhou", ex.ErrorCode, null);
        }
        catch (ServerException ex) when (!ex.IsAccessLost)
        {
            // A run already in progress is a skip; any other refusal is a
            // failure under a known code.
            return new ScheduleRunResult(
                ex.Code == "execucao_em_andamento" ? "pulada" : "falhou",
                Known(ex.Code),
                null);
        }
    }

    /// <summary>
    /// Only these two server codes pass through; any other collapses to erro_inesperado.
    /// </summary>
    private static string Known(string code) =>
        code is "execucao_em_andamento" or "plano_vencido" ? code : "erro_inesperado";
}
