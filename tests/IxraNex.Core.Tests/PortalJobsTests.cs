using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;
using IxraNex.Core.Client;
using IxraNex.Core.Consolidation;
using IxraNex.Core.Login;
using IxraNex.Core.Schedules;
using IxraNex.Stubs;

namespace IxraNex.Core.Tests;

/// <summary>
/// Os trabalhos que falam com o portal, pelo código do aplicativo montado como a MainWindow o
/// monta (DpopSigner, LoginClient, ServerApi), contra o stand-in do portal em 127.0.0.1.
/// </summary>
[Collection(TestCertificates.Store)]
public sealed class PortalJobsTests : IDisposable
{
    /// <summary>
    /// The seed file is read from the test output folder.
    /// </summary>
    private static readonly string Seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
    private readonly HttpClient _http = new();
    /// <summary>
    /// Login and API calls sign with this same key, so the access token is bound to it. A second
    /// key is used later to show the token fails under another key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _temp = Directory.CreateTempSubdirectory("ixranex-portal-").FullName;

    /// <summary>
    /// The key, client and temporary folder belong to this test instance, and xUnit creates a new
    /// instance for each test.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _key.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>
    /// O login como a MainWindow faz; o papel do navegador é do teste: segue o redirecionamento do
    /// portal e entrega o callback ao receptor de loopback — com o código de outra vez, se dado.
    /// </summary>
    private async Task<(LoginResult Login, string Code)> SignInAsync(PortalStandIn portal, string? oldCode = null)
    {
        // Holds the code from the portal's redirect, so the caller can replay it in a second
        // sign-in.
        var code = "";
        var login = new LoginClient(_http, portal.BaseUrl, new DpopSigner(_key), async start =>
        {
            // With redirects off, the portal's consent response stays a redirect whose `Location`
            // is the callback URL.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var consent = await browser.GetAsync(start);
            var callback = consent.Headers.Location!;
            var query = HttpUtility.ParseQueryString(callback.Query);
            code = query["code"]!;
            // For a replay, only the code is swapped for the old one. The path and this attempt's
            // `state` are kept, so any refusal comes from the code alone.
            if (oldCode is not null)
            {
                callback = new Uri(callback.GetLeftPart(UriPartial.Path)
                    + $"?code={oldCode}&state={Uri.EscapeDataString(query["state"]!)}");
            }
            // Calling the callback URL hands the code to the loopback receiver, which completes
            // `LoginAsync`.
            using var _ = await browser.GetAsync(callback);
        });
        // The computer name sent here comes back in the account state. The sign-in is bounded to
        // 20 seconds.
        return (await login.LoginAsync("PC-TESTE", TimeSpan.FromSeconds(20)), code);
    }

    /// <summary>
    /// The token is read through a delegate over `login.AccessToken` on each call.
    /// </summary>
    private ServerApi Api(PortalStandIn portal, LoginResult login) =>
        new(_http, portal.BaseUrl, new DpopSigner(_key), () => login.AccessToken);

    [Fact]
    public async Task SignInThroughTheBrowserGivesATokenBoundToThisKey()
    {
        await using var portal = await PortalStandIn.StartAsync(Seed);
        var (login, code) = await SignInAsync(portal);

        var state = await Api(portal, login).GetAccountStateAsync(CancellationToken.None);
        Assert.Equal(("sem_vinculo", "PC-TESTE"), (state.State, state.ComputerName));

        // O mesmo código outra vez é recusado.
        var replay = await Assert.ThrowsAsync<LoginException>(() => SignInAsync(portal, code));
        // Reusing the code from the first sign-in makes the second login fail with
        // `login_invalido`.
        Assert.Equal("login_invalido", replay.Code);

        // O token com a prova de outra chave não vale.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This is the same token with proofs from another key, which the portal refuses with 401
        // `chave_nao_confere`.
        var stolen = new ServerApi(_http, portal.BaseUrl, new DpopSigner(other), () => login.AccessToken);
        var refused = await Assert.ThrowsAsync<ServerException>(() => stolen.GetAccountStateAsync(CancellationToken.None));
        Assert.Equal((401, "chave_nao_confere"), (refused.Status, refused.Code));
    }

