// Stand-in for the office's portal server (the product's backend, not in this repository): the web
// dashboard's pages, plain HTML just enough for the agent's navigations to complete and for a person
// on Windows to post each bridge action of BridgeGuard through window.chrome.webview.postMessage.
using System.Net;
using System.Text;

namespace IxraNex.Stubs;

internal static class PortalPages
{
    public const string Css = """
        body{margin:0;padding:24px;font:15px/1.5 "Segoe UI",system-ui,sans-serif;background:#F6F4EF;color:#121A33}
        main{max-width:860px;margin:0 auto}
        section{background:#fff;border:1px solid #E3DFD5;border-radius:10px;padding:14px 18px;margin:14px 0}
        h1{font-size:22px;margin:0 0 4px}h2{font-size:17px;margin:0 0 8px}
        button{margin:3px 6px 3px 0;padding:6px 12px;border-radius:6px;border:1px solid #2340B5;background:#fff;color:#2340B5;cursor:pointer}
        input[type=number]{width:80px}
        .muted{color:#5A6075}
        #registro{font-family:Consolas,monospace;font-size:13px}
        @media (prefers-color-scheme:dark){body{background:#0E1322;color:#E9EBF2}section{background:#161D31;border-color:#2A3350}.muted{color:#A3AAC0}}
        """;

    // A ponte: a página manda texto JSON {action, args}; o aplicativo responde pelo mesmo canal.
    private const string Bridge = """
        <script>
        function registrar(texto) {
          var lista = document.getElementById('registro');
          if (!lista) return;
          var item = document.createElement('li');
          item.textContent = texto;
          lista.insertBefore(item, lista.firstChild);
        }
        function enviar(action, args) {
          var mensagem = args === undefined ? { action: action } : { action: action, args: args };
          var ponte = window.chrome && window.chrome.webview;
          if (!ponte) { registrar('Fora do PuxaNF, nada enviado: ' + JSON.stringify(mensagem)); return; }
          ponte.postMessage(JSON.stringify(mensagem));
          registrar('→ ' + JSON.stringify(mensagem));
        }
        if (window.chrome && window.chrome.webview) {
          window.chrome.webview.addEventListener('message', function (e) {
            registrar('← ' + (typeof e.data === 'string' ? e.data : JSON.stringify(e.data)));
          });
        }
        function valor(id) { return document.getElementById(id).value; }
        function baixar() {
          var empresas = Array.prototype.map.call(
            document.querySelectorAll('input[name=empresa]:checked'), function (c) { return c.value; });
          var args = { empresas: empresas, ano: +valor('ano'), mes: +valor('mes') };
          if (valor('anoFim') || valor('mesFim')) { args.anoFim = +valor('anoFim'); args.mesFim = +valor('mesFim'); }
          enviar('baixar', args);
        }
        function tema() { enviar('definirTema', { tema: valor('tema') }); }
        </script>
        """;

    private const string Theme = """
        <label>Tema <select id="tema"><option value="sistema">sistema</option><option value="claro">claro</option>
        <option value="escuro">escuro</option></select></label> <button onclick="tema()">Definir tema</button>
        """;

    private const string Log = """
        <section id="andamento"><h2>Andamento e respostas do aplicativo</h2><ul id="registro"></ul></section>
        """;

