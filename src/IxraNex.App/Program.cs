using System.Security.Cryptography;
using System.Text;
using IxraNex.Core.Client;
using IxraNex.Core.Consolidation;
using IxraNex.Core.Schedules;
using Velopack;

namespace IxraNex.App;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Tem que ser a primeira coisa do processo: o Velopack trata a instalação e a atualização
        // antes de a janela abrir, e devolve o controle se não tiver o que fazer aqui.
        VelopackApp.Build().Run();
        ApplicationConfiguration.Initialize();

        var generate = Array.IndexOf(args, "--gerar-icone");
        if (generate >= 0 && generate + 1 < args.Length)
        {
            BrandMark.SaveIco(Path.GetFullPath(args[generate + 1]));
            return 0;
        }

        var self = Array.IndexOf(args, "--autoteste");
        if (self >= 0 && self + 1 < args.Length)
        {
            Application.Run(new BridgeSelfTestWindow("hostile.html", Path.GetFullPath(args[self + 1])));
            return 0;
        }

        // `--mostrar-computador`: só para conferir visualmente a tela. Abre sem servidor nem sessão,
        // com dados falsos.
        if (args.Contains("--mostrar-computador"))
        {
            var previewSettings = new LocalSettings(AppConfig.DataFolder());
            var previewTheme = AppTheme.Parse(previewSettings.Load().Theme);
            Application.Run(new ThisComputerForm(
                previewSettings,
                new WindowsCertificateSource(),
                () => Task.CompletedTask,
                AppConfig.Server(),
                DateTimeOffset.Now.AddDays(6),
                previewTheme,
                AppTheme.IsDark,
                () => Array.Empty<Company>()));
            return 0;
        }

        if (args.Contains("--demo"))
        {
            Application.Run(new BridgeSelfTestWindow("portal-demo.html", null));
            return 0;
        }

        // Uma cópia por pasta de dados. O nome derivado de AppConfig.DataFolder() é de propósito:
        // com outra pasta de dados, outra instância pode rodar em paralelo.
        var instanceName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppConfig.DataFolder().ToLowerInvariant())))[..16];
        using var single = new Mutex(true, $@"Local\IxraNex.{instanceName}", out var first);
        using var wake = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\IxraNex.{instanceName}.show");
        if (!first)
        {
            wake.Set();
            return 0;
        }

        // Antes de abrir qualquer tela: migra os dados de versões antigas, a não ser que a pasta
        // de dados tenha sido trocada pela variável de ambiente.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXRANEX_DATA")))
            AppFolders.MigrateLegacyData(AppFolders.LegacyData(), AppConfig.DataFolder());

        var window = new MainWindow(args.Contains("--bandeja"));
        new Thread(() =>
        {
            while (wake.WaitOne())
            {
                try
                {
                    if (window.IsHandleCreated && !window.IsDisposed)
                        window.BeginInvoke(window.ShowFromAnotherInstance);
                }
                catch (InvalidOperationException)
                {
                    // A janela fechou antes do sinal chegar; nada para abrir.
                    break;
                }
            }
        })
        {
            IsBackground = true
        }.Start();

        Application.Run(window);
        return 0;
    }
}

internal sealed class ScheduleHost : IDisposable
{
    private readonly ScheduleService service;
    private readonly Form owner;
    private readonly NotifyIcon tray;
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer sync = new() { Interval = 300000 };
    private readonly CancellationToken closing;
    private bool ticking;
    private bool syncing;
    private bool toldHidden;

    public ScheduleHost(
        Form owner, string dataFolder, Func<ServerApi?> api, Func<RunCoordinator?> coordinator,
        Func<string?> folder, Func<bool> sessionUsable, Action showWindow, Action showSchedules,
        Action exitApp, Action<RunProgress> onProgress, Action runStarted, Action runEnded,
        CancellationToken closing)
    {
        this.owner = owner;
        this.closing = closing;
        var store = new FileScheduleStore(dataFolder);
        service = new ScheduleService(
            new LateApi(api),
            new LateExecutor(api, coordinator, folder, new UiProgress(owner, onProgress), owner, runStarted, runEnded),
            store, sessionUsable);
        service.Notice += OnNotice;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir o PuxaNF", null, (_, _) => showWindow());
        menu.Items.Add("Agendamentos", null, (_, _) => showSchedules());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair do PuxaNF", null, (_, _) => exitApp());

        tray = new NotifyIcon
        {
            Icon = BrandMark.CreateIcon(32),
            Text = "PuxaNF",
            ContextMenuStrip = menu,
            Visible = false
        };
        tray.DoubleClick += (_, _) => showWindow();
        tray.BalloonTipClicked += (_, _) => showSchedules();

        tick.Tick += async (_, _) => await RunTickAsync();
        sync.Tick += async (_, _) => await SyncAsync();
        tick.Start();
        sync.Start();
        UpdateTray();
    }

