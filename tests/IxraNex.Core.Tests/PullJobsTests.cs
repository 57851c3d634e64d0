/*
 * Runs the NFS-e pull, its cancellation and the proxy recheck through RunCoordinator and
 * ProxyVerifier, wired as the app wires them, against a PortalStandIn and an AdnStandIn on the
 * local machine. InitializeAsync starts both servers, points IXRANEX_ADN at the ADN one, logs in
 * through LoginClient and accepts the single seeded invite, so every test begins with a live
 * session on ServerApi. Each test then installs an e-CNPJ with InstallAsync, which also reports
 * the certificate inventory, before running the coordinator or the verifier. The Network handler
 * lets a test break one request on the way to the portal. DisposeAsync undoes the environment
 * variable, the installed certificates, the servers, the HTTP client, the key and the temp folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IxraNex.Core.Client;
using IxraNex.Core.Consolidation;
using IxraNex.Core.Login;
using IxraNex.Core.Sync;
using IxraNex.Stubs;

namespace IxraNex.Core.Tests;

/// <summary>
/// Puxar NFS-e, cancelar e reconferir procurações pelo código do aplicativo montado como a
/// MainWindow.BuildServices o monta, contra os stand-ins do portal e do ADN em 127.0.0.1.
/// </summary>
[Collection(TestCertificates.Store)]
public sealed class PullJobsTests : IAsyncLifetime
{
    /// <summary>
    /// The seed file is read from the build output folder and loaded by PortalStandIn.StartAsync;
    /// the tests rely on it holding companies 101 and 103 and exactly one pending invite.
    /// </summary>
    private static readonly string Seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly Network _network = new();
    private readonly HttpClient _http;
    /// <summary>
    /// The same P-256 key backs both DpopSigner instances, so the login and every later ServerApi
    /// call sign their proofs with one key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _temp = Directory.CreateTempSubdirectory("ixranex-pull-").FullName;
    /// <summary>
    /// Each certificate's store removal is added before the certificate itself, and DisposeAsync
    /// disposes in list order, so the removal always runs while its certificate is still alive.
    /// </summary>
    private readonly List<IDisposable> _installed = [];
    /// <summary>
    /// These three are set in InitializeAsync, which xUnit runs before each test, so the null!
    /// never reaches a test body.
    /// </summary>
    private PortalStandIn _portal = null!;
    private AdnStandIn _adn = null!;
    private ServerApi _api = null!;
    private readonly WindowsCertificateSource _certificates = new();

    /// <summary>
    /// Every request from login, ServerApi and the tests' own GETs goes through _network, so
    /// DropNextStart affects all of them.
    /// </summary>
    public PullJobsTests() => _http = new HttpClient(_network);

    /// <summary>A rede até o portal, que o teste derruba uma vez no aviso de início de uma empresa.</summary>
    private sealed class Network() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// This is a one-shot flag: it is cleared the moment it fires, so only the first matching
        /// request fails and any later one reaches the portal.
        /// </summary>
        public bool DropNextStart;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // The match is on any path ending in /start, and the exception is thrown before
            // base.SendAsync, so the portal never sees the dropped request.
            if (DropNextStart && request.RequestUri!.AbsolutePath.EndsWith("/start", StringComparison.Ordinal))
            {
                DropNextStart = false;
                throw new HttpRequestException("conexão perdida");
            }
            return base.SendAsync(request, cancellation);
        }
    }

    /// <summary>
    /// Both paths sit under the per-instance temp folder, so the archive database and the note
    /// folders vanish with Directory.Delete in DisposeAsync.
    /// </summary>
    private string Archive => Path.Combine(_temp, "dados", "acervo.sqlite");
    private string Output => Path.Combine(_temp, "notas");

    public async Task InitializeAsync()
    {
        _portal = await PortalStandIn.StartAsync(Seed);
        _adn = await AdnStandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "adn"));
        // The variable is process-wide; DisposeAsync sets it back to null so it does not outlive
        // this instance's ADN server.
        Environment.SetEnvironmentVariable("IXRANEX_ADN", _adn.BaseUrl);

        // O login como a MainWindow faz; o "navegador" segue o redirecionamento até o receptor.
        var login = await new LoginClient(_http, _portal.BaseUrl, new DpopSigner(_key),
            async start => (await _http.GetAsync(start)).Dispose()).LoginAsync("PC-TESTE");
        // The token is read through a lambda on each call, so ServerApi always uses the token held
        // by this login result.
        _api = new ServerApi(_http, _portal.BaseUrl, new DpopSigner(_key), () => login.AccessToken);
        // Assert.Single fails the setup unless the seed offers exactly one invite to this account.
        var invite = Assert.Single((await _api.GetAccountStateAsync(None)).Invites);
        await _api.AcceptInviteAsync(invite.Id, None);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("IXRANEX_ADN", null);
        foreach (var installed in _installed) installed.Dispose();
        await _adn.DisposeAsync();
        await _portal.DisposeAsync();
        _http.Dispose();
        _key.Dispose();
        // The folder is deleted last, after the servers and the client are disposed.
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>Instala um e-CNPJ e informa o inventário. Vale um ano a mais que os de outros
    /// testes, para que a escolha do certificado fique com este enquanto eles correm juntos.</summary>
    private async Task InstallAsync(string cnpj, string name)
    {
        // O certificado vive até ser removido: um já descartado não sai do repositório.
        var certificate = TestCertificates.Make(cnpj, name, notAfter: DateTimeOffset.UtcNow.AddYears(2));
        // Install is added before the certificate so that, in DisposeAsync, the store removal runs
        // first.
        _installed.Add(TestCertificates.Install(certificate));
        _installed.Add(certificate);
        // The inventory is built from the Windows store after the install, so the new certificate
        // is part of what the portal learns.
        await _api.PutInventoryAsync(InventoryReporter.Build(_certificates), "teste", None);
    }

    /// <summary>
    /// PauseBetweenBatches is zero, so the pause after each ADN batch is a zero-length call to the
    /// delay hook; the cancel and session tests recognise that pause by wait == TimeSpan.Zero.
    /// </summary>
    private RunCoordinator Coordinator(Func<TimeSpan, CancellationToken, Task>? delay = null) =>
        new(_api, _certificates, new WindowsTransportProvider(false), new DanfseRenderer(), Archive,
            new SyncPolicy(PauseBetweenBatches: TimeSpan.Zero), delay: delay);

    /// <summary>
    /// Reads the "status" string of a result object; GetProperty throws if the property is absent.
    /// </summary>
    private static string Status(JsonElement result) => result.GetProperty("status").GetString()!;

    [Fact]
    public async Task PullLandsTheMonthAndThePeriodOnceThePlanIsPaid()
    {
        var padaria = _portal.State.Companies.Single(c => c.Id == 101);
        await InstallAsync(padaria.Cnpj, padaria.Name);
        var coordinator = Coordinator();

        // With the plan unpaid the portal refuses with code "plano_vencido", and the next
        // assertion shows no run was opened.
        var unpaid = await Assert.ThrowsAsync<ServerException>(() =>
            coordinator.RunPeriodAsync(Output, [101], [(2025, 9)], None));
        Assert.Equal("plano_vencido", unpaid.Code);
        Assert.Empty(_portal.State.Runs);
        _portal.MarkPlanPaid();

        // Um mês: a pasta da competência com os XMLs, os PDFs e os relatórios Excel.
        var month = await coordinator.RunPeriodAsync(Output, [101], [(2025, 9)], None);
        var run = Assert.Single(month.Runs);
        Assert.Equal("completed", run.Status);
        var company = Assert.Single(run.Companies);
        Assert.Equal("completed", company.Status);
        // FolderFor must resolve the same folder the summary reports for company 101 in this run.
        Assert.Equal(company.Folder, coordinator.FolderFor(run.RunId, 101));
        // The month folder is year then "MM - month name", here 2025 and "09 - Setembro".
        Assert.EndsWith(Path.Combine("2025", "09 - Setembro"), company.Folder);
        foreach (var (direction, report) in new[]
            { ("EMITIDAS", "Relatorio_Notas_Emitidas.xlsx"), ("RECEBIDAS", "Relatorio_Notas_Recebidas.xlsx") })
        {
            // For each direction there must be exactly one XML and one PDF, with the same base
            // name, plus that direction's Excel report.
            var xml = Assert.Single(Directory.GetFiles(Path.Combine(company.Folder, direction, "NOTAS_XML"), "*.xml"));
            var pdf = Assert.Single(Directory.GetFiles(Path.Combine(company.Folder, direction, "NOTAS_PDF"), "*.pdf"));
            Assert.Equal(Path.GetFileNameWithoutExtension(xml), Path.GetFileNameWithoutExtension(pdf));
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            Assert.True(File.Exists(Path.Combine(company.Folder, direction, report)));
        }
        // A single month yields no period reports; those appear only when more than one month is
        // pulled.
        Assert.Empty(month.Reports);

        var server = Assert.Single(_portal.State.Runs);
        Assert.Equal("completed", server.Status);
        var monthResult = Assert.Single(server.MonthResults);
        Assert.Equal((101L, 2025, 9, "completed"), (monthResult.CompanyId, monthResult.Year, monthResult.Month, Status(monthResult.Result)));
        // Two documents in September: one issued and one received.
        Assert.Equal(2, monthResult.Result.GetProperty("total_documents").GetInt32());
        var companyResult = server.CompanyResults[101];
        Assert.Equal(("completed", "PADARIA PAO DOURADO LTDA"),
            (Status(companyResult), companyResult.GetProperty("note_name").GetString()));
        // The last NSU read from the ADN for this company is 5.
        Assert.Equal(5, companyResult.GetProperty("last_nsu").GetInt64());

        // Dois meses: cada competência na sua pasta e os relatórios do período em Períodos.
        var period = await coordinator.RunPeriodAsync(Output, [101], [(2025, 9), (2025, 10)], None);
        // This is the second run on the same coordinator and archive, so on the portal it is
        // Runs[1].
        Assert.Equal("completed", period.Runs[0].Status);
        var reports = Assert.Single(period.Reports);
        Assert.Null(reports.Problem);
        Assert.EndsWith(Path.Combine("Períodos", "2025-09 a 2025-10"), reports.Folder);
        // Outubro: a nota cancelada pelo evento sai das emitidas; a recebida da clínica fica.
        Assert.Equal((1, 2), (reports.Issued, reports.Received));
        Assert.True(File.Exists(Path.Combine(reports.Folder, "Relatorio_Notas_Emitidas_2025-09_a_2025-10.xlsx")));
        Assert.True(File.Exists(Path.Combine(reports.Folder, "Relatorio_Notas_Recebidas_2025-09_a_2025-10.xlsx")));
        // October is a sibling of the September folder under the same year folder.
        var october = Path.Combine(Path.GetDirectoryName(company.Folder)!, "10 - Outubro");
        Assert.Single(Directory.GetFiles(Path.Combine(october, "CANCELADAS", "NOTAS_XML"), "*.xml"));
        Assert.Single(Directory.GetFiles(Path.Combine(october, "CANCELADAS", "EVENTOS"), "*_e101101.xml"));
        // Both months of the second run report "completed" on the portal.
        Assert.Equal(2, _portal.State.Runs[1].MonthResults.Count(r => Status(r.Result) == "completed"));
    }

    [Fact]
    public async Task CancelDuringAPullEndsItCancelled()
    {
        var padaria = _portal.State.Companies.Single(c => c.Id == 101);
        await InstallAsync(padaria.Cnpj, padaria.Name);
        _portal.MarkPlanPaid();

        // O cancelamento chega na pausa depois do primeiro lote do ADN, como o clique no meio da execução.
        RunCoordinator coordinator = null!;
        coordinator = Coordinator((wait, token) =>
        {
            // Only the zero-length batch pause triggers Cancel; the hook then awaits Task.Delay
            // with the given token as usual.
            if (wait == TimeSpan.Zero) coordinator.Cancel();
            return Task.Delay(wait, token);
        });
        // The outer token is None, so the cancellation can only come from coordinator.Cancel.
        var summary = await coordinator.RunPeriodAsync(Output, [101], [(2025, 9), (2025, 10)], None);

        var run = Assert.Single(summary.Runs);
        Assert.Equal("cancelled", run.Status);
        Assert.Equal(("cancelled", "cancelado"), (run.Companies[0].Status, run.Companies[0].ErrorCode));
        Assert.Empty(summary.Reports);
        // Busy must be false once RunPeriodAsync returns, even after a cancel.
        Assert.False(coordinator.Busy);
        var server = Assert.Single(_portal.State.Runs);
        Assert.Equal("cancelled", server.Status);
        // No month result reached the portal, and the company result there is "cancelled".
        Assert.Empty(server.MonthResults);
        Assert.Equal("cancelled", Status(server.CompanyResults[101]));
        // Either the output folder was never created or it holds no XML at any depth.
        Assert.False(Directory.Exists(Output) && Directory.EnumerateFiles(Output, "*.xml", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public async Task LostStartAnnouncementNeitherSkipsTheCompanyNorLeavesTheRunOpen()
    {
        var padaria = _portal.State.Companies.Single(c => c.Id == 101);
        await InstallAsync(padaria.Cnpj, padaria.Name);
        _portal.MarkPlanPaid();

        // The first /start request to the portal fails with HttpRequestException.
        _network.DropNextStart = true;
        var summary = await Coordinator().RunPeriodAsync(Output, [101], [(2025, 9)], None);

        Assert.Equal(("completed", "completed"), (summary.Runs[0].Status, summary.Runs[0].Companies[0].Status));
        // The flag was consumed, which proves the dropped request was really attempted.
        Assert.False(_network.DropNextStart);
        // Exactly one run exists on the portal and it is closed as "completed".
        Assert.Equal("completed", Assert.Single(_portal.State.Runs).Status);
    }

    [Fact]
    public async Task SessionEndedUnderTheHeartbeatFailsTheCompanyForThatReason()
    {
        var padaria = _portal.State.Companies.Single(c => c.Id == 101);
        await InstallAsync(padaria.Cnpj, padaria.Name);
        _portal.MarkPlanPaid();

        // A sessão termina na pausa depois do primeiro lote do ADN, e só então o batimento sai.
        var beat = new TaskCompletionSource();
        var coordinator = Coordinator(async (wait, token) =>
        {
            // Heartbeat waits block until beat completes or the token is cancelled.
            if (wait == RunCoordinator.HeartbeatInterval) await beat.Task.WaitAsync(token);
            else if (wait == TimeSpan.Zero && !beat.Task.IsCompleted)
            {
                await _api.LogoutAsync(None);
                beat.SetResult();
                await Task.Delay(Timeout.InfiniteTimeSpan, token);
            }
        });
        var summary = await coordinator.RunPeriodAsync(Output, [101], [(2025, 9)], None);

        // The company fails with "sessao_revogada" and the run is not reported as cancelled.
        Assert.Equal(("failed", "sessao_revogada"), (summary.Runs[0].Companies[0].Status, summary.Runs[0].Companies[0].ErrorCode));
        Assert.NotEqual("cancelled", summary.Runs[0].Status);
    }

    [Fact]
    public async Task ProxyRecheckReportsOkAndNoProxyToThePortal()
    {
        // O certificado do escritório age pela clínica (da semente) e por uma empresa nova, que
        // nenhum outro teste instala; o ADN só tem notas, e procuração, da clínica.
        var office = _portal.State.Companies.Single(c => c.Id == 103).Proxies[0];
        // Company 104 shares the office certificate as proxy but is installed by no other test.
        _portal.State.Companies.Add(new PortalCompany
            { Id = 104, Cnpj = "72915384000183", Name = "LOJA SEM PROCURACAO LTDA", Proxies = [office] });
        await InstallAsync(office, "HORIZONTE CONTABILIDADE LTDA");

        using var transports = new WindowsTransportProvider(true);
        var verifier = new ProxyVerifier(_api, _certificates, transports, Archive,
            TimeSpan.FromMilliseconds(150), null, 100, 4);
        // Both filters are null and the token is None.
        var verification = await verifier.RunAsync(null, null, None);

        Assert.Null(verification.Stopped);
        // Ordered by company id so the comparison does not depend on report order.
        var reported = _portal.State.ProxyCheckResults.OrderBy(r => r.CompanyId)
            .Select(r => (r.CompanyId, r.ProxyCnpj, r.Status, r.NoteName)).ToList();
        Assert.Equal(
            [(103L, office, "ok", "CLINICA SORRISO LTDA"), (104L, office, "sem_procuracao", (string?)null)],
            reported);
        // After the "ok" check, clinic 103 appears among the pullable companies.
        Assert.Contains((await _api.GetPullableAsync(None)).Ready, c => c.CompanyId == 103);
    }
}
