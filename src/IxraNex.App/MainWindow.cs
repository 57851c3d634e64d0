/*
 * Runs the desktop main window, which hosts a web app from the configured server in a WebView2
 * control and handles the local side of it. At startup it restores a saved session or shows a
 * visitor panel with a browser-based login. While the account is not ready, it shows a card and
 * polls the server's account state. Once ready, it uploads the certificate inventory, loads the
 * companies that can be pulled and opens the page with a one-time ticket. The page's web messages
 * go through BridgeGuard, which calls back into this class as IBridgeHost. Flags such as _ready,
 * _webReady, _runPhase and _loginCts decide which timer work, page request or run may proceed.
 */
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using IxraNex.Core;
using IxraNex.Core.Bridge;
using IxraNex.Core.Client;
using IxraNex.Core.Consolidation;
using IxraNex.Core.Login;

namespace IxraNex.App;

/// <summary>
/// Implements IBridgeHost so that BridgeGuard can call StartPull, ConfirmPull, SignOut and the
/// other public members when the page sends a bridge message.
/// </summary>
internal sealed class MainWindow : Form, IBridgeHost
{
    /// <summary>
    /// Base server URL from AppConfig. It is the target of the reachability probe, the login client
    /// and ServerApi, and it is shown at the bottom of the sign-in panel.
    /// </summary>
    private readonly string _server;
    /// <summary>
    /// Scheme, host and port of _server only. Every navigation URL is built on it, and IsOurs
    /// compares it without regard to case to decide which navigations and downloads are allowed.
    /// </summary>
    private readonly string _origin;
    /// <summary>
    /// Local data folder. It holds the session vault, local settings, the WebView2 profile and the
    /// shared acervo.sqlite used by both the run coordinator and the proxy verifier.
    /// </summary>
    private readonly string _data;
    private readonly SessionVault _vault;
    private readonly LocalSettings _settings;
    private readonly ICertificateSource _certificates;
    private readonly WebView2 _web;

    // Painel de quem ainda não entrou: status, botão Entrar e os certificados deste computador.
    private readonly VisitorPanel _visitor;

    /// <summary>
    /// True while /app/demo is loaded behind the visitor panel. ShowSignIn uses it to keep the web
    /// view visible and to keep BridgeGuard in demo mode.
    /// </summary>
    private bool _demoShown;

    /// <summary>Já pedimos a demonstração interativa? Se falhou, não tenta de novo a cada
    /// volta à tela de entrada.</summary>
    private bool _demoTried;

    // Estados da conta: sem conta ou aguardando vínculo, o PRÓPRIO aplicativo mostra um
    // cartão com o motivo e continua verificando sozinho o estado recalculado do servidor.
    private readonly Panel _signIn;
    private readonly Label _cardStatus;
    /// <summary>
    /// Holds a value only while SignInAsync waits for the browser login. RequireLoginAsync and the
    /// sign-up handler use it to tell that a login is already pending.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    /// <summary>
    /// Set just before the pending login is cancelled. The OperationCanceledException branch of
    /// SignInAsync then starts a new attempt instead of reporting a cancelled login.
    /// </summary>
    private bool _restartLogin;

    /// <summary>Para onde levar ao entrar quando o login foi pedido por uma tela do
    /// aplicativo; sem ele, a entrada leva a /app/.</summary>
    private string? _nextPath;
    private readonly AccountCard _card;

    /// <summary>
    /// Fires every 15 seconds, but ShowAccountCard starts it only for states the server may still
    /// change. ShowSignIn and EnterFullAsync stop it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _stateTimer;

    private readonly Panel _runBar;
    private readonly Label _runText;
    private readonly LinkLabel _runLink;
    /// <summary>
    /// Ticks every 3 seconds, but VerifyProxiesAsync applies its own 2-second throttle and skips
    /// while a run or another check is active.
    /// </summary>
    private readonly System.Windows.Forms.Timer _proxyWatch;
    private bool _proxyBusy;

    /// <summary>
    /// Ticks every 20 seconds. WatchCertificatesAsync is also called when the window is activated,
    /// and _certChecking keeps the two callers from overlapping.
    /// </summary>
    private readonly System.Windows.Forms.Timer _certWatch;
    /// <summary>
    /// Signature of the e-CNPJ certificates last reported to the server. While it is null, the next
    /// watch only records a baseline and does not count that as a change.
    /// </summary>
    private string? _certSignature;
    private bool _certChecking;
    /// <summary>
    /// Created in BuildServices. While it is null, VerifyProxiesAsync returns at once.
    /// </summary>
    private ProxyVerifier? _proxyVerifier;
    /// <summary>
    /// Starts at MinValue so that the very first VerifyProxiesAsync call passes the 2-second
    /// throttle.
    /// </summary>
    private DateTimeOffset _lastProxyCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Marks that the run bar currently shows proxy-check progress, so that the verifier's finally
    /// block hides only a bar it took over.
    /// </summary>
    private bool _proxyBarShown;
    /// <summary>Etapa da execução deste PC ("preparing" ou "running"); vazio fora de uma
    /// execução. Enviada à página para ela reatar o andamento.</summary>
    private string _runPhase = "";
    /// <summary>
    /// One text box that is reused across card rebuilds. ShowAccountCard clears it each time it
    /// draws the no-link card.
    /// </summary>
    private readonly TextBox _codeBox = new() { Width = 250, PlaceholderText = "Código do escritório (ex.: ABCDE-FGHJK)", MaxLength = 20 };
    private readonly HttpClient _http = new();
    /// <summary>
    /// Accepts bridge messages only from _origin and calls back into this window.
    /// </summary>
    private readonly BridgeGuard _guard;
    /// <summary>
    /// Cancelled in OnFormClosing and Dispose. Its token is passed to or linked into API calls, the
    /// login attempt and the server probe, so closing the window stops pending network work.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// _key and _signer are created once in StartAsync. _api, _coordinator and _proxyVerifier are
    /// rebuilt by BuildServices on every EnterAsync.
    /// </summary>
    private ECDsaCng? _key;
    private DpopSigner? _signer;
    private ServerApi? _api;
    private RunCoordinator? _coordinator;

    /// <summary>
    /// An empty string means no session. ServerApi reads it through a lambda on each request, so a
    /// new token works without rebuilding the services.
    /// </summary>
    private string _token = "";
    private bool _webReady;
    /// <summary>
    /// When this is null, SessionUsable treats the session as not expired.
    /// </summary>
    private DateTimeOffset? _sessionExpires;

    /// <summary>Tema publicado no WebView2 via AddScriptToExecuteOnDocumentCreated, antes
    /// de a página montar, sem cintilação.</summary>
    private string? _themeScriptId;

    /// <summary>
    /// Becomes true only at the end of EnterFullAsync. It blocks account polling and gates the
    /// certificate watch, the run-progress view and SessionUsable.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Prevents overlapping account-state checks from the timer and the "check again" button.
    /// </summary>
    private bool _checkingState;
    /// <summary>
    /// Makes the folder-reorganization offer appear at most once while the application runs.
    /// </summary>
    private bool _offeredReorganize;
    /// <summary>
    /// Companies the server says can be pulled. It starts empty and is replaced as a whole by each
    /// GetPullableAsync call.
    /// </summary>
    private Pullable _pullable = new(Array.Empty<PullableCompany>(), Array.Empty<PullableCompany>(), 0);

    // Atualização e agendamentos: a instalação é adiada enquanto houver execução em andamento.
    private readonly AppUpdater _updater;
    private readonly ScheduleHost _schedules;
    /// <summary>
    /// Lets OnFormClosing tell a tray exit from the window's X button.
    /// </summary>
    private bool _exiting;
    private bool _startHidden;

    // Pisca a janela na barra de tarefas ao fim de uma execução.
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    /// <summary>
    /// Managed copy of the Win32 FLASHWINFO structure. Sequential layout and this field order are
    /// what FlashWindowEx expects, and Size must hold the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    /// <summary>
    /// Key of the card drawn last. Resetting it to empty forces the next non-ready state to redraw
    /// the card.
    /// </summary>
    private string _lastCardKey = "";

    // Cadastro pedido pelo botão do visitante: vale só para a próxima tentativa de login.
    private bool _signUpNext;

    /// <summary>Download em andamento: a navegação cancelada que o acompanha não é falta
    /// de conexão.</summary>
    private bool _downloadStarted;
    /// <summary>
    /// Stops a second import from starting while one is running.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// _status and _signInButton are shortcuts to the visitor panel's controls, so status text
    /// written before sign-in lands on that panel.
    /// </summary>
    private Label _status => _visitor.Status;
    private Button _signInButton => _visitor.SignInButton;

