using System.Drawing;
using IxraNex.Core.Consolidation;

namespace IxraNex.App;

/// <summary>Oferece trazer as pastas de versões antigas (Ano\Mês\Empresa e Períodos\Empresa)
/// para o formato atual, uma pasta por empresa. Nada é apagado: as pastas só mudam de lugar.</summary>
internal static class FolderReorganizer
{
    private const string Caption = "PuxaNF — reorganizar pastas";

    /// <summary>Com <paramref name="once"/> (a oferta automática, uma vez por sessão), não
    /// havendo o que mover, fica em silêncio; pedida pelo usuário, diz que não há nada a fazer.</summary>
    public static async Task OfferAsync(IWin32Window owner, string? root, IReadOnlyList<Company> companies, bool once)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            if (!once) { Tell(owner, "Escolha primeiro a pasta das notas."); }
            return;
        }

        MigrationPlan plan;
        try
        {
            // Numa pasta de rede, listar as subpastas pode demorar: fora da thread da tela.
            var needed = await Task.Run(() => FolderMigration.NeedsAttention(root));
            plan = needed
                ? await Task.Run(() => FolderMigration.Plan(root, companies))
                : new MigrationPlan(Array.Empty<MigrationMove>(), Array.Empty<MigrationConflict>(), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (!once) { Warn(owner, "Não foi possível ler a pasta das notas agora. Confira se ela está acessível e tente de novo."); }
            return;
        }

        if (plan.Moves.Count == 0)
        {
            if (once) { return; }
            var left = plan.Conflicts.Count == 0
                ? ""
                : $"\n\n{plan.Conflicts.Count} pasta(s) antiga(s) continuam onde estão:\n{Problems(plan.Conflicts)}";
            Tell(owner, $"Nada para reorganizar em:\n{root}{left}");
            return;
        }

        var conflicts = plan.Conflicts.Count == 0
            ? ""
            : $"\n\n{plan.Conflicts.Count} pasta(s) não podem ser movidas e ficam onde estão:\n{Problems(plan.Conflicts)}";
        var network = plan.NetworkFolder
            ? "\n\nA pasta fica na rede: mantenha a conexão durante a reorganização e peça para ninguém abrir essas pastas em outro computador até terminar."
            : "";
        var body = "Há pastas de uma versão anterior do PuxaNF em:\n" + root +
            $"\n\nReorganizar agora? {plan.Moves.Count} pasta(s) serão movidas para a pasta de cada empresa (Empresa\\Ano\\Mês e Empresa\\Períodos). Nada é apagado." +
            conflicts + network;
        if (MessageBox.Show(owner, body, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        MigrationOutcome outcome;
        try
        {
            outcome = await MoveWithProgressAsync(owner, root, plan);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Warn(owner, "A reorganização parou: a pasta das notas não aceitou a gravação. O que já foi movido fica no lugar novo e o PuxaNF continua de onde parou na próxima vez.");
            return;
        }

        var text = $"Reorganização concluída: {outcome.Moved} pasta(s) movida(s).";
        if (outcome.AlreadyDone > 0) { text += $"\n{outcome.AlreadyDone} já estavam no lugar novo."; }
        if (outcome.Problems.Count > 0)
        {
            text += $"\n\n{outcome.Problems.Count} pasta(s) ficaram onde estavam:\n{Problems(outcome.Problems)}";
        }
        MessageBox.Show(owner, text, Caption, MessageBoxButtons.OK,
            outcome.Problems.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>Move as pastas fora da thread da tela, com uma janela de andamento que não fecha
    /// no meio: a mudança não tem como ser interrompida com segurança.</summary>
    private static Task<MigrationOutcome> MoveWithProgressAsync(IWin32Window owner, string root, MigrationPlan plan)
    {
        var done = new TaskCompletionSource<MigrationOutcome>();
        var finished = false;
        using var window = new Form
        {
            Text = Caption, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ControlBox = false, ShowInTaskbar = false,
            ClientSize = new Size(440, 110), Padding = new Padding(16),
        };
        var label = new Label
        {
            Text = "Preparando…", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10),
        };
        var bar = new ProgressBar { Dock = DockStyle.Top, Height = 22, Maximum = Math.Max(1, plan.Moves.Count) };
        var note = new Label
        {
            Text = "Não desligue o computador até terminar.", Tag = "muted", Dock = DockStyle.Top, Height = 30,
            Font = new Font("Segoe UI", 9), TextAlign = ContentAlignment.BottomLeft,
        };
        window.Controls.AddRange(new Control[] { note, bar, label });
        window.FormClosing += (_, e) => { if (!finished) { e.Cancel = true; } };

        IProgress<(int index, int total)> progress = new Progress<(int index, int total)>(p =>
        {
            label.Text = $"Movendo pasta {p.index} de {p.total}…";
            bar.Value = Math.Min(p.index, bar.Maximum);
        });
        window.Shown += async (_, _) =>
        {
            try
            {
                done.SetResult(await Task.Run(() =>
                    FolderMigration.Run(root, plan, (index, total) => progress.Report((index, total)))));
            }
            catch (Exception ex) { done.SetException(ex); }
            finished = true;
            window.Close();
        };
        // Mesmo tema da janela que pediu a reorganização.
        AppTheme.Apply(window, owner is Control parent && parent.BackColor.GetBrightness() < 0.5f);
        window.ShowDialog(owner);
        return done.Task;
    }

    private static string Problems(IReadOnlyList<MigrationConflict> problems)
    {
        var shown = problems.Take(8).Select(p => $"• {p.Source}: {Reason(p.Reason)}");
        var more = problems.Count > 8 ? $"\n… e mais {problems.Count - 8}" : "";
        return string.Join("\n", shown) + more;
    }

    private static string Reason(string code) => code switch
    {
        "empresa_nao_identificada" => "não foi possível saber de qual empresa do escritório é",
        "destino_existe" => "a pasta da empresa já tem esse mês",
        "mes_invalido" => "o nome do mês não é válido",
        "bloqueada" => "a pasta está aberta em outro programa ou sem permissão",
        _ => code,
    };

    private static void Tell(IWin32Window owner, string text) =>
        MessageBox.Show(owner, text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);

    private static void Warn(IWin32Window owner, string text) =>
        MessageBox.Show(owner, text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
