using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using IxraNex.Core.Bridge;

namespace IxraNex.App;

/// <summary>Abre uma página que vem com o aplicativo (pasta Pages) atrás da mesma ponte da janela
/// principal. `hostile.html` (--autoteste) manda o que uma página hostil ou quebrada mandaria e
/// confere o código de cada resposta; `portal-demo.html` (--demo) é um painel offline com a ponte
/// em modo de demonstração. O aplicativo por trás da ponte é esta janela: ela só anota o que chegou
/// até ela e não começa nada de verdade.</summary>
internal sealed class BridgeSelfTestWindow : Form, IBridgeHost
{
    // Nome reservado (RFC 6761) que nunca existe na rede: o WebView2 serve a pasta Pages por ele.
    private const string PageHost = "paginas.puxanf.example";
    private const string Origin = "https://" + PageHost;

    /// <summary>Título que hostile.html põe ao terminar todos os casos.</summary>
    private const string Finished = "PuxaNF — autoteste concluído";

    private readonly string _page;
    private readonly string? _resultPath;
    private readonly bool _demo;
    private readonly WebView2 _web;
    private readonly Label _status;
    private readonly BridgeGuard _guard;
    private readonly System.Windows.Forms.Timer _timeout = new() { Interval = 240000 };

    // Cada mensagem recebida: o que a página mandou, o código devolvido e o que chegou a esta janela.
    private readonly List<(string Sent, string Got, string Reached)> _log = new();
    private readonly List<string> _reached = new();
    private bool _done;

    public BridgeSelfTestWindow(string page, string? resultPath)
    {
        _page = page;
        _resultPath = resultPath;
        _demo = page == "portal-demo.html";
        _guard = new BridgeGuard([Origin], this) { DemoMode = _demo };

        _web = new WebView2 { Dock = DockStyle.Fill };
        _status = new Label
        {
            Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(10, 0, 10, 0), Tag = "muted",
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9.5f),
            Text = "Nada chegou ao aplicativo ainda.",
        };
        Controls.Add(_web);
        Controls.Add(_status);

        Text = _demo ? "PuxaNF — demonstração" : "PuxaNF — autoteste da ponte";
        Width = 1100;
        Height = 760;
        MinimumSize = new Size(800, 560);
        Icon = BrandMark.CreateIcon(32);
        Load += async (_, _) => await StartAsync();

