namespace IxraNex.Core.Client;

public interface IServerApi
{
    Task PutInventoryAsync(
        IReadOnlyList<CertificateReport> certificates,
        string appVersion,
        CancellationToken cancellation);

    Task<Pullable> GetPullableAsync(CancellationToken cancellation);

    /// <summary>
    /// The cancellation token comes before the end month and schedule id because optional
    /// parameters must come last, so callers can leave those out.
    /// </summary>
    Task<RunCreated> CreateRunAsync(
        IReadOnlyList<long> companyIds,
        int year,
        int month,
        CancellationToken cancellation,
        int? endYear = null,
        int? endMonth = null,
        string? scheduleId = null);

    /// <summary>
    /// Claims the worker for a run and tells whether it still owns it.
    /// </summary>
    Task<bool> HeartbeatAsync(long runId, CancellationToken cancellation);

    /// <summary>Marks a company's own work as started.</summary>
    Task StartCompanyAsync(long runId, long companyId, CancellationToken cancellation);

    /// <summary>
    /// This reports one month for a company, while ReportCompanyAsync reports only the company's
    /// end state.
    /// </summary>
    Task ReportMonthAsync(
        long runId,
        long companyId,
        int year,
        int month,
        CompanyResult result,
        CancellationToken cancellation);

    /// <summary>The company's end state alone.</summary>
    Task ReportCompanyAsync(
        long runId,
        long companyId,
        CompanyResult result,
        CancellationToken cancellation);

    /// <summary>
    /// The cancelled flag tells the server whether the run ended early.
    /// </summary>
    Task<string> FinishRunAsync(long runId, bool cancelled, CancellationToken cancellation);

    /// <summary>Exchanges the desktop grant for a browser ticket URL.</summary>
    Task<string> WebTicketAsync(CancellationToken cancellation);

    Task LogoutAsync(CancellationToken cancellation);
}
