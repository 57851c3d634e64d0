using System.Drawing;
using IxraNex.Core.Consolidation;

namespace IxraNex.App;

/// <summary>
/// Andamento da importação de XMLs: a etapa, quanto dela já foi e o botão que cancela.
/// Fecha quando a importação termina (<see cref="Finish"/>), de qualquer jeito que termine.
/// </summary>
internal sealed class ImportProgressForm : Form
{
    private readonly CancellationTokenSource _cancel;
    private readonly Label _text;
    private readonly ProgressBar _bar;
    private readonly Button _stop;
    private bool _finished;

    public ImportProgressForm(CancellationTokenSource cancel)
    {
        _cancel = cancel;
        Text = "PuxaNF — importar XML";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // Without a control box there is no X; only Cancelar or Finish ends the dialog.
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 140);
        Font = new Font("Segoe UI", 9.5f);
        _text = new Label { Text = "Preparando a importação…", Location = new Point(20, 18), Size = new Size(420, 24) };
        _bar = new ProgressBar { Location = new Point(20, 50), Size = new Size(420, 20), Style = ProgressBarStyle.Marquee };
        _stop = new Button { Text = "Cancelar", Location = new Point(320, 92), Size = new Size(120, 32) };
        _stop.Click += (_, _) =>
        {
            // Disabled after the first click, so the token is cancelled once and the text stays on
            // "Cancelando".
            _stop.Enabled = false;
            _text.Text = "Cancelando a importação…";
            _bar.Style = ProgressBarStyle.Marquee;
            _cancel.Cancel();
        };
        Controls.AddRange(new Control[] { _text, _bar, _stop });
    }

    /// <summary>Mostra a etapa: leitura e PDFs contam feitos/total; a planilha não tem total.</summary>
    public void Update(ImportProgress progress)
    {
        // A Progress posts asynchronously, so reports can arrive after the dialog is disposed.
        // Once Cancel was pressed, late reports are dropped so they don't replace the "Cancelando"
        // text and marquee.
        if (IsDisposed || _cancel.IsCancellationRequested) { return; }
        switch (progress.Phase)
        {
            case ImportPhase.Reading:
                _text.Text = $"Lendo as notas: {progress.Done} de {progress.Total} arquivo(s)";
                Count(progress);
                break;
            case ImportPhase.Pdfs:
                _text.Text = $"Gerando os PDFs: {progress.Done} de {progress.Total}";
                Count(progress);
                break;
            default:
                _text.Text = "Gravando a planilha…";
                _bar.Style = ProgressBarStyle.Marquee;
                break;
        }
    }

    private void Count(ImportProgress progress)
    {
        _bar.Style = ProgressBarStyle.Continuous;
        // A Total of zero still gives Maximum 1, which keeps the bar valid and empty. Clamp keeps
        // Value within 0..Maximum, because ProgressBar rejects values outside that range; Done 7
        // with Total 5 shows 5.
        _bar.Maximum = Math.Max(1, progress.Total);
        _bar.Value = Math.Clamp(progress.Done, 0, _bar.Maximum);
    }

    /// <summary>A importação acabou (ou foi cancelada): fecha a janela.</summary>
    public void Finish()
    {
        // The flag is set before the Visible check. If the import ends before ShowDialog has shown
        // the window, Close is skipped here and OnShown closes it instead.
        _finished = true;
        if (Visible) { Close(); }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Mesmo tema da janela que a abriu.
        if (Owner is not null) { AppTheme.Apply(this, Owner.BackColor.GetBrightness() < 0.5f); }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Terminou antes de a janela aparecer.
        if (_finished) { Close(); }
    }
}