    public void UpdateTray()
    {
        if (owner.IsDisposed) return;
        if (owner.InvokeRequired)
        {
            owner.BeginInvoke(UpdateTray);
            return;
        }
        // O ícone some quando não haveria nada para rodar.
        tray.Visible = service.HasActive || Hidden;
        var next = service.NextRunAt();
        var text = next is null
            ? "PuxaNF"
            : $"PuxaNF — próximo: {next.Value.ToOffset(ScheduleCalculator.BrasiliaOffset):dd/MM HH:mm}";
        tray.Text = text.Length <= 63 ? text : text[..63];
    }

    public bool Hidden { get; set; }
    public bool HasActive => service.HasActive;

    public void Forget()
    {
        service.Forget();
        UpdateTray();
    }

    public async Task SyncAsync()
    {
        if (syncing || closing.IsCancellationRequested) return;
        syncing = true;
        try
        {
            await service.SyncAsync(closing);
        }
        catch (Exception error) when (
            error is ServerException or HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Se o servidor caiu, o próximo ciclo tenta de novo. Não atrapalha a tela.
        }
        finally
        {
            syncing = false;
        }
        UpdateTray();
    }

    private async Task RunTickAsync()
    {
        if (ticking || closing.IsCancellationRequested) return;
        ticking = true;
        try
        {
            await Task.Run(() => service.TickAsync(closing));
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException)
        {
            // A aplicação está fechando.
        }
        catch (Exception)
        {
            // Uma pasta perdida ou um servidor fora não para os demais ciclos.
        }
        finally
        {
            ticking = false;
        }
        UpdateTray();
    }

    // Chega de qualquer thread: o agendador roda numa thread de fundo.
    private void OnNotice(ScheduleNotice notice)
    {
        if (owner.IsDisposed) return;
        if (owner.InvokeRequired)
        {
            owner.BeginInvoke(() => OnNotice(notice));
            return;
        }
        tray.Visible = true;
        tray.ShowBalloonTip(
            10000,
            notice.Title,
            notice.Text.Length <= 250 ? notice.Text : notice.Text[..250],
            notice.IsError ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    // Uma vez só: avisar o tempo todo irrita quem fechou o X de propósito.
    public void TellStillRunning()
    {
        if (toldHidden) return;
        toldHidden = true;
        tray.Visible = true;
        tray.ShowBalloonTip(
            8000,
            "PuxaNF continua aberto",
            "Ele fica na bandeja do Windows para rodar seus agendamentos. Para sair de vez, use o ícone da bandeja.",
            ToolTipIcon.Info);
    }

    public void Dispose()
    {
        tick.Stop();
        sync.Stop();
        tray.Visible = false;
        tray.Dispose();
        tick.Dispose();
        sync.Dispose();
    }

    // A API da tela pode mudar depois que o agendador é criado. Por isso o agendador recebe um
    // adaptador que procura a versão atual a cada chamada.
    private sealed class LateApi(Func<ServerApi?> api) : IScheduleApi
    {
        private ServerApi Current => api() ?? throw new ServerException("sessao_expirada", 401);

        public Task<ScheduleList> GetSchedulesAsync(CancellationToken cancellation) =>
            Current.GetSchedulesAsync(cancellation);
        public Task ReportScheduleAsync(string scheduleId, string status, string? code, long? runId, DateTimeOffset at, CancellationToken cancellation) =>
            Current.ReportScheduleAsync(scheduleId, status, code, runId, at, cancellation);
    }

    // Avisa a tela no começo e no fim de cada agendamento; os avisos saem pela thread da janela.
    private sealed class LateExecutor(
        Func<ServerApi?> api, Func<RunCoordinator?> coordinator, Func<string?> folder,
        IProgress<RunProgress> progress, Control owner, Action started, Action ended) : IScheduleExecutor
    {
        private ServerApi Current => api() ?? throw new ServerException("sessao_expirada", 401);
        private RunCoordinator CurrentCoordinator => coordinator() ?? throw new ServerException("sessao_expirada", 401);
        public bool Busy => coordinator()?.Busy ?? false;

        public async Task<ScheduleRunResult> RunAsync(ScheduleDef schedule, DateTimeOffset when, CancellationToken cancellation)
        {
            var server = Current;
            var runCoordinator = CurrentCoordinator;
            if (!owner.IsDisposed) owner.BeginInvoke(started);
            try
            {
                var runner = new ScheduleRunner(server, runCoordinator, folder, progress);
                return await runner.RunAsync(schedule, when, cancellation);
            }
            finally
            {
                if (!owner.IsDisposed) owner.BeginInvoke(ended);
            }
        }
    }

    private sealed class UiProgress(Control owner, Action<RunProgress> handler) : IProgress<RunProgress>
    {
        public void Report(RunProgress value)
        {
            if (owner.IsDisposed || !owner.IsHandleCreated) return;
            try { owner.BeginInvoke(() => handler(value)); }
            catch (InvalidOperationException) { }
        }
    }
}
