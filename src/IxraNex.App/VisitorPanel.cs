using System.Drawing;
using System.Security.Cryptography;
using IxraNex.Core;
using IxraNex.Core.Client;

namespace IxraNex.App;

/// <summary>
/// Painel de quem ainda não entrou: a coluna com a marca, o botão Entrar, o andamento do
/// login e os atalhos do aplicativo. Os atalhos que precisam de conta pedem a entrada com
/// o destino (<see cref="LoginRequested"/>); os que não precisam funcionam na hora. Ao
/// lado fica a lista dos certificados deste computador (<see cref="Certificates"/>), que
/// a janela encaixa por conta própria e que aparece e some junto com o painel.
/// </summary>
internal sealed class VisitorPanel : Panel
{
    private readonly Button _reopen;
    private readonly Label _failure;
    private readonly LinkLabel _signUp;

    /// <summary>Entrar pedido por um botão; leva o caminho do aplicativo para onde seguir
    /// depois do login, ou null para a tela inicial.</summary>
    public event Action<string?>? LoginRequested;
    public event Action? SignUpRequested;
    public event Action? ThisComputerRequested;
    public event Action? ImportXmlRequested;

    /// <summary>"Abrir o navegador de novo" durante a espera do login.</summary>
    public event Action? RestartLoginRequested;

    public Label Status { get; }
    public Button SignInButton { get; }
    public CertificateList Certificates { get; }