        // Com arquivo de resultado, a execução nunca fica presa: sem fim da página, grava o que houve.
        if (_resultPath is not null)
        {
            _timeout.Tick += (_, _) => Finish(null, "tempo esgotado: a página não terminou os casos");
            _timeout.Start();
        }
    }

    private async Task StartAsync()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(AppConfig.DataFolder(), "WebView2-autoteste"));
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException)
        {
            Finish(null, "WebView2 indisponível neste computador: " + ex.Message);
            return;
        }
        var core = _web.CoreWebView2;
        var settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        core.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "Pages"),
            CoreWebView2HostResourceAccessKind.Deny);
        core.NavigationStarting += (_, e) =>
        {
            if (!IsOurs(e.Uri)) { e.Cancel = true; return; }
            // A janela decide o modo ao navegar, como a principal faz com /app/demo: o painel de
            // demonstração e a segunda fase do autoteste (hostile.html?demonstracao).
            _guard.DemoMode = _demo || new Uri(e.Uri).Query == "?demonstracao";
        };
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.WebMessageReceived += OnMessage;
        core.DocumentTitleChanged += async (_, _) =>
        {
            if (core.DocumentTitle == Finished) { await CollectAsync(); }
        };
        core.Navigate(Origin + "/" + _page);
    }

    private static bool IsOurs(string? uri) => OriginOf(uri).Equals(Origin, StringComparison.OrdinalIgnoreCase);

    private static string OriginOf(string? source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var parsed) ? parsed.GetLeftPart(UriPartial.Authority) : "";

    /// <summary>Como na janela principal: a origem de quem mandou e o texto passam pela ponte e a
    /// resposta volta como JSON. Mensagem que não é texto (o WebView2 lança ArgumentException)
    /// fica sem resposta.</summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string payload;
        try { payload = e.TryGetWebMessageAsString(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            _log.Add(("(mensagem que não é texto)", "sem_resposta", ""));
            return;
        }
        _reached.Clear();
        var result = _guard.Handle(OriginOf(e.Source), payload);
        _log.Add((payload, result.Code, string.Join("; ", _reached)));
        _web.CoreWebView2.PostWebMessageAsString(JsonSerializer.Serialize(result));
    }

    /// <summary>Fim dos casos: lê da página o código que cada mensagem devia receber e compara com
    /// o que a ponte respondeu de fato.</summary>
    private async Task CollectAsync()
    {
        if (_done) { return; }
        string json;
        try { json = await _web.CoreWebView2.ExecuteScriptAsync("window.esperados"); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            Finish(null, "não foi possível ler os casos da página: " + ex.Message);
            return;
        }
        var expected = new List<(string Name, string Code)>();
        using (var document = JsonDocument.Parse(json))
        {
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in document.RootElement.EnumerateArray())
                {
                    expected.Add((item.GetProperty("caso").GetString() ?? "", item.GetProperty("esperado").GetString() ?? ""));
                }
            }
        }
        Finish(expected, expected.Count == _log.Count ? null
            : $"a página conta {expected.Count} casos e a ponte recebeu {_log.Count} mensagens");
    }

    /// <summary>Grava uma linha por caso (caso, enviado, esperado, recebido, o que chegou ao
    /// aplicativo, passou ou falhou) e fecha. Sem arquivo (demonstração), só avisa o problema.</summary>
    private void Finish(List<(string Name, string Code)>? expected, string? problem)
    {
        if (_done) { return; }
        _done = true;
        _timeout.Stop();
        if (_resultPath is null)
        {
            if (problem is not null)
            {
                MessageBox.Show(this, problem, "PuxaNF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                BeginInvoke(Close);
            }
            return;
        }
        var lines = new List<string> { "caso\tenviado\tesperado\trecebido\tchegou ao aplicativo\tresultado" };
        var passed = 0;
        for (var i = 0; i < _log.Count; i++)
        {
            var (sent, got, reached) = _log[i];
            var (name, code) = expected is not null && i < expected.Count ? expected[i] : ("?", "?");
            var pass = code == got;
            if (pass) { passed++; }
            lines.Add(string.Join("\t", OneLine(name), Short(sent), code, got, reached, pass ? "passou" : "falhou"));
        }
        if (problem is not null) { lines.Add("falhou: " + problem); }
        var total = expected?.Count ?? _log.Count;
        lines.Add($"{(problem is null && passed == total ? "passou" : "falhou")}: {passed} de {total} casos passaram");
        var folder = Path.GetDirectoryName(_resultPath);
        if (!string.IsNullOrEmpty(folder)) { Directory.CreateDirectory(folder); }
        File.WriteAllLines(_resultPath, lines, new UTF8Encoding(false));
        BeginInvoke(Close);
    }

    private static string OneLine(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static string Short(string sent) => sent.Length <= 160
        ? OneLine(sent)
        : OneLine(sent[..100]) + $"… ({Encoding.UTF8.GetByteCount(sent)} bytes)";

    private void Reached(string what)
    {
        _reached.Add(what);
        _status.Text = "Chegou ao aplicativo: " + what;
    }

    private static string Period(IReadOnlyList<(int year, int month)> months) => months.Count == 1
        ? $"{months[0].year}-{months[0].month:00}"
        : $"{months[0].year}-{months[0].month:00} a {months[^1].year}-{months[^1].month:00} ({months.Count} meses)";

    // IBridgeHost: as empresas 101 e 102 podem ser puxadas; a execução 7 tem pasta para a 101.
    public IReadOnlySet<string> PullableCompanyIds { get; } = new HashSet<string>(StringComparer.Ordinal) { "101", "102" };

    public bool Busy => false;

    public bool ConfirmPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months)
    {
        Reached($"confirmar {string.Join(",", companyIds)} {Period(months)}");
        return true;
    }

    public void StartPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months) =>
        Reached($"baixar {string.Join(",", companyIds)} {Period(months)}");

    public void Cancel() => Reached("cancelar");

    public void RefreshCertificates() => Reached("atualizarCertificados");

    public bool OpenFolder(string executionId, string companyId)
    {
        Reached($"abrirPasta {executionId}/{companyId}");
        return executionId == "7" && companyId == "101";
    }

    public void OpenComputerScreen() => Reached("abrirTelaDoComputador");

    public void ImportXml() => Reached("importarXml");

    public void RenewAccess() => Reached("renovarAcesso");

    public void SetTheme(string theme) => Reached("definirTema " + theme);

    public void SignOut() => Reached("sair");

    public void SchedulesChanged() => Reached("agendamentosAlterados");

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _timeout.Dispose(); }
        base.Dispose(disposing);
    }
}
