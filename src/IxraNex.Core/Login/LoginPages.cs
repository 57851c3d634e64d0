/*
 * Builds the HTML pages that the loopback receiver sends back to the browser tab after the login
 * callback: success, a recognised failure, or a malformed or unexpected request. Each public
 * method fills the same Page template with a kind that picks the card's colour class, an icon and
 * three texts, and every text is escaped before it reaches the markup. Failure swaps any reason
 * outside LoopbackReceiver.KnownErrors for login_invalido before turning it into a user message,
 * so a value from the query string is never shown as is. ContentSecurityPolicy goes out as a
 * header with each page from RespondAsync.
 */
using IxraNex.Core.Client;

namespace IxraNex.Core.Login;

/// <summary>
/// Páginas locais do login, servidas pelo receptor de loopback.
/// </summary>
public static class LoginPages
{
    /// <summary>
    /// Política de conteúdo de toda página local: só estilo embutido e imagens data;
    /// nada mais carrega nem executa.
    /// </summary>
    public const string ContentSecurityPolicy =
        "default-src 'none'; style-src 'unsafe-inline'; img-src data:";

    /// <summary>Página mostrada depois do login concluído</summary>
    public static string Success() => Page(
        kind: "ok", icon: Check,
        title: "Login concluído",
        message: "Tudo certo com a sua conta.",
        next: "Você já pode fechar esta aba e voltar ao PuxaNF.");

    /// <summary>Página de tentativa recusada, com a mensagem do motivo</summary>
    public static string Failure(string reasonCode) => Page(
        kind: "warn", icon: Alert,
        title: "Não foi possível entrar",
        message: UserMessages.ForLogin(LoopbackReceiver.KnownErrors.Contains(reasonCode)
            ? reasonCode : "login_invalido"),
        next: "Feche esta aba e volte ao PuxaNF para tentar de novo.");

    /// <summary>Página de pedido inválido (requisição fora do formato)</summary>
    public static string Generic(string message) => Page(
        kind: "warn", icon: Alert,
        title: "Pedido inválido",
        message: message,
        next: "Feche esta aba e volte ao PuxaNF.");

    /// <summary>
    /// The ampersand must be replaced first, or the ampersands in entities added by later
    /// replacements would be escaped again: "a&lt;b" gives "a&amp;lt;b", not "a&amp;amp;lt;b".
    /// Escaping both quote marks keeps a text from ending a quoted attribute value.
    /// </summary>
    private static string Esc(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>
    /// Only title, message and next are escaped; kind and icon go in raw, so they must stay fixed
    /// class names and the icon constants. With a single $, any brace written in this template is
    /// read as an interpolation hole, so the CSS, which is full of braces, comes in through the
    /// Style constant.
    /// </summary>
    private static string Page(string kind, string icon, string title, string message, string next) =>
        $"""
        <!doctype html><html lang="pt-BR"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
        <meta name="color-scheme" content="light dark"><title>PuxaNF</title><style>{Style}</style></head>
        <body><main><div class="brand">{Logo}<span>Puxa<b>NF</b></span></div>
        <section class="card {kind}"><div class="mark">{icon}</div><h1>{Esc(title)}</h1><p>{Esc(message)}</p>
        <div class="next">{Esc(next)}</div></section>
        <small>Seus certificados e as notas ficam só no seu computador.</small></main></body></html>
        """;

    /// <summary>
    /// The logo is inline SVG markup, not an image loaded from a URL, because the policy's
    /// default-src 'none' would block any external load.
    /// </summary>
    private const string Logo = """
        <svg width="44" height="44" viewBox="0 0 48 48" aria-hidden="true"><rect width="48" height="48" rx="11" fill="#4565E0"/><path transform="translate(7.2 7.2) scale(.7)" d="M12 4h17l11 11v25a4 4 0 0 1-4 4H12a4 4 0 0 1-4-4V8a4 4 0 0 1 4-4z" fill="#fff"/><path transform="translate(7.2 7.2) scale(.7)" d="M24 18v15M17 26.5l7 7 7-7" fill="none" stroke="#2340B5" stroke-width="4.5" stroke-linecap="round" stroke-linejoin="round"/></svg>
        """;

    /// <summary>
    /// Success pages use this icon; its stroke is currentColor, so the green comes from the .ok
    /// .mark rule in Style.
    /// </summary>
    private const string Check = """
        <svg width="34" height="34" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2.2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true"><path d="M5 12.5l4.5 4.5L19 7.5"/></svg>
        """;

    /// <summary>
    /// Failure and Generic pages use this icon, coloured through currentColor by the .warn .mark
    /// rule.
    /// </summary>
    private const string Alert = """
        <svg width="34" height="34" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true"><path d="M12 4l9 15.5H3L12 4zM12 10v4.5M12 17.2v.1"/></svg>
        """;

    /// <summary>
    /// The light palette is set as custom properties on :root, and the prefers-color-scheme: dark
    /// query overrides the same names, so the page follows the system theme with no script. This
    /// style block is allowed by style-src 'unsafe-inline' in the policy.
    /// </summary>
    private const string Style = """
        :root{--bg:#F6F4EF;--surface:#fff;--line:#E3DFD5;--text:#121A33;--muted:#5A6075;--ok-bg:#E3F2EA;--ok-fg:#145E3C;--warn-bg:#FBEFD5;--warn-fg:#80530A;--brand:#2340B5}
        @media (prefers-color-scheme:dark){:root{--bg:#0E1322;--surface:#161D31;--line:#2A3350;--text:#E9EBF2;--muted:#A3AAC0;--ok-bg:#12352A;--ok-fg:#7FE0B0;--warn-bg:#3A2C0E;--warn-fg:#F5C66B;--brand:#8EA2F5}}
        *{box-sizing:border-box}
        body{margin:0;min-height:100vh;display:grid;place-items:center;padding:20px;background:var(--bg);color:var(--text);font:15px/1.55 "Segoe UI Variable Text","Segoe UI",system-ui,sans-serif}
        main{width:100%;max-width:460px;text-align:center}
        .brand{display:inline-flex;align-items:center;gap:10px;font-size:22px;font-weight:700;letter-spacing:-.01em;margin-bottom:18px}
        .brand b{color:var(--brand)}
        .card{background:var(--surface);border:1px solid var(--line);border-radius:14px;padding:34px 30px;box-shadow:0 1px 2px rgba(18,26,51,.06),0 6px 20px rgba(18,26,51,.06)}
        .mark{display:grid;place-items:center;width:68px;height:68px;border-radius:50%;margin:0 auto 16px}
        .ok .mark{background:var(--ok-bg);color:var(--ok-fg)}
        .warn .mark{background:var(--warn-bg);color:var(--warn-fg)}
        h1{margin:0 0 8px;font-size:23px;line-height:1.25;letter-spacing:-.01em}
        p{margin:0 0 10px;color:var(--muted)}
        .next{margin-top:18px;padding:12px 14px;border-radius:10px;background:var(--bg);color:var(--text);font-weight:600}
        small{display:block;margin-top:16px;color:var(--muted);font-size:12.5px}
        """;
}