    public static string Dashboard(string page, string office, string email, string computer,
        IReadOnlyList<PortalCompany> ready, IReadOnlyList<PortalRun> runs)
    {
        var previous = DateTime.Today.AddMonths(-1);
        var body = new StringBuilder();
        body.Append($"""
            <h1>{E(office)}</h1><p class="muted">{E(email)} · computador {E(computer)}{(page.Length > 0 ? " · " + E(page) : "")}</p>
            <section><h2>Puxar notas</h2>
            """);
        if (ready.Count == 0)
            body.Append("<p class=\"muted\">Nenhuma empresa pronta neste computador.</p>");
        foreach (var company in ready)
            body.Append($"""<label><input type="checkbox" name="empresa" value="{company.Id}"> {E(company.Name)} ({E(company.Cnpj)})</label><br>""");
        body.Append($"""
            <p>Competência <input id="ano" type="number" value="{previous.Year}"> / <input id="mes" type="number" value="{previous.Month}">
            até (opcional) <input id="anoFim" type="number"> / <input id="mesFim" type="number"></p>
            <button onclick="baixar()">Baixar</button><button onclick="enviar('cancelar')">Cancelar</button></section>
            <section><h2>Execuções deste computador</h2>
            """);
        if (runs.Count == 0)
            body.Append("<p class=\"muted\">Nenhuma execução ainda.</p>");
        foreach (var run in runs)
        {
            body.Append($"<p>Execução {run.Id} · {run.Month:00}/{run.Year} · {E(run.Status ?? "em andamento")}</p><ul>");
            foreach (var item in run.Items)
            {
                var status = run.CompanyResults.TryGetValue(item.CompanyId, out var result)
                    && result.TryGetProperty("status", out var s) ? s.GetString() : item.Status;
                body.Append($"<li>{E(item.Name)}: {E(status ?? "")} <button onclick=\"enviar('abrirPasta', "
                    + $"{{execucao: '{run.Id}', empresa: '{item.CompanyId}'}})\">Abrir pasta</button></li>");
            }
            body.Append("</ul>");
        }
        body.Append($"""
            </section>
            <section><h2>Este computador</h2>
            <button onclick="enviar('atualizarCertificados')">Atualizar certificados</button>
            <button onclick="enviar('abrirTelaDoComputador')">Abrir a tela do computador</button>
            <button onclick="enviar('importarXml')">Importar XML</button>
            <button onclick="enviar('renovarAcesso')">Renovar acesso</button>
            <button onclick="enviar('sair')">Sair</button><br>{Theme}
            <p><a href="/app/agendamentos">Agendamentos</a></p></section>
            {Log}
            """);
        return Page("PuxaNF", body.ToString());
    }

    /// <summary>A demonstração: só as ações que o modo demonstração deixa passar.</summary>
    public static string Demo() => Page("PuxaNF — demonstração", $"""
        <h1>Demonstração do PuxaNF</h1>
        <p class="muted">Entre na sua conta para puxar as notas das empresas do escritório.</p>
        <section><button onclick="enviar('importarXml')">Importar XML</button>
        <button onclick="enviar('abrirTelaDoComputador')">Abrir a tela do computador</button>
        <button onclick="enviar('atualizarCertificados')">Atualizar certificados</button>
        <button onclick="enviar('renovarAcesso')">Renovar acesso</button><br>{Theme}</section>
        {Log}
        """);

    public static string Schedules(string office, PortalSchedules schedules, IReadOnlyList<PortalScheduleReport> reports)
    {
        var body = new StringBuilder($"""
            <h1>Agendamentos · {E(office)}</h1>
            <p class="muted">{(schedules.Enabled ? "Agendamentos ligados." : "Agendamentos desligados.")}</p><section><ul>
            """);
        foreach (var item in schedules.Items)
        {
            body.Append($"<li>{E(item.Name)} ({E(item.Recurrence)}, {E(item.RunTime)}, {(item.Active ? "ativo" : "inativo")})");
            foreach (var report in reports.Where(r => r.ScheduleId == item.Id))
                body.Append($"<br><span class=\"muted\">{DateTimeOffset.FromUnixTimeSeconds(report.At):dd/MM/yyyy HH:mm} UTC: {E(report.Status)} {E(report.Code)}</span>");
            body.Append("</li>");
        }
        body.Append("""
            </ul><button onclick="enviar('agendamentosAlterados')">Avisar o aplicativo que os agendamentos mudaram</button>
            <p><a href="/app/">Voltar</a></p></section>
            """);
        return Page("PuxaNF — agendamentos", body + Log);
    }

    public static string Expired() => Page("PuxaNF", $"""
        <h1>O acesso a esta página venceu</h1>
        <section><p>Peça ao aplicativo um acesso novo.</p><button onclick="enviar('renovarAcesso')">Renovar acesso</button></section>
        {Log}
        """);

    public static string SignUp() => Message("Contratar o PuxaNF",
        "Esta é a página de cadastro do escritório. O plano é do escritório: quem é o dono contrata aqui.");

    public static string Message(string title, string text) =>
        Page("PuxaNF", $"<h1>{E(title)}</h1><section><p>{E(text)}</p></section>");

    private static string Page(string title, string body) => $"""
        <!doctype html><html lang="pt-BR"><head><meta charset="utf-8"><title>{E(title)}</title>
        <link rel="stylesheet" href="/static/app.css">{Bridge}</head><body><main>{body}</main></body></html>
        """;

    private static string E(string text) => WebUtility.HtmlEncode(text);
}