    /// <summary>
    /// Builds every control and service, wires the timers and events, and restores the saved size.
    /// Network work starts only later, in StartOnce.
    /// </summary>
    public MainWindow(bool startHidden = false)
    {
        _server = AppConfig.Server();
        _data = AppConfig.DataFolder();
        _certificates = new WindowsCertificateSource();

        _web = new WebView2 { Dock = DockStyle.Fill, Visible = false };

        // Estado de entrada: logo e nome do produto; o fluxo real de login abre no navegador.
        _signIn = new Panel { Dock = DockStyle.Fill };

        // Cartão da conta (sem conta, ou aguardando vínculo): mostra o motivo em
        // linguagem humana e os caminhos possíveis — aceitar/recusar convite, pedir
        // acesso pelo código, cancelar um pedido pendente.
        _card = new AccountCard { Visible = false, Anchor = AnchorStyles.None, Margin = new Padding(0, 22, 0, 0) };
        _cardStatus = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Width = 420, Height = 44,
            Font = new Font("Segoe UI", 10), Margin = new Padding(0, 10, 0, 0), Anchor = AnchorStyles.None,
        };
        _stateTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        _startHidden = startHidden;
        _origin = new Uri(_server).GetLeftPart(UriPartial.Authority);
        _vault = new SessionVault(_data);
        _settings = new LocalSettings(_data);
        _visitor = new VisitorPanel(_certificates);
        _guard = new BridgeGuard([_origin], this);
        // The updater receives a busy check instead of the coordinator, because the coordinator
        // does not exist yet and is replaced on every sign-in.
        _updater = new AppUpdater(this, () => _coordinator?.Busy ?? false, _data);
        // The API, coordinator and output folder are passed as lambdas, so the schedule host
        // always sees the current instances, which are created or rebuilt only after sign-in.
        _schedules = new ScheduleHost(this, _data, () => _api, () => _coordinator,
            () => _settings.Load().OutputFolder, SessionUsable, ShowWindow, ShowSchedulesScreen, ExitFromTray,
            OnRunProgress, ScheduledRunStarted, ScheduledRunEnded, _closing.Token)
        { Hidden = startHidden };