    [Fact]
    public async Task AccountCardFollowsInviteAccessRequestAndSignOut()
    {
        await using var portal = await PortalStandIn.StartAsync(Seed);
        var (login, _) = await SignInAsync(portal);
        var api = Api(portal, login);
        var none = CancellationToken.None;

        var state = await api.GetAccountStateAsync(none);
        var invite = Assert.Single(state.Invites);
        Assert.Equal("sem_vinculo", state.State);

        // Código errado: a recusa do servidor é um aviso do cartão, não perda de acesso.
        var wrong = await Assert.ThrowsAsync<ServerException>(() => api.RequestAccessAsync("AAAAA-BBBBB", none));
        Assert.Equal("codigo_invalido", wrong.Code);
        // A wrong office code is refused without `IsAccessLost`, so the session stays usable.
        Assert.False(wrong.IsAccessLost);

        // Using the seeded office's code leaves the request pending under that office, and
        // cancelling it returns to `sem_vinculo`.
        state = await api.RequestAccessAsync(portal.State.Office.Code, none);
        Assert.Equal(("vinculo_pendente", portal.State.Office.Name), (state.State, state.OfficeName));
        state = await api.CancelAccessRequestAsync(none);
        Assert.Equal("sem_vinculo", state.State);

        state = await api.AcceptInviteAsync(invite.Id, none);
        // Accepting the invite makes the account ready and clears the pending invites.
        Assert.True(state.Ready);
        Assert.Empty(state.Invites);

        await api.LogoutAsync(none);
        var gone = await Assert.ThrowsAsync<ServerException>(() => api.GetAccountStateAsync(none));
        // After logout, the same token counts as lost access.
        Assert.True(gone.IsAccessLost);
    }

    [Fact]
    public async Task InstalledCertificateMakesItsCompanyPullable()
    {
        await using var portal = await PortalStandIn.StartAsync(Seed);
        var (login, _) = await SignInAsync(portal);
        var api = Api(portal, login);
        var none = CancellationToken.None;
        var invite = Assert.Single((await api.GetAccountStateAsync(none)).Invites);
        await api.AcceptInviteAsync(invite.Id, none);
        var company = portal.State.Companies[1];
        // Before any inventory is sent, no company is ready to be pulled.
        Assert.Empty((await api.GetPullableAsync(none)).Ready);

        using var certificate = TestCertificates.Make(company.Cnpj, company.Name);
        using var installed = TestCertificates.Install(certificate);
        // The inventory is built from the store that now holds a certificate for this company's
        // CNPJ.
        await api.PutInventoryAsync(InventoryReporter.Build(new WindowsCertificateSource()), "teste", none);

        Assert.Contains((await api.GetPullableAsync(none)).Ready, c => c.CompanyId == company.Id);
    }

    [Fact]
    public async Task DueScheduleRunsAndItsRefusalReachesThePortal()
    {
        // Um agendamento diário vencido há um minuto, editado ontem.
        var seed = JsonNode.Parse(File.ReadAllText(Seed))!;
        // The first seeded schedule is changed before the portal starts from the modified copy.
        var schedule = seed["schedules"]!["items"]![0]!;
        var now = DateTimeOffset.UtcNow;
        schedule["recurrence"] = "diario";
        // The run time is one minute ago, written as HH:mm at the
        // `ScheduleCalculator.BrasiliaOffset`.
        schedule["run_time"] = now.AddMinutes(-1).ToOffset(ScheduleCalculator.BrasiliaOffset).ToString("HH:mm");
        // The `updated_at` value is set to a day earlier than now.
        schedule["updated_at"] = now.AddDays(-1).ToUnixTimeSeconds();
        var seedPath = Path.Combine(_temp, "seed.json");
        File.WriteAllText(seedPath, seed.ToJsonString());

        await using var portal = await PortalStandIn.StartAsync(seedPath);
        var (login, _) = await SignInAsync(portal);
        var api = Api(portal, login);
        var none = CancellationToken.None;
        var invite = Assert.Single((await api.GetAccountStateAsync(none)).Invites);
        await api.AcceptInviteAsync(invite.Id, none);
        var company = portal.State.Companies[0];
        using var certificate = TestCertificates.Make(company.Cnpj, company.Name);
        using var installed = TestCertificates.Install(certificate);
        var certificates = new WindowsCertificateSource();
        await api.PutInventoryAsync(InventoryReporter.Build(certificates), "teste", none);

        // Como ScheduleHost e MainWindow os juntam; o plano do escritório segue sem pagamento.
        var data = Path.Combine(_temp, "dados");
        // The archive path sits under the data folder, the same folder FileScheduleStore uses.
        var coordinator = new RunCoordinator(api, certificates, new WindowsTransportProvider(false),
            new DanfseRenderer(), Path.Combine(data, "acervo.sqlite"));
        var service = new ScheduleService(api,
            new ScheduleRunner(api, coordinator, () => Path.Combine(_temp, "notas")),
            new FileScheduleStore(data), () => true);
        // `SyncAsync` is awaited before `TickAsync`, so the tick works on the schedules just
        // synced from the portal.
        await service.SyncAsync(none);
        await service.TickAsync(none);

        var report = Assert.Single(portal.State.ScheduleReports);
        // The due schedule was attempted and reported as failed with `plano_vencido`.
        Assert.Equal(((string)schedule["id"]!, "falhou", "plano_vencido"), (report.ScheduleId, report.Status, report.Code));
        // The refusal created no run on the portal.
        Assert.Empty(portal.State.Runs);
    }
}