    public VisitorPanel(ICertificateSource certificates)
    {
        Dock = DockStyle.Left;
        Width = 360;
        Tag = "surface";
        Visible = false;
        Padding = new Padding(28, 24, 20, 16);

        _failure = new Label
        {
            AutoSize = true, MaximumSize = new Size(300, 0), Tag = "warn", Visible = false,
            Font = new Font("Segoe UI Semibold", 9.5f), Margin = new Padding(0, 4, 0, 4),
        };
        SignInButton = new Button
        {
            Text = "Entrar", Width = 300, Height = 40, Tag = "primary", Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 10.5f), Margin = new Padding(0, 16, 0, 8),
        };
        SignInButton.Click += (_, _) =>
        {
            _failure.Visible = false;
            LoginRequested?.Invoke(null);
        };
        _reopen = new Button
        {
            Text = "Abrir o navegador de novo", Width = 300, Height = 34, Visible = false, Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 0, 8),
        };
        _reopen.Click += (_, _) => RestartLoginRequested?.Invoke();
        Status = new Label
        {
            AutoSize = true, MaximumSize = new Size(300, 0), Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(0, 4, 0, 4),
        };
        _signUp = Link("Ainda não tem conta? Criar conta", () =>
        {
            _failure.Visible = false;
            SignUpRequested?.Invoke();
        });

        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
        };
        column.Controls.AddRange(new Control[]
        {
            new BrandMark { AutoSize = true },
            new Label
            {
                Text = "Entre para puxar as NFS-e das empresas do escritório", AutoSize = true,
                MaximumSize = new Size(300, 0), Font = new Font("Segoe UI Semibold", 12),
            },
            new Label
            {
                Text = "O login abre no navegador (Google ou e-mail). Depois, o PuxaNF mostra as empresas que este computador pode puxar.",
                Tag = "muted", AutoSize = true, MaximumSize = new Size(300, 0), Font = new Font("Segoe UI", 9.5f),
                Margin = new Padding(0, 6, 0, 0),
            },
            SignInButton, _reopen, Status, _failure, _signUp,
            Section("Com a conta"),
            Link("Puxar notas", () => LoginRequested?.Invoke("/app/")),
            Link("Histórico", () => LoginRequested?.Invoke("/app/historico")),
            Link("Empresas", () => LoginRequested?.Invoke("/app/empresas")),
            Link("Configurações", () => LoginRequested?.Invoke("/app/configuracoes")),
            Section("Sem entrar"),
            Link("Este computador", () => ThisComputerRequested?.Invoke()),
            Link("Importar XMLs de notas", () => ImportXmlRequested?.Invoke()),
        });
        Controls.Add(column);

        Certificates = new CertificateList(certificates) { Visible = false };
        // A lista fica fora do painel, mas aparece e some com ele.
        VisibleChanged += (_, _) =>
        {
            Certificates.Visible = Visible;
            if (Visible) { Certificates.Reload(); }
        };
    }

    /// <summary>Durante a espera do login no navegador, o botão Entrar vira "Cancelar
    /// login" e aparece "Abrir o navegador de novo".</summary>
    public void SetWaiting(bool waiting)
    {
        SignInButton.Text = waiting ? "Cancelar login" : "Entrar";
        _reopen.Visible = waiting;
        _signUp.Enabled = !waiting;
    }

    /// <summary>Mostra por que a última tentativa não entrou; null apaga o aviso.</summary>
    public void ShowFailure(string? message)
    {
        Status.Text = "";
        _failure.Text = message ?? "";
        _failure.Visible = !string.IsNullOrEmpty(message);
    }

    /// <summary>Lê de novo os certificados deste computador.</summary>
    public void Reload() => Certificates.Reload();

    private static Label Section(string text) => new()
    {
        Text = text, Tag = "muted", AutoSize = true, Font = new Font("Segoe UI Semibold", 9),
        Margin = new Padding(0, 22, 0, 4),
    };

    private static LinkLabel Link(string text, Action click)
    {
        var link = new LinkLabel
        {
            Text = text, AutoSize = true, Font = new Font("Segoe UI", 10), LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 3, 0, 3),
        };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    /// <summary>
    /// Os certificados e-CNPJ deste computador e o que cada um permite, do jeito que o
    /// inventário os informa ao portal (<see cref="InventoryReporter.StatusOf"/>).
    /// </summary>
    internal sealed class CertificateList : Panel
    {
        private readonly ICertificateSource _source;
        private readonly ListView _list;
        private readonly Label _empty;
        private int _attempts;

        public CertificateList(ICertificateSource source)
        {
            _source = source;
            Dock = DockStyle.Fill;
            Height = 210;
            Padding = new Padding(24, 18, 24, 14);
            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f),
            };
            _list.Columns.Add("Empresa", 280);
            _list.Columns.Add("CNPJ", 150);
            _list.Columns.Add("Válido até", 95);
            _list.Columns.Add("O que permite", 260);
            _list.Resize += (_, _) => FitLastColumn();
            _empty = new Label
            {
                Dock = DockStyle.Top, Height = 28, Tag = "muted", Visible = false, Font = new Font("Segoe UI", 9.5f),
            };
            Controls.Add(_list);
            Controls.Add(_empty);
            Controls.Add(new Label
            {
                Text = "Estes certificados ficam só neste computador; o PuxaNF usa cada um para puxar as notas da empresa dele.",
                Dock = DockStyle.Top, Height = 26, Tag = "muted", Font = new Font("Segoe UI", 9.5f),
            });
            Controls.Add(new Label
            {
                Text = "Certificados deste computador", Dock = DockStyle.Top, Height = 30,
                Font = new Font("Segoe UI Semibold", 12),
            });
        }

        /// <summary>Sem a demonstração, a lista ocupa o resto da janela; com ela, uma faixa
        /// embaixo.</summary>
        public void SetFillsWindow(bool fills) => Dock = fills ? DockStyle.Fill : DockStyle.Bottom;

        /// <summary>Relê a lista fora da thread da janela: a sondagem das chaves pode demorar.</summary>
        public async void Reload()
        {
            var attempt = ++_attempts;
            List<ListViewItem> rows;
            string? problem = null;
            try
            {
                rows = await Task.Run(() => _source.List()
                    .Where(c => c.IsECnpj)
                    .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(c => new ListViewItem(new[]
                    {
                        c.Name, Cnpj.Format(c.Cnpj), c.ValidUntil.ToLocalTime().ToString("dd/MM/yyyy"),
                        Describe(InventoryReporter.StatusOf(c, _source)),
                    }))
                    .ToList());
            }
            catch (CryptographicException)
            {
                rows = [];
                problem = "Não foi possível ler os certificados do Windows agora.";
            }
            // Só a leitura mais recente vale; a janela pode ter fechado no meio.
            if (attempt != _attempts || IsDisposed) { return; }
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Items.AddRange(rows.ToArray());
            _list.EndUpdate();
            FitLastColumn();
            _empty.Text = problem ?? "Nenhum certificado e-CNPJ instalado neste computador.";
            _empty.Visible = rows.Count == 0;
        }

        private static string Describe(string status) => status switch
        {
            "ok" => "Puxa as notas sem pedir nada",
            "exige_confirmacao" => "Pede confirmação do Windows a cada uso",
            "chave_indisponivel" => "Sem a chave privada: não puxa notas",
            "vencido" => "Vencido",
            "ainda_nao_valido" => "Ainda não começou a valer",
            _ => "Não é um e-CNPJ A1 ICP-Brasil",
        };

        private void FitLastColumn()
        {
            var used = _list.Columns.Cast<ColumnHeader>().Take(3).Sum(c => c.Width);
            _list.Columns[3].Width = Math.Max(200, _list.ClientSize.Width - used);
        }
    }
}