        _runBar = new Panel
        {
            Dock = DockStyle.Bottom, Height = 32, Visible = false,
            Padding = new Padding(10, 0, 10, 0),
        };
        _runText = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9.5f) };
        _runLink = new LinkLabel
        {
            Text = "Ver andamento", Dock = DockStyle.Right, Width = 125, TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Underline), LinkBehavior = LinkBehavior.AlwaysUnderline,
        };
        _runLink.LinkClicked += (_, _) => ShowRunProgress();
        _runBar.Controls.AddRange(new Control[] { _runText, _runLink });
        // WinForms docks the control at child index 0 last, so the Fill label takes the space left
        // after the right-docked link.
        _runBar.Controls.SetChildIndex(_runText, 0);
        _stateTimer.Tick += async (_, _) => await RefreshAccountAsync(quiet: true);
        _proxyWatch = new System.Windows.Forms.Timer { Interval = 3000 };
        _certWatch = new System.Windows.Forms.Timer { Interval = 20000 };
        _certWatch.Tick += async (_, _) => await WatchCertificatesAsync();
        // Revalida certificados/procurações também ao voltar à janela, sem depender só do timer.
        Activated += async (_, _) => await WatchCertificatesAsync();
        _certWatch.Start();
        _proxyWatch.Tick += async (_, _) => await VerifyProxiesAsync();
        _proxyWatch.Start();
        // Login requested by a page action carries the destination path to open after sign-in.
        _visitor.LoginRequested += async path => await RequireLoginAsync(path);
        _visitor.SignUpRequested += async () =>
        {
            // Ignored while the sign-in button is disabled or a browser login is already pending.
            // The flag is consumed only by the next SignInAsync.
            if (!_signInButton.Enabled || _loginCts is not null) { return; }
            _signUpNext = true;
            await RequireLoginAsync(path: null);
        };
        _visitor.ThisComputerRequested += ShowThisComputer;
        _visitor.ImportXmlRequested += () => _ = ImportXmlAsync();
        // Cancelling the pending attempt with the flag set makes SignInAsync start over and open
        // the browser again.
        _visitor.RestartLoginRequested += () =>
        {
            _restartLogin = true;
            _loginCts?.Cancel();
        };

        // The run bar is added last, so it is docked first along the bottom and the fill controls
        // share the space above it.
        Controls.Add(_web);
        Controls.Add(_signIn);
        Controls.Add(_visitor.Certificates);
        Controls.Add(_visitor);
        Controls.Add(_runBar);

        // Tamanho inicial útil para trabalhar, mas ainda seguro em notebooks pequenos.
        Text = "PuxaNF";
        Width = 1180;
        Height = 780;
        MinimumSize = new Size(900, 600);
        // Runs after MinimumSize is set, because the saved size is clamped against it.
        RestoreWindowState();
        Icon = BrandMark.CreateIcon(32);

        var brand = new BrandMark { Anchor = AnchorStyles.None };
        var title = new Label
        {
            Text = "NFS-e de todas as empresas do escritório, de uma vez",
            AutoSize = false, Width = 420, Height = 30, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11), Anchor = AnchorStyles.None,
        };
        var note = new Label
        {
            Text = "Seus certificados e as notas ficam só neste computador.", Tag = "muted",
            AutoSize = false, Width = 420, Height = 26, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 9.5f), Anchor = AnchorStyles.None, Margin = new Padding(0, 6, 0, 0),
        };
        var column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Width = 420,
        };
        column.Controls.AddRange(new Control[] { brand, title, _card, _cardStatus, note });
        _signIn.Controls.Add(column);
        _signIn.Controls.Add(new Label
        {
            Text = $"Servidor: {_server}", Tag = "muted", Dock = DockStyle.Bottom, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9),
        });
        // Centres the column horizontally and puts it at a quarter of the spare height. Example: a
        // 1180×700 panel with a 420×300 column gives x = 380 and y = 100. Max keeps the column on
        // screen when the panel is smaller than it.
        void CenterColumn() => column.Location = new Point(
            Math.Max(0, (_signIn.Width - column.Width) / 2),
            Math.Max(0, (_signIn.Height - column.Height) / 4));
        _signIn.Resize += (_, _) => CenterColumn();
        _card.SizeChanged += (_, _) => CenterColumn();
        Load += (_, _) => StartOnce();

        // A hidden start never shows the form, so Load may not fire. HandleCreated starts the work
        // instead, and StartOnce ignores the second call.
        HandleCreated += (_, _) => { if (_startHidden) { StartOnce(); } };
        FormClosing += OnFormClosing;

        // O tema segue as preferências do Windows até o usuário escolher outro;
        // o WebView2 ganha o mesmo esquema.
        HandleCreated += (_, _) => ApplyTheme();
        // Unsubscribed in Dispose. SystemEvents holds a static reference to this handler.
        SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
        ApplyTheme();
    }

    private void StartOnce()
    {
        // Guards against being started by both Load and HandleCreated. It kicks off the updater
        // and the session restore exactly once.
        if (_started) { return; }
        _started = true;
        _updater.Start();
        _ = StartAsync();
    }
    private bool _started;

    /// <summary>Aberta escondida (agendamento): a janela não aparece, mas o handle é criado
    /// para o resto do aplicativo funcionar.</summary>
    protected override void SetVisibleCore(bool value)
    {
        // While the window starts hidden, every request to show it is turned into hiding. The
        // handle is still created, so BeginInvoke and the tray keep working.
        if (_startHidden)
        {
            value = false;
            if (!IsHandleCreated) { CreateHandle(); }
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// A session is usable only when the account is fully entered, the API exists, a token is
    /// present, and its expiry is unknown or still ahead.
    /// </summary>
    private bool SessionUsable() => _ready && _api is not null && _token.Length > 0 &&
        (_sessionExpires is not { } expires || expires > DateTimeOffset.UtcNow);
    private void ShowWindow()
    {
        // Clears the hidden-start flag first, because otherwise SetVisibleCore would turn Show
        // back into hiding.
        _startHidden = false;
        _schedules.Hidden = false;
        if (!Visible) { Show(); }
        if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
        Activate();
        _schedules.UpdateTray();
    }

    /// <summary>Mostra a janela e, com sessão, a tela de agendamentos.</summary>
    private void ShowSchedulesScreen()
    {
        ShowWindow();
        // Opens the schedules page only when signed in and the web view is ready. Otherwise it
        // just shows the window.
        if (_ready && _webReady) { _web.CoreWebView2.Navigate(_origin + "/app/agendamentos"); }
    }

    private void ExitFromTray()
    {
        // The flag makes OnFormClosing close for real instead of hiding to the tray.
        _exiting = true;
        _startHidden = false;
        Close();
        // If the close was cancelled (the user declined to stop a running pull), the form
        // survives, so the flag is reset and a later X hides to the tray again.
        if (!IsDisposed) { _exiting = false; }
    }

    /// <summary>
    /// Called by ScheduleHost. It moves into the same preparing phase that StartPull uses, so the
    /// page and the run bar show the scheduled run.
    /// </summary>
    private void ScheduledRunStarted()
    {
        Text = "PuxaNF — puxando notas (agendamento)…";
        _runPhase = "preparing";
        SetRunBar("Preparando a execução agendada…");
        PostRunEvent();
    }

    private void ScheduledRunEnded()
    {
        Text = "PuxaNF";
        _runPhase = "";
        _runBar.Visible = false;
        // Queues the refresh on the UI thread after the run so the pullable list reflects the
        // results.
        BeginInvoke(async () => await RefreshPullableAsync());
    }

    /// <summary>Tema atual das configurações locais.</summary>
    private ThemeChoice ThemeNow => AppTheme.Parse(_settings.Load().Theme);

    /// <summary>Aplica o tema aos controles da janela e, quando o WebView2
    /// já existe, o esquema de cor às páginas.</summary>
    private void ApplyTheme()
    {
        // Reads the saved choice each time. In system mode, AppTheme.IsDark decides between light
        // and dark.
        var choice = ThemeNow;
        var dark = AppTheme.IsDark(choice);
        AppTheme.Apply(this, dark);
        if (_webReady)
        {
            _web.CoreWebView2.Profile.PreferredColorScheme = ColorSchemeFor(choice);
            PublishThemeToPages();
        }
    }

    /// <summary>Informa as páginas sobre o tema antes do documento: o WebView2 injeta
    /// o estado em todo documento carregado.</summary>
    private async void PublishThemeToPages()
    {
        try
        {
            var core = _web.CoreWebView2;
            // Removes the previous injection so that only one theme script stays registered.
            if (_themeScriptId is not null) { core.RemoveScriptToExecuteOnDocumentCreated(_themeScriptId); }
            var name = ThemeNow switch { ThemeChoice.Light => "claro", ThemeChoice.Dark => "escuro", _ => "sistema" };
            // The script runs in documents created after registration, so the current page sees
            // the change only after its next load.
            _themeScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                $"window.__ixranexTheme='{name}';");
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// System mode maps to Auto, so the page follows the operating system's colour scheme.
    /// </summary>
    private static CoreWebView2PreferredColorScheme ColorSchemeFor(ThemeChoice choice) => choice switch
    {
        ThemeChoice.Light => CoreWebView2PreferredColorScheme.Light,
        ThemeChoice.Dark => CoreWebView2PreferredColorScheme.Dark,
        _ => CoreWebView2PreferredColorScheme.Auto,
    };

    /// <summary>Tema no modo seguir-o-sistema reage ao Windows na hora, sem reiniciar.</summary>
    private void OnSystemPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // UserPreferenceChanged can be raised off the UI thread, so the handler only queues work.
        // It does so only when a handle exists to queue on.
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color
            && IsHandleCreated && !IsDisposed)
        {
            // Checks the theme again at run time, because the user may have picked a fixed theme
            // since the event was queued.
            BeginInvoke(() => { if (ThemeNow == ThemeChoice.System) { ApplyTheme(); } });
        }
    }

    /// <summary>
    /// Returns to the visitor state. It stops account polling, clears _ready and the card key,
    /// shows the visitor panel with the optional message, and, if asked, relabels the button to
    /// "try again".
    /// </summary>
    private void ShowSignIn(string? message = null, bool retry = false)
    {
        _stateTimer.Stop();
        _ready = false;
        _lastCardKey = "";
        _card.Visible = false;
        _visitor.SetWaiting(false);
        if (retry) { _signInButton.Text = "Tentar de novo"; }
        _signIn.Visible = false;
        // With a demo loaded, the web view stays visible behind the visitor panel, and the bridge
        // stays in demo mode.
        _web.Visible = _demoShown;
        _guard.DemoMode = _demoShown;
        // Sem demonstração no ar, o painel de certificados ocupa a janela.
        _visitor.Certificates.SetFillsWindow(!_demoShown);
        _visitor.Visible = true;
        _signInButton.Enabled = true;
        _visitor.ShowFailure(message);
        // A demonstração é tentada uma vez, atrás do painel de entrada.
        if (!_demoShown && !_demoTried) { _ = OpenDemoAsync(); }
    }

    /// <summary>Abre `/app/demo` atrás do painel de entrada. Se a conta já entrou ou o
    /// painel não está mais visível, desiste e deixa para a próxima vez.</summary>
    private async Task OpenDemoAsync()
    {
        // Set before the first await so that repeated ShowSignIn calls during WebView2 start-up do
        // not launch a second demo.
        _demoTried = true;
        try
        {
            await EnsureWebAsync();
            // If the account entered or the panel was hidden while WebView2 started, the attempt
            // is abandoned and may be retried later.
            if (_ready || !_visitor.Visible) { _demoTried = false; return; }
            _demoShown = true;
            _guard.DemoMode = true;
            _visitor.Certificates.SetFillsWindow(false);
            _web.Visible = true;
            _web.CoreWebView2.Navigate(_origin + "/app/demo");
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or WebView2RuntimeNotFoundException)
        {
            // _demoTried stays true, so a WebView2 failure is not retried on every return to the
            // sign-in screen.
            _demoShown = false;
        }
    }

    /// <summary>Ponto único de "entrar" a partir de uma tela do aplicativo: guarda `path`
    /// para seguir para ele depois do login e diz que ação pediu a entrada. Se já houver
    /// um login em andamento, sem `path` ele é cancelado; com `path`, só troca o destino.</summary>
    private async Task RequireLoginAsync(string? path)
    {
        // Example: a pending login with path "/app/historico" only changes the destination, while
        // the same call with null cancels the pending login.
        if (_loginCts is not null)
        {
            if (path is null) { _loginCts.Cancel(); }
            else { _nextPath = path; }
            return;
        }
        // Keeps the path-less case from starting a second attempt while SignInAsync is still
        // restoring a session or probing the server.
        if (!_signInButton.Enabled) { return; }   // já há uma tentativa em andamento na tela de entrada
        if (path is not null) { _nextPath = path; }

        // Only these four paths get a specific prompt. Any other path still becomes the
        // destination, but the status line is cleared.
        var actionLabel = path switch
        {
            "/app/" => "puxar notas",
            "/app/historico" => "ver o histórico",
            "/app/empresas" => "ver as empresas",
            "/app/configuracoes" => "abrir as configurações",
            _ => null,
        };
        _status.Text = actionLabel is null ? "" : $"Para {actionLabel}, entre na sua conta.";
        await SignInAsync();
    }

    /// <summary>
    /// Writes to the card's status label when the card screen is showing, and otherwise to the
    /// visitor panel's status.
    /// </summary>
    private void SetStatus(string text)
    {
        if (_signIn.Visible) { _cardStatus.Text = text; }
        else { _status.Text = text; }
    }

    /// <summary>
    /// Makes a card button that disables itself while its async work runs, so double clicks cannot
    /// repeat a server call. It is re-enabled afterwards unless it was disposed meanwhile.
    /// </summary>
    private Button Action(string text, Func<Task> click, bool primary = false, int width = 380)
    {
        var button = new Button
        {
            Text = text, Width = width, Height = 36, Tag = primary ? "primary" : null,
            Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 8),
        };
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            try { await click(); } finally { if (!button.IsDisposed) { button.Enabled = true; } }
        };
        return button;
    }

    /// <summary>
    /// Runs a card action or poll and turns server and network errors into screen state. Lost
    /// access clears the vault and returns to sign-in, a proof-timing error asks to fix the clock,
    /// other server errors show a dialog or (when quiet) a status line, and network failures show a
    /// retry status. Any other exception propagates.
    /// </summary>
    private async Task WithNetworkGuard(Func<Task> work, bool quiet = false)
    {
        try { await work(); }
        catch (ServerException ex) when (ex.IsAccessLost)
        {
            _vault.Clear();
            ShowSignIn(UserMessages.ForAccessLost(ex.Code));
        }
        catch (ServerException ex) when (ex.IsProofTimingProblem)
        {
            SetStatus("O relógio deste computador está com data ou hora errada. Acerte-o nas configurações do Windows e tente de novo.");
        }
        catch (ServerException ex)
        {
            if (quiet) { SetStatus("Não foi possível conferir agora. Tentando de novo em instantes."); return; }
            MessageBox.Show(this, UserMessages.ForInvite(ex.Code), "PuxaNF",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            SetStatus("Sem conexão com o servidor. Tentando de novo em instantes.");
        }
    }

    /// <summary>
    /// Rebuilds the card for a non-ready state. sem_vinculo offers invites, an access request by
    /// office code, the certificate screen and the owner sign-up site. vinculo_pendente offers
    /// cancelling the request. Every state ends with "Sair da conta".
    /// </summary>
    private void ShowAccountCard(AccountState state)
    {
        var body = new List<Control>();
        // The two waiting states and sem_vinculo are the ones the server can resolve by itself, so
        // only they get "check again" and the 15-second poll.
        var waiting = state.State is "vinculo_pendente" or "computador_pendente";
        if (state.State == "sem_vinculo")
        {
            foreach (var invite in state.Invites)
            {
                body.Add(new Label
                {
                    Text = $"Convite de {invite.OfficeName} ({(invite.Role == "admin" ? "administrador" : "operador")})",
                    AutoSize = true, Margin = new Padding(0, 4, 0, 4), Font = new Font("Segoe UI Semibold", 10),
                });
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
                // Each foreach iteration captures its own invite, so every button acts on the
                // invite shown above it. Its result is applied as the new account state.
                row.Controls.Add(Action("Aceitar convite", () => WithNetworkGuard(async () =>
                {
                    var next = await _api!.AcceptInviteAsync(invite.Id, _closing.Token);
                    await ApplyStateAsync(next);
                }), primary: true, width: 200));
                row.Controls.Add(Action("Recusar", () => WithNetworkGuard(async () =>
                {
                    var next = await _api!.DeclineInviteAsync(invite.Id, _closing.Token);
                    await ApplyStateAsync(next);
                }), width: 120));
                body.Add(row);
            }
            // Clearing the box is safe because ApplyStateAsync redraws only when the state key
            // changes, so quiet polls do not erase what the user is typing.
            _codeBox.Text = "";
            var codeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            codeRow.Controls.Add(_codeBox);
            codeRow.Controls.Add(Action("Pedir acesso", () => WithNetworkGuard(async () =>
            {
                if (string.IsNullOrWhiteSpace(_codeBox.Text))
                {
                    MessageBox.Show(this, "Digite o código do escritório que o administrador informou.",
                        "PuxaNF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var next = await _api!.RequestAccessAsync(_codeBox.Text.Trim(), _closing.Token);
                await ApplyStateAsync(next);
            }), width: 124));
            body.Add(codeRow);
            body.Add(Action("Ver os certificados deste computador", () =>
            {
                ShowThisComputer();
                return Task.CompletedTask;
            }));
            body.Add(Action("Sou o dono: contratar para o meu escritório (site)", () =>
            {
                // Opens the sign-up page on the server origin in the default browser through the
                // shell.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _origin + "/cadastro", UseShellExecute = true,
                });
                return Task.CompletedTask;
            }, width: 360));
        }
        else if (state.State == "vinculo_pendente")
        {
            body.Add(Action("Cancelar o pedido", () => WithNetworkGuard(async () =>
            {
                var next = await _api!.CancelAccessRequestAsync(_closing.Token);
                await ApplyStateAsync(next);
            }), width: 380));
            body.Add(Action("Ver os certificados deste computador", () =>
            {
                ShowThisComputer();
                return Task.CompletedTask;
            }));
        }
        // Any state that is neither waiting nor sem_vinculo offers a fresh sign-in, which signs
        // out first.
        if (waiting || state.State == "sem_vinculo")
        {
            body.Add(Action("Verificar de novo agora", () => RefreshAccountAsync(quiet: false)));
        }
        if (!waiting && state.State != "sem_vinculo")
        {
            body.Add(Action("Entrar de novo", async () => await SignOutAsync(), primary: true));
        }
        body.Add(Action("Sair da conta", async () => await SignOutAsync()));
        _card.ShowCard(UserMessages.CardFor(state), body);
        _cardStatus.Text = "";
        _web.Visible = false;
        _visitor.Visible = false;
        _signIn.Visible = true;
        AppTheme.Apply(_signIn, AppTheme.IsDark(ThemeNow));
        // Polling runs only while the server might still change the state on its own.
        if (waiting || state.State == "sem_vinculo") { _stateTimer.Start(); }
        else { _stateTimer.Stop(); }
    }

    private async Task RefreshAccountAsync(bool quiet)
    {
        // Returns when no API exists yet, a check is already running, or the account is already
        // fully in.
        if (_api is null || _checkingState || _ready) { return; }
        _checkingState = true;
        try
        {
            await WithNetworkGuard(async () =>
            {
                var state = await _api.GetAccountStateAsync(_closing.Token);
                await ApplyStateAsync(state);
            }, quiet);
        }
        finally { _checkingState = false; }
        // A manual check that leaves the card in place tells the user that checking continues
        // automatically.
        if (!quiet && !_ready && _card.Visible)
        {
            SetStatus("Ainda aguardando. O aplicativo confere de novo sozinho a cada 15 segundos.");
        }
    }

    /// <summary>Aplica o estado recalculado da conta: pronta, entra de vez; qualquer outro
    /// motivo vira o cartão na tela de entrada, redesenhado só quando o estado muda.</summary>
    private async Task ApplyStateAsync(AccountState state)
    {
        // A ready state goes straight to EnterFullAsync and skips the card.
        if (state.Ready)
        {
            await EnterFullAsync();
            return;
        }
        // Example: state sem_vinculo, office X, computer PC1 and invites 12 and 15 give
        // "sem_vinculo|X|PC1|12,15". Any change to these values redraws the card.
        var key = $"{state.State}|{state.OfficeName}|{state.ComputerName}|{string.Join(",", state.Invites.Select(i => i.Id))}";
        if (key == _lastCardKey && _card.Visible) { return; }
        _lastCardKey = key;
        ShowAccountCard(state);
    }

    /// <summary>
    /// Opens or creates the installation key and builds the request signer, which every later login
    /// and API call needs. A saved session, if any, is then tried with EnterAsync.
    /// </summary>
    private async Task StartAsync()
    {
        (_key, _) = InstallationKey.OpenOrCreate("IxraNex.Installation.v1", true);
        _signer = new DpopSigner(_key);

        // A null result means there is no usable stored session for this server, so the visitor
        // screen appears.
        var saved = _vault.Load(_server, DateTimeOffset.UtcNow);
        if (saved is null) { ShowSignIn(); return; }

        _token = saved.Token;
        _sessionExpires = DateTimeOffset.FromUnixTimeSeconds(saved.ExpiresAt);
        try
        {
            // Catch order matters: the filtered ServerException clauses come first, and the last
            // clause handles every other server or network failure as "no connection".
            await EnterAsync();
        }
        catch (ServerException ex) when (ex.IsAccessLost)
        {
            _vault.Clear();
            ShowSignIn(UserMessages.ForAccessLost(ex.Code));
        }
        catch (ServerException ex) when (ex.IsProofTimingProblem)
        {
            ShowSignIn("O relógio deste computador está com data ou hora errada. Acerte-o nas configurações do Windows e tente de novo.", retry: true);
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException or TaskCanceledException)
        {
            ShowSignIn("Sem conexão com o servidor. As notas já baixadas continuam na pasta escolhida.", retry: true);
        }
    }

    /// <summary>
    /// Sign-in in three stages. First it tries a stored session. Then it probes the server with a
    /// 6-second limit. Finally it waits up to 15 minutes for the browser login, saves the new
    /// session and enters.
    /// </summary>
    private async Task SignInAsync()
    {
        _signInButton.Enabled = false;

        // Sessão guardada e ainda válida: tenta entrar com ela antes de abrir o navegador.
        var saved = _vault.Load(_server, DateTimeOffset.UtcNow);
        if (saved is not null)
        {
            _status.Text = "Reconectando…";
            _token = saved.Token;
            _sessionExpires = DateTimeOffset.FromUnixTimeSeconds(saved.ExpiresAt);
            // If the stored session lost its access, the vault is cleared and the method falls
            // through to a fresh browser login.
            try { await EnterAsync(); return; }
            catch (ServerException ex) when (ex.IsAccessLost)
            {
                _vault.Clear();
                _status.Text = UserMessages.ForAccessLost(ex.Code);
            }
            catch (ServerException ex) when (ex.IsProofTimingProblem)
            {
                ShowSignIn("O relógio deste computador está com data ou hora errada. Acerte-o nas configurações do Windows e tente de novo.", retry: true);
                return;
            }
            catch (Exception ex) when (ex is ServerException or HttpRequestException or TaskCanceledException)
            {
                ShowSignIn(
                    "Não foi possível falar com o servidor. Confira se ele está no ar e tente de novo.",
                    retry: true);
                return;
            }
        }

        _status.Text = "Verificando o servidor…";
        try
        {
            // The probe timeout is linked to the window's closing token, so closing the window
            // also ends the probe.
            using var probeCancel = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            probeCancel.CancelAfter(TimeSpan.FromSeconds(6));
            using var probe = await _http.GetAsync(_server + "/static/app.css", probeCancel.Token);
            if (!probe.IsSuccessStatusCode) { throw new HttpRequestException("servidor com problema"); }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Janela fechando não vira tela de erro: só rede ou 6 s sem resposta.
            if (!_closing.IsCancellationRequested)
            {
                ShowSignIn("Não foi possível falar com o servidor. Confira se ele está no ar e tente de novo.");
            }
            return;
        }

        // The attempt's source is linked to window closing. _loginCts points to it, so the cancel
        // and restart buttons can end it.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _loginCts = attempt;
        // O cadastro pedido pelo botão vale só para esta tentativa.
        var signUp = _signUpNext;
        _signUpNext = false;
        _visitor.SetWaiting(true);
        // The button stays enabled during the wait, because the visitor panel uses it to cancel
        // the login or reopen the browser.
        _signInButton.Enabled = true;   // continua ativo para desistir ou reabrir o navegador
        _status.Text =
            "Aguardando o login no navegador…\n" +
            "Termine o login lá (Google ou e-mail e, se pedir, o código do autenticador) " +
            "e volte aqui. Se a janela do navegador sumiu, use \"Abrir o navegador de novo\"; " +
            "para desistir, \"Cancelar login\".";
        try
        {
            // The login client calls back with a URL, and the callback opens that URL in the
            // default browser.
            var login = new LoginClient(_http, _server, _signer!, uri =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                return Task.CompletedTask;
            });
            var result = await login.LoginAsync(
                Environment.MachineName, TimeSpan.FromMinutes(15), attempt.Token, signUp);
            _loginCts = null;
            _visitor.SetWaiting(false);
            _token = result.AccessToken;
            // Expiry is measured from now. Example: 3600 seconds gives one hour ahead, stored in
            // the vault as Unix seconds.
            _sessionExpires = DateTimeOffset.UtcNow.AddSeconds(result.ExpiresInSeconds);
            _vault.Save(new StoredSession(_server, result.AccessToken,
                DateTimeOffset.UtcNow.AddSeconds(result.ExpiresInSeconds).ToUnixTimeSeconds()));
            await EnterAsync();
        }
        catch (LoginException ex) { ShowSignIn(UserMessages.ForLogin(ex.Code)); }
        catch (OperationCanceledException)
        {
            // Cancellation caused by closing the window ends the method silently.
            if (_closing.IsCancellationRequested) { return; }
            _loginCts = null;
            // A restart requested through the panel runs the whole sequence again, including the
            // stored-session check and the server probe.
            if (_restartLogin)
            {
                _restartLogin = false;
                await SignInAsync();
                return;
            }
            ShowSignIn("Login cancelado. Clique em Entrar quando quiser entrar.");
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException)
        {
            ShowSignIn("Não foi possível falar com o servidor. Confira se ele está no ar.");
        }
        finally { _loginCts = null; }
    }

    private void BuildServices()
    {
        // The token is passed as a lambda, so the API always signs with the current _token.
        _api = new ServerApi(_http, _server, _signer!, () => _token);
        // The coordinator and the proxy verifier share the same acervo.sqlite database in the data
        // folder.
        _coordinator = new RunCoordinator(_api, _certificates, new WindowsTransportProvider(false),
            new DanfseRenderer(), Path.Combine(_data, "acervo.sqlite"));
        _proxyVerifier = new ProxyVerifier(_api, _certificates, new WindowsTransportProvider(true),
            Path.Combine(_data, "acervo.sqlite"), TimeSpan.FromMilliseconds(150), null, 100, 4);
    }

    /// <summary>
    /// Rebuilds the services, marks the account as not ready, and lets the server's account state
    /// decide between the card and full entry.
    /// </summary>
    private async Task EnterAsync()
    {
        BuildServices();
        _ready = false;
        var state = await _api!.GetAccountStateAsync(_closing.Token);
        await ApplyStateAsync(state);
    }

    /// <summary>Conta pronta: envia o inventário de certificados deste computador, busca as
    /// empresas que podem ser puxadas e abre o aplicativo web com um ticket de uso único.</summary>
    private async Task EnterFullAsync()
    {
        // The order matters: the inventory goes up first so the pullable list already reflects
        // this computer's certificates, and the web ticket is fetched last, just before it is
        // used.
        _stateTimer.Stop();
        await _api!.PutInventoryAsync(InventoryReporter.Build(_certificates), AppConfig.Version, _closing.Token);
        // Records the signature that was just reported, as the baseline for
        // WatchCertificatesAsync.
        _certSignature = CertificateSignature();
        _pullable = await _api.GetPullableAsync(_closing.Token);
        var ticket = await _api.WebTicketAsync(_closing.Token);
        // Schedule synchronisation runs without being awaited.
        _ = _schedules.SyncAsync();
        await EnsureWebAsync();

        _ready = true;
        _demoShown = false;
        _demoTried = false;
        _guard.DemoMode = false;
        _lastCardKey = "";
        _card.Visible = false;
        _signIn.Visible = false;
        _visitor.Visible = false;
        _web.Visible = true;
        // Example: a stored "/app/historico" adds "&next=%2Fapp%2Fhistorico". The path is used
        // once and then cleared.
        var nextQuery = _nextPath is null ? "" : "&next=" + Uri.EscapeDataString(_nextPath);
        _nextPath = null;
        _web.CoreWebView2.Navigate(_origin + "/app/enter?ticket=" + Uri.EscapeDataString(ticket) + nextQuery);
        // A reorganização das pastas é oferecida uma vez por sessão do aplicativo.
        if (!_offeredReorganize && Visible)
        {
            // The offer is skipped for a hidden start, and it runs through the message queue after
            // this method returns.
            _offeredReorganize = true;
            _ = BeginInvokeAsync(() => FolderReorganizer.OfferAsync(this, _settings.Load().OutputFolder, KnownCompanies(), true));
        }
    }

    /// <summary>
    /// Runs async work through the form's message queue and returns a task that completes when the
    /// work ends. The finally block completes it even if the work throws, and the exception is not
    /// carried by the returned task.
    /// </summary>
    private Task BeginInvokeAsync(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        BeginInvoke(async () => { try { await work(); } finally { done.SetResult(); } });
        return done.Task;
    }

    /// <summary>
    /// Merges ready and pending companies and keeps the first entry for each CNPJ.
    /// </summary>
    private IReadOnlyList<Company> KnownCompanies() =>
        _pullable.Ready.Concat(_pullable.Pending)
            .Select(c => new Company(c.Cnpj, c.Name))
            .DistinctBy(c => c.Cnpj)
            .ToList();

    private async Task SignOutAsync()
    {
        try
        {
            // Server logout is best effort and is not tied to window closing. Local sign-out
            // continues even when it fails.
            if (_api is not null) { await _api.LogoutAsync(CancellationToken.None); }
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException or TaskCanceledException) { }
        _vault.Clear();
        _token = "";
        _sessionExpires = null;
        _schedules.Forget();
        // Deleting the WebView2 cookies ends the page's own session as well.
        if (_webReady) { _web.CoreWebView2.CookieManager.DeleteAllCookies(); }
        _demoShown = false;
        _demoTried = false;
        ShowSignIn("Você saiu do PuxaNF.");
    }

    private async Task EnsureWebAsync()
    {
        // Runs once: _webReady is set only after the handlers are attached.
        if (_webReady) { return; }
        // Dados do WebView2 ficam na pasta de dados do aplicativo.
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(_data, "WebView2"));
        // The profile lives in the application data folder under WebView2.
        await _web.EnsureCoreWebView2Async(environment);
        var core = _web.CoreWebView2;
        var settings = core.Settings;
        // DevTools, context menus, browser shortcuts, the status bar, password saving and autofill
        // are switched off for the hosted page.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // Navigations outside _origin are cancelled, new windows are swallowed and every
        // permission request is denied.
        core.NavigationStarting += (_, e) => { if (!IsOurs(e.Uri)) { e.Cancel = true; } };
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += OnDownloadStarting;
        core.WebMessageReceived += OnMessage;

        // Falha de rede depois de entrar: servidor desligado não pode virar tela branca.
        core.NavigationCompleted += async (_, e) =>
        {
            // Depois de uma exportação, o cancelamento da navegação do download é esperado.
            if (_downloadStarted) { _downloadStarted = false; return; }

            // Navegação cancelada não é ausência de rede.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // A failed navigation after entering, other than a cancelled one, drops the demo
                // and returns to the sign-in screen with a retry button.
                _demoShown = false;
                ShowSignIn("Sem conexão com o servidor. Confira se ele está no ar e tente de novo.", retry: true);
                return;
            }
            // After each successful load, the pullable list is refreshed and the page receives the
            // current run phase.
            await RefreshPullableAsync();
            // A página recém-carregada recebe o estado da execução em andamento.
            PostRunEvent();
        };
        _webReady = true;
        // Primeira página já segue o tema escolhido.
        core.Profile.PreferredColorScheme = ColorSchemeFor(ThemeNow);
        PublishThemeToPages();
    }

    /// <summary>
    /// Accepts downloads only from _origin. The file is saved under the user's Downloads folder,
    /// and Explorer selects it once the download completes.
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // O servidor entrega XLSX como anexo da sessão validada. Toda outra origem continua bloqueada.
        if (!IsOurs(e.DownloadOperation.Uri)) { e.Cancel = true; return; }
        try
        {
            var defaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(defaultFolder);
            var suggested = Path.GetFileName(e.ResultFilePath);
            // An empty name or one with invalid characters falls back to puxanf.xlsx.
            if (string.IsNullOrWhiteSpace(suggested) || suggested.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { suggested = "puxanf.xlsx"; }
            var destination = Path.Combine(defaultFolder, suggested);
            // Example: if report.xlsx exists, the loop tries "report (2).xlsx", then "report
            // (3).xlsx", and so on until a free name is found.
            for (var copy = 2; File.Exists(destination); copy++)
            { destination = Path.Combine(defaultFolder, $"{Path.GetFileNameWithoutExtension(suggested)} ({copy}){Path.GetExtension(suggested)}"); }
            e.ResultFilePath = destination;
            // Handled suppresses WebView2's default download UI. _downloadStarted makes the next
            // NavigationCompleted skip the no-connection handling.
            e.Handled = true;
            _downloadStarted = true;
            var operation = e.DownloadOperation;
            // Only the Completed state opens Explorer. Interrupted downloads do nothing here.
            operation.StateChanged += (_, _) =>
            {
                if (operation.State != CoreWebView2DownloadState.Completed) { return; }
                BeginInvoke(() =>
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + destination + "\"") { UseShellExecute = true }); }
                    catch { }
                });
            };
        }
        catch { e.Cancel = true; }
    }

    private bool IsOurs(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && parsed.GetLeftPart(UriPartial.Authority).Equals(_origin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unparsable sources yield an empty string, and BridgeGuard decides what that origin may do.
    /// </summary>
    private static string OriginOf(string? source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var parsed) ? parsed.GetLeftPart(UriPartial.Authority) : "";

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string payload;
        // Messages that are not strings are dropped without a reply.
        try { payload = e.TryGetWebMessageAsString(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return; }   // mensagem que não é texto
        // A origem de quem mandou decide o que a ponte aceita.
        var result = _guard.Handle(OriginOf(e.Source), payload);
        // Every string message gets BridgeGuard's result back as JSON, posted to the page.
        _web.CoreWebView2.PostWebMessageAsString(JsonSerializer.Serialize(result));
    }

    private async Task RefreshPullableAsync()
    {
        if (_api is null) { return; }
        // On failure, the previous list is kept.
        try { _pullable = await _api.GetPullableAsync(_closing.Token); }
        catch (Exception ex) when (ex is ServerException or HttpRequestException or TaskCanceledException) { }
    }

    // Certificados mudaram: reenvia o inventário e atualiza as empresas que podem ser puxadas.
    private async Task<bool> RefreshCertificatesAsync(bool reload, bool quiet = false)
    {
        // Before full entry, it only reloads the visitor panel's certificates while the demo is
        // shown, and returns false.
        if (_api is null || !_ready)
        {
            if (_demoShown) { _visitor.Reload(); }
            return false;
        }
        // Returns true only after both the inventory upload and the pullable refresh. It reloads
        // the page only when reload is requested and the web view is ready.
        try
        {
            await _api.PutInventoryAsync(InventoryReporter.Build(_certificates), AppConfig.Version, _closing.Token);
            _certSignature = CertificateSignature();
            await RefreshPullableAsync();
            if (reload && _webReady) { _web.CoreWebView2.Reload(); }
            return true;
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException or TaskCanceledException)
        {
            if (!quiet)
            {
                MessageBox.Show(
                    this,
                    "Não foi possível atualizar os certificados no servidor agora.",
                    "PuxaNF",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return false;
        }
    }

    /// <summary>
    /// Only e-CNPJ certificates count, as thumbprint:reason pairs in ordinal order, so store
    /// enumeration order does not matter. Example: T2:R and T1:R give "T1:R|T2:R".
    /// </summary>
    private string CertificateSignature() =>
        string.Join("|", _certificates.List()
            .Where(c => c.IsECnpj)
            .Select(c => c.Thumbprint + ":" + c.Reason)
            .Order(StringComparer.Ordinal));

    private async Task WatchCertificatesAsync()
    {
        // Skipped during a run or while closing, and until the account and web view are ready.
        if (_certChecking || !_ready || _api is null || !_webReady || IsDisposed
            || _runPhase.Length > 0 || _closing.IsCancellationRequested) { return; }
        _certChecking = true;
        try
        {
            // The certificate store is read on the thread pool so the UI thread is not blocked.
            var signature = await Task.Run(CertificateSignature);
            // The first reading only sets the baseline. A later difference re-uploads the
            // inventory quietly and reloads the page.
            if (_certSignature is null) { _certSignature = signature; }
            else if (signature != _certSignature)
            {
                await RefreshCertificatesAsync(reload: true, quiet: true);
            }
            await VerifyProxiesAsync();
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidOperationException or IOException) { }
        finally { _certChecking = false; }
    }

    /// <summary>
    /// True from the start of the preparing phase, before the coordinator reports Busy, until the
    /// run's cleanup clears the phase.
    /// </summary>
    private bool RunActive => _runPhase.Length > 0 || (_coordinator?.Busy ?? false);

    private async Task VerifyProxiesAsync()
    {
        // Returns immediately when no verifier exists, a check is already running, a run is
        // active, or the last check started less than 2 seconds ago.
        if (_proxyVerifier is null || _proxyBusy || RunActive
            || DateTimeOffset.UtcNow - _lastProxyCheck < TimeSpan.FromSeconds(2)) { return; }
        _proxyBusy = true;
        _lastProxyCheck = DateTimeOffset.UtcNow;
        var running = true;
        // Progress was created on the UI thread, so its callback runs there. The running flag
        // stops late reports from reopening the bar after the check ends.
        var progress = new Progress<ProxyCheckProgress>(p =>
        {
            if (!running || RunActive || IsDisposed) { return; }
            _proxyBarShown = true;
            SetRunBar($"Verificando procurações: {p.Index}/{p.Total}", link: false);
        });
        try
        {
            // The RunActive lambda lets the verifier see a run that starts mid-check. The list is
            // refreshed only when something was checked and no run took over.
            var summary = await _proxyVerifier.RunAsync(progress, () => RunActive, _closing.Token);
            if (summary.Results.Count > 0 && !RunActive) { await RefreshPullableAsync(); }
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException
            or TaskCanceledException or OperationCanceledException or IOException or Microsoft.Data.Sqlite.SqliteException) { }
        finally
        {
            running = false;
            _proxyBusy = false;
            // Hides the bar only if this check showed it and no run now owns it.
            if (_proxyBarShown && !IsDisposed)
            {
                _proxyBarShown = false;
                if (!RunActive) { _runBar.Visible = false; }
            }
        }
    }

    /// <summary>Abre "Este computador" com o tema já escolhido.</summary>
    private void ShowThisComputer()
    {
        // Shows the modal with callbacks to refresh certificates and change the theme. The theme
        // callback saves and applies the choice and reports whether the result is dark.
        using var form = new ThisComputerForm(
            _settings,
            _certificates,
            () => RefreshCertificatesAsync(reload: false),
            _server,
            _sessionExpires,
            ThemeNow,
            theme =>
            {
                ChooseTheme(theme);
                return AppTheme.IsDark(theme);
            },
            KnownCompanies);
        form.ShowDialog(this);
    }

    // IBridgeHost
    public IReadOnlySet<string> PullableCompanyIds => _pullable.Ready
        .Select(c => c.CompanyId.ToString()).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Reports whether the coordinator is running, and false before any sign-in.
    /// </summary>
    public bool Busy => _coordinator?.Busy ?? false;

    /// <summary>
    /// Returns the saved output folder if FolderCheck accepts it. Otherwise it asks for one and
    /// saves it. It returns null if the user cancels or the chosen folder fails the check.
    /// </summary>
    private string? EnsureOutputFolder()
    {
        // Sem pasta configurada não há para onde baixar: pedir uma antes de seguir.
        var current = _settings.Load().OutputFolder;
        if (!string.IsNullOrWhiteSpace(current) && FolderCheck.Verify(current)) { return current; }
        using var picker = new FolderBrowserDialog
        {
            Description = "Escolha a pasta onde as notas serão salvas",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        if (picker.ShowDialog(this) != DialogResult.OK) { return null; }
        if (!FolderCheck.Verify(picker.SelectedPath))
        {
            MessageBox.Show(this, UserMessages.ForRun("pasta_inacessivel"), "PuxaNF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        // Only the folder is replaced, and the other settings are kept.
        _settings.Save(_settings.Load() with { OutputFolder = picker.SelectedPath });
        return picker.SelectedPath;
    }

    /// <summary>Importa XMLs baixados por outro programa para a mesma árvore de pastas.</summary>
    private async Task ImportXmlAsync()
    {
        if (_importing) { return; }
        // Fonte escolhida antes da pasta: cancelar o seletor não pede pasta à toa.
        var source = AskImportSource();
        if (source is null) { return; }
        var folder = EnsureOutputFolder();
        if (folder is null) { return; }
        // Set only after both pickers succeed, and cleared in finally.
        _importing = true;
        using var cancel = new CancellationTokenSource();
        using var progressForm = new ImportProgressForm(cancel);
        try
        {
            var progress = new Progress<ImportProgress>(progressForm.Update);
            // File enumeration and the import run on the thread pool. Cancellation is checked once
            // the list is built and then handed to the importer.
            var work = Task.Run(() =>
            {
                IReadOnlyCollection<string> files = source.Value.folder is null
                    ? source.Value.files!
                    : Directory.EnumerateFiles(source.Value.folder, "*.xml",
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList();
                cancel.Token.ThrowIfCancellationRequested();
                return new XmlImporter(new DanfseRenderer()).Import(files, folder, progress, cancel.Token);
            });
            // When the work ends in any way, the continuation queues Finish on the UI thread,
            // which closes the modal progress form.
            _ = work.ContinueWith(_ => BeginInvoke(progressForm.Finish), TaskScheduler.Default);
            progressForm.ShowDialog(this);
            // Awaiting after the dialog closes surfaces the result or the import's exception.
            var result = await work;
            // An empty result folder means nothing was imported, so there is only a warning
            // summary and no folder to open.
            var icon = result.Folder.Length == 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
            // Sem nada importado não há pasta para abrir: mostra só o resumo.
            if (result.Folder.Length == 0)
            {
                MessageBox.Show(this, result.Summary(), "PuxaNF — importar XML", MessageBoxButtons.OK, icon);
                return;
            }
            if (MessageBox.Show(this, result.Summary() + "\n\nAbrir a pasta agora?",
                "PuxaNF — importar XML", MessageBoxButtons.YesNo, icon) == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = "explorer.exe", Arguments = $"\"{result.Folder}\"", UseShellExecute = true });
            }
        }
        catch (OperationCanceledException)
        {
            MessageBox.Show(this, "Importação cancelada. Nenhum arquivo foi mantido.",
                "PuxaNF — importar XML", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Warn("Não foi possível gravar a importação na pasta das notas. Confira se a pasta aceita gravação e tente de novo.");
        }
        finally { _importing = false; }
    }

    /// <summary>Arquivos avulsos OU pasta inteira: com milhares de notas, escolher a pasta
    /// evita marcar tudo na janela de arquivos. Cancelar qualquer janela devolve null.</summary>
    private (string[]? files, string? folder)? AskImportSource()
    {
        // Offers two sources. Files come back in the first tuple slot, a folder in the second, and
        // a cancel in any dialog returns null.
        var filesButton = new TaskDialogCommandLinkButton("Escolher arquivos…",
            "Marque os XMLs na janela do Windows.");
        var folderButton = new TaskDialogCommandLinkButton("Escolher uma pasta…",
            "Importa todos os XMLs da pasta e das subpastas. É o melhor caminho para milhares de notas.");
        var picked = TaskDialog.ShowDialog(this, new TaskDialogPage
        {
            Caption = "PuxaNF — importar XML",
            Heading = "De onde vêm os XMLs?",
            Text = "Com muitas notas (milhares), prefira a pasta: marcar tudo na janela de arquivos demora.",
            Buttons = { filesButton, folderButton, TaskDialogButton.Cancel },
            AllowCancel = true,
        }, TaskDialogStartupLocation.CenterOwner);
        if (picked == filesButton)
        {
            using var picker = new OpenFileDialog
            {
                Title = "Escolha os XMLs das notas (pode marcar vários)",
                Filter = "Notas em XML (*.xml)|*.xml|Todos os arquivos|*.*",
                Multiselect = true, CheckFileExists = true,
            };
            // Cancelling the file dialog or choosing no files returns null.
            return picker.ShowDialog(this) != DialogResult.OK || picker.FileNames.Length == 0
                ? null : (picker.FileNames, null);
        }
        if (picked == folderButton)
        {
            using var picker = new FolderBrowserDialog
            {
                Description = "Escolha a pasta com os XMLs (as subpastas também entram).",
                UseDescriptionForTitle = true,
            };
            return picker.ShowDialog(this) != DialogResult.OK || picker.SelectedPath.Length == 0
                ? null : (null, picker.SelectedPath);
        }
        return null;
    }

    /// <summary>Abre o seletor de XMLs pedido pela página.</summary>
    public void ImportXml() => BeginInvoke(async () => await ImportXmlAsync());

    /// <summary>
    /// Makes sure an output folder exists, then asks the user to confirm. The answer is true only
    /// for Yes.
    /// </summary>
    public bool ConfirmPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months)
    {
        var folder = EnsureOutputFolder();
        if (folder is null) { return false; }
        // Lists up to 12 names. An id not found among ready companies is shown as is.
        var shown = companyIds.Select(id => _pullable.Ready.FirstOrDefault(c => c.CompanyId.ToString() == id)?.Name ?? id).Take(12).ToList();
        // Example: 15 ids give the 12 listed names plus "… e mais 3".
        var suffix = companyIds.Count > shown.Count ? $"\n… e mais {companyIds.Count - shown.Count}" : "";
        var label = months.Count == 1 ? "competência " + UserMessages.PeriodText(months) : "competências " + UserMessages.PeriodText(months);
        // A observação sobre a organização só faz diferença quando são várias competências.
        var plural = months.Count > 1
            ? "\n\nSerá UMA execução para o período todo. Cada mês fica na sua própria pasta (Empresa\\Ano\\Mês) e os relatórios de emitidas e de recebidas do período inteiro ficam em Empresa\\Períodos."
            : "";
        var body = $"Puxar {companyIds.Count} empresa(s), {label}?\n\n• {string.Join("\n• ", shown)}{suffix}\n\nAs notas serão salvas, uma pasta por empresa, em:\n{folder}{plural}";
        return MessageBox.Show(this, body, "PuxaNF — confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    /// <summary>Envia à página a etapa da execução deste PC ("preparing", "running" ou
    /// "failed") e, quando houver, o código da falha; vazio = nada a enviar.</summary>
    private void PostRunEvent(string? state = null, string code = "")
    {
        // When no state is given, the current phase is sent. An empty phase, a web view that is
        // not ready, or a disposed form sends nothing.
        state ??= _runPhase;
        if (state.Length == 0 || !_webReady || IsDisposed) { return; }
        // Calls from other threads are queued on the UI thread before touching WebView2.
        if (InvokeRequired) { BeginInvoke(() => PostRunEvent(state, code)); return; }
        try
        {
            var payload = JsonSerializer.Serialize(new { type = "run", state, code });
            _web.CoreWebView2.PostWebMessageAsString(payload);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    private void ShowRunProgress()
    {
        // Does nothing before full entry, because the progress view lives in the signed-in app.
        if (!_webReady || !_ready) { return; }
        _web.Visible = true;
        _signIn.Visible = false;
        _visitor.Visible = false;
        // Só a tela principal mostra o andamento; fora dela, navega para lá.
        var page = Uri.TryCreate(_web.CoreWebView2.Source, UriKind.Absolute, out var current)
            ? current.AbsolutePath : "";
        // Anywhere other than the main page, it navigates to its #andamento anchor. The run event
        // is sent after that load completes.
        if (page != "/app/" && page != "/app") { _web.CoreWebView2.Navigate(_origin + "/app/#andamento"); return; }
        PostRunEvent();
    }

    private void SetRunBar(string text, bool visible = true, bool link = true)
    {
        _runText.Text = text;
        _runLink.Visible = link;
        _runBar.Visible = visible;
        // The theme is reapplied so the bar's colours match the current theme.
        AppTheme.Apply(_runBar, AppTheme.IsDark(ThemeNow));
    }

    private void OnRunProgress(RunProgress p)
    {
        // The "created" phase marks that the run exists on the server. After it, failures are
        // shown as dialogs instead of page events.
        if (p.Phase == "created")
        {
            _runPhase = "running";
            PostRunEvent();
            SetRunBar($"Puxando notas · {p.CompanyCount} empresa(s)");
            return;
        }
        // Example: MonthCount 3 and MonthIndex 2 add " · mês 2 de 3". A single month, or index 0,
        // adds nothing.
        var month = p.MonthCount > 1 && p.MonthIndex > 0 ? $" · mês {p.MonthIndex} de {p.MonthCount}" : "";
        SetRunBar($"Puxando notas · {p.Company} ({p.CompanyIndex} de {p.CompanyCount}){month}");
    }

    public void StartPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months)
    {
        // Uses the saved folder, which ConfirmPull's EnsureOutputFolder normally sets.
        var folder = _settings.Load().OutputFolder;
        // Page ids are strings and are converted to the numeric ids the coordinator uses.
        var ids = companyIds.Select(long.Parse).ToList();
        Text = "PuxaNF — puxando notas…";
        _runPhase = "preparing";
        SetRunBar("Preparando a execução…");
        PostRunEvent();
        ShowRunProgress();

        // Created on the UI thread, so OnRunProgress runs there even though the run itself is on
        // the thread pool.
        var progress = new Progress<RunProgress>(OnRunProgress);

        // Falha antes de a execução ser criada vai para a página; depois, vira um aviso.
        void AnnounceFailure(string code)
        {
            // Before "created", the failure goes to the page as a failed run event. Afterwards it
            // becomes a warning dialog.
            if (_runPhase == "preparing") { PostRunEvent("failed", code); return; }
            BeginInvoke(() => Warn(UserMessages.ForRun(code)));
        }

        // The run happens on the thread pool. Every UI change from it goes through BeginInvoke.
        _ = Task.Run(async () =>
        {
            try
            {
                // Uma só execução do motor para o período inteiro: muitos meses +
                // várias empresas = relatórios de emitidas e de recebidas do
                // período, na pasta Períodos de cada empresa.
                var summary = await _coordinator!.RunPeriodAsync(folder, ids, months, _closing.Token, progress);
                // The taskbar flash is queued first. Period reports are announced only for
                // multi-month runs that produced reports.
                BeginInvoke(AnnounceFinished);
                if (months.Count > 1 && summary.Reports.Count > 0)
                { BeginInvoke(() => AnnouncePeriodReports(summary)); }
            }
            catch (RunFailure failure) { AnnounceFailure(failure.ErrorCode); }
            catch (ServerException ex) { AnnounceFailure(ex.Code); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { AnnounceFailure("servidor_inacessivel"); }
            catch (OperationCanceledException) { }   // saída do aplicativo, não erro do envio
            catch (Exception) { AnnounceFailure("erro_inesperado"); }
            finally
            {
                // Always resets the title, phase and run bar, and then refreshes the pullable
                // list.
                BeginInvoke(() =>
                {
                    Text = "PuxaNF";
                    _runPhase = "";
                    _runBar.Visible = false;
                });
                BeginInvoke(async () => await RefreshPullableAsync());
            }
        });
    }

    /// <summary>Uma execução por período devolve um relatório por empresa; eles
    /// vão juntos para um único aviso de término.</summary>
    private void AnnouncePeriodReports(PeriodSummary summary)
    {
        // A report counts as created when it has a folder and no problem. Every report with a
        // problem gets its own line.
        var created = summary.Reports.Where(r => r.Folder is not null && r.Problem is null).ToList();
        var problems = summary.Reports.Where(r => r.Problem is not null).ToList();
        var messages = new List<string>();
        if (created.Count > 0)
        { messages.Add("Relatórios do período (emitidas e recebidas) gerados para " + created.Count +
          " empresa(s), na pasta Períodos de cada uma. Por exemplo:\n" + created[0].Folder); }
        foreach (var problem in problems)
        { messages.Add("• " + problem.Name + ": " + UserMessages.ForPeriodReport(problem.Problem!) + "."); }
        if (messages.Count == 0) { return; }
        // Offers to open only the first created folder, and only if it still exists. The icon is a
        // warning only when there are problems and nothing was created.
        var open = created.Count > 0 && Directory.Exists(created[0].Folder);
        var body = string.Join("\n\n", messages) + (open ? "\n\nAbrir a pasta agora?" : "");
        var result = MessageBox.Show(this, body, "PuxaNF — relatórios do período",
             open ? MessageBoxButtons.YesNo : MessageBoxButtons.OK,
             problems.Count > 0 && created.Count == 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        if (open && result == DialogResult.Yes)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe", Arguments = $"\"{created[0].Folder}\"", UseShellExecute = true,
            });
        }
    }

    /// <summary>
    /// Flashes only when this form is not the active window.
    /// </summary>
    private void AnnounceFinished()
    {
        // Execução demorada com a janela em segundo plano: pisca sem roubar o foco.
        if (Form.ActiveForm != this) { FlashWindow(); }
    }

    private void Warn(string message)
    {
        MessageBox.Show(this, message, "PuxaNF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // IBridgeHost
    public void Cancel() => _coordinator?.Cancel();

    /// <summary>Reenvia o inventário de certificados e recarrega a página.</summary>
    public void RefreshCertificates() => _ = RefreshCertificatesAsync(reload: true, quiet: false);

    /// <summary>Abre a pasta de uma execução concluída para aquela empresa.</summary>
    public bool OpenFolder(string executionId, string companyId)
    {
        // Returns false for non-numeric ids, when no coordinator exists, or when the folder is
        // missing.
        if (!long.TryParse(executionId, out var exec) || !long.TryParse(companyId, out var co)) { return false; }
        var path = _coordinator?.FolderFor(exec, co);
        if (path is null || !Directory.Exists(path)) { return false; }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
        return true;
    }

    /// <summary>
    /// Public bridge entry points queue their work with BeginInvoke, so the UI work runs on the UI
    /// thread.
    /// </summary>
    public void OpenComputerScreen() => BeginInvoke(ShowThisComputer);

    /// <summary>Saída pedida pela página.</summary>
    public void SignOut() => BeginInvoke(async () => await SignOutAsync());

    /// <summary>Agendamentos alterados na página: sincroniza a lista local.</summary>
    public void SchedulesChanged() => BeginInvoke(async () => await _schedules.SyncAsync());

    /// <summary>Pede um novo ticket de uso único e recomeça a navegação; na demonstração,
    /// volta para ela.</summary>
    public void RenewAccess() => BeginInvoke(async () =>
    {
        // In demo mode, the demo page is reloaded. Otherwise a new one-time ticket reopens the
        // app, and lost access returns to sign-in.
        if (_demoShown && _webReady) { _web.CoreWebView2.Navigate(_origin + "/app/demo"); return; }
        if (_api is null || !_webReady) { return; }
        try
        {
            var ticket = await _api.WebTicketAsync(_closing.Token);
            _web.CoreWebView2.Navigate(_origin + "/app/enter?ticket=" + Uri.EscapeDataString(ticket));
        }
        catch (ServerException ex) when (ex.IsAccessLost)
        {
            _vault.Clear();
            ShowSignIn(UserMessages.ForAccessLost(ex.Code));
        }
        catch (Exception ex) when (ex is ServerException or HttpRequestException or TaskCanceledException) { }
    });

    /// <summary>Tema escolhido na página: o aplicativo grava a preferência e aplica na
    /// janela inteira, não só no WebView2.</summary>
    public void SetTheme(string theme) => BeginInvoke(() =>
        ChooseTheme(theme switch
        {
            "claro" => ThemeChoice.Light,
            "escuro" => ThemeChoice.Dark,
            _ => ThemeChoice.System,
        }));

    /// <summary>Grava o tema (preserva as demais preferências) e aplica aqui mesmo, sem
    /// exigir reinício.</summary>
    private void ChooseTheme(ThemeChoice choice)
    {
        // Saves only the theme name, then applies it to the window and the web view.
        _settings.Save(_settings.Load() with { Theme = AppTheme.Name(choice) });
        ApplyTheme();
    }

    /// <summary>Restaura o tamanho e o estado da janela gravados nas configurações —
    /// só largura/altura, nunca a posição.</summary>
    private void RestoreWindowState()
    {
        // The saved size is used only when both width and height were stored. Position is never
        // restored.
        var settings = _settings.Load();
        if (settings.WindowWidth is { } width && settings.WindowHeight is { } height)
        {
            // With no primary screen, a 1920×1080 working area is assumed.
            var screen = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            // Example: a saved width of 3000 on a 1920-wide screen gives 1920, and a saved width
            // of 500 gives the 900 minimum.
            Width = Math.Clamp(width, MinimumSize.Width, Math.Max(MinimumSize.Width, screen.Width));
            Height = Math.Clamp(height, MinimumSize.Height, Math.Max(MinimumSize.Height, screen.Height));
        }
        if (settings.WindowMaximized) { WindowState = FormWindowState.Maximized; }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Com agendamento ativo, fechar pelo X só esconde a janela; o aplicativo segue na bandeja.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting && _schedules.HasActive)
        {
            // Closing by the user while a schedule is active only hides the window to the tray,
            // unless the close came from the tray's exit.
            e.Cancel = true;
            Hide();
            _schedules.Hidden = true;
            _schedules.TellStillRunning();
            return;
        }
        // During a pull, the user must confirm closing, and No is the default button.
        if ((_coordinator?.Busy ?? false) && e.CloseReason == CloseReason.UserClosing &&
            MessageBox.Show(this, "Há notas sendo puxadas agora. Se você fechar, a execução é interrompida no próximo ponto seguro e o que já foi baixado fica na pasta.\n\nFechar mesmo assim?",
                "PuxaNF", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        { e.Cancel = true; return; }
        // When maximized or minimized, RestoreBounds holds the normal size, so reopening restores
        // a sensible window.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        try
        {
            _settings.Save(_settings.Load() with
            {
                WindowWidth = bounds.Width,
                WindowHeight = bounds.Height,
                WindowMaximized = WindowState == FormWindowState.Maximized,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
        // Runs last, only once closing can no longer be cancelled: it stops the coordinator and
        // cancels all pending network work.
        _coordinator?.Cancel();
        _closing.Cancel();
    }

    // Segunda abertura do aplicativo
    public void ShowFromAnotherInstance()
    {
        // A disposed form cannot be shown, so a second launch then does nothing.
        if (IsDisposed) { return; }
        ShowWindow();
    }

    // Pisca a janela na barra de tarefas sem roubar o foco
    private void FlashWindow()
    {
        // Count gives three flashes. Timeout 0 makes FlashWindowEx use the default cursor blink
        // rate.
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = Handle,
            Flags = 0x00000003 | 0x0000000C,  // FLASHW_ALL | FLASHW_TIMERNOFG
            Count = 3,
            Timeout = 0,
        };
        FlashWindowEx(ref info);
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribes from SystemEvents, cancels pending work, and disposes the updater,
        // schedules, installation key and HttpClient.
        if (disposing)
        {
            SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
            _closing.Cancel();
            _updater.Dispose();
            _schedules.Dispose();
            _key?.Dispose();
            _http.Dispose();
        }
        base.Dispose(disposing);
    }
}
