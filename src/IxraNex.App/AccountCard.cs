using System.Drawing;
using IxraNex.Core.Client;

namespace IxraNex.App;

/// <summary>
/// Cartão da conta na tela de entrada: um sinal pelo tipo do estado, o título, a
/// explicação em linguagem humana e, embaixo, as ações que a janela monta para ele.
/// </summary>
internal sealed class AccountCard : FlowLayoutPanel
{
    private readonly Label _mark = new()
    {
        AutoSize = true, Font = new Font("Segoe UI Symbol", 20), Margin = new Padding(0, 0, 0, 4),
    };
    private readonly Label _title = new()
    {
        AutoSize = true, MaximumSize = new Size(380, 0), Font = new Font("Segoe UI Semibold", 13.5f),
        Margin = new Padding(0, 0, 0, 6),
    };
    private readonly Label _body = new()
    {
        AutoSize = true, MaximumSize = new Size(380, 0), Font = new Font("Segoe UI", 10),
        Margin = new Padding(0, 0, 0, 14),
    };

    public AccountCard()
    {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20, 18, 20, 10);
        Tag = "surface";
    }

    /// <summary>Troca o conteúdo do cartão e o mostra. "info" leva o sinal na cor da
    /// marca; "wait" (aguardando alguém) e "error" (sem saída por aqui), na cor de aviso.</summary>
    public void ShowCard(StateCard card, IReadOnlyList<Control> actions)
    {
        SuspendLayout();
        // Sem Dispose: a janela reaproveita controles entre um cartão e outro (a caixa do
        // código do escritório).
        Controls.Clear();
        _mark.Text = card.Kind switch { "wait" => "⌛", "error" => "⚠", _ => "ℹ" };
        _mark.Tag = card.Kind is "wait" or "error" ? "warn" : "primary";
        _title.Text = card.Title;
        _body.Text = card.Body;
        Controls.Add(_mark);
        Controls.Add(_title);
        Controls.Add(_body);
        foreach (var action in actions) { Controls.Add(action); }
        Visible = true;
        ResumeLayout(true);
    }
}
