using Velopack;

namespace IxraNex.App;

/// <summary>
/// Atualização pelo feed do portal (<c>{servidor}/updates</c>) com o Velopack, só numa
/// cópia instalada. Baixa em segundo plano e só instala quando não há execução em
/// andamento: o relógio confere de novo a cada minuto. Com a janela à vista, pergunta
/// antes de reiniciar (se a resposta for não, a versão entra sozinha na próxima abertura);
/// na bandeja, reinicia na bandeja para os agendamentos seguirem.
/// </summary>
internal sealed class AppUpdater : IDisposable
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private readonly Form _owner;
    private readonly Func<bool> _busy;
    private readonly string _log;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 60000 };
    private UpdateManager? _manager;
    private VelopackAsset? _downloaded;
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;
    private bool _working;
    private bool _asked;

    public AppUpdater(Form owner, Func<bool> busy, string dataFolder)
    {
        _owner = owner;
        _busy = busy;
        // Falha de atualização não aparece na tela; a última fica anotada na pasta de dados.
        _log = Path.Combine(dataFolder, "atualizacao.log");
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        try
        {
            _manager = new UpdateManager(AppConfig.Server() + "/updates");
            // Rodando da pasta de compilação ou de uma cópia solta: não há o que atualizar.
            if (!_manager.IsInstalled) { _manager = null; return; }
        }
        catch (Exception ex)
        {
            Note(ex);
            return;
        }
        _timer.Start();
        _ = TickAsync();
    }

    private async Task TickAsync()
    {
        if (_working || _manager is null) { return; }
        _working = true;
        try
        {
            if (_downloaded is null && DateTimeOffset.UtcNow - _lastCheck >= CheckEvery)
            {
                _lastCheck = DateTimeOffset.UtcNow;
                var update = await _manager.CheckForUpdatesAsync();
                if (update is not null)
                {
                    await _manager.DownloadUpdatesAsync(update);
                    _downloaded = update.TargetFullRelease;
                }
            }
            if (_downloaded is not null && !_busy()) { Apply(_manager, _downloaded); }
        }
        catch (Exception ex)
        {
            // Sem rede ou feed com problema: tenta de novo no próximo ciclo.
            Note(ex);
        }
        finally { _working = false; }
    }

    private void Apply(UpdateManager manager, VelopackAsset release)
    {
        var hidden = !_owner.Visible;
        if (!hidden)
        {
            if (_asked) { return; }
            _asked = true;
            var answer = MessageBox.Show(_owner,
                $"A versão {release.Version} do PuxaNF já foi baixada. Reiniciar agora para instalar?\n\n" +
                "Se preferir deixar para depois, ela entra sozinha na próxima vez que o PuxaNF abrir.",
                "PuxaNF — atualização", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            // Uma execução pode ter começado enquanto a pergunta estava aberta.
            if (answer != DialogResult.Yes) { return; }
            if (_busy()) { _asked = false; return; }
        }
        // O atualizador espera o aplicativo sair; a saída normal grava o tamanho da janela.
        manager.WaitExitThenApplyUpdates(release, silent: true, restart: true,
            restartArgs: hidden ? ["--bandeja"] : []);
        _timer.Stop();
        Application.Exit();
    }

    private void Note(Exception error)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_log)!);
            File.WriteAllText(_log, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {error.GetType().Name}: {error.Message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
