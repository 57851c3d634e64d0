using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxraNex.Core.Login;

/// <summary>Erro do login, sempre com um motivo da tabela do servidor</summary>
public sealed class LoginException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>Credenciais do login: o token que atesta a conta, a validade e o escopo</summary>
public sealed record LoginResult(string AccessToken, int ExpiresInSeconds, string Scope = "full");

/// <summary>
/// PKCE do login por navegador, RFC 7636.
/// Cada login gera um par novo: o challenge vai na URL de uso único e o verifier só vai
/// na troca do código — quem guarda o desafio não guarda a resposta.
/// </summary>
public static class Pkce
{
    /// <summary>Gera verifier e challenge</summary>
    public static (string Verifier, string Challenge) Generate()
    {
        // 32 random bytes give a 43-character verifier, the lower bound of the RFC 7636 length
        // range.
        var verifier = DpopSigner.Base64Url(RandomNumberGenerator.GetBytes(32));
        return (verifier, Challenge(verifier));
    }

    /// <summary>S256 do verifier: o que vai na URL de início e o servidor compara</summary>
    public static string Challenge(string verifier) =>
        DpopSigner.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
}

/// <summary>
/// Login pelo navegador: monta a URL de uso único e troca o código pelo token.
/// Quem abre o navegador é o chamador.
/// </summary>
public sealed class LoginClient(
    HttpClient http, string serverBaseUrl, DpopSigner signer, Func<Uri, Task> openBrowser, Func<DateTimeOffset>? clock = null)
{
    private readonly HttpClient _http = http;
    /// <summary>
    /// The server address is validated in the initializer, so a bad address fails at construction,
    /// before any login starts.
    /// </summary>
    private readonly string _server = ValidateServer(serverBaseUrl);
    private readonly DpopSigner _signer = signer;
    private readonly Func<Uri, Task> _openBrowser = openBrowser;
    /// <summary>
    /// Only the Unix seconds of this value are used, so the offset makes no difference.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>Endereço do servidor sem barra final; tem de ser https (localhost aceita http)</summary>
    public static string ValidateServer(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
        {
            throw new ArgumentException("Endereço do servidor inválido.", nameof(url));
        }

        // Only these two host names may use plain http.
        var loopback = uri.Host is "localhost" or "127.0.0.1";

        if (uri.Scheme != "https" && !(uri.Scheme == "http" && loopback))
        {
            throw new ArgumentException("O servidor precisa usar https.", nameof(url));
        }

        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// O fluxo completo: prepara o receptor, abre o navegador, espera o consentimento e troca o código
    /// <para>O endereço de uso único leva o desafio PKCE: o verifier guardado aqui é a prova
    /// de posse na troca do código pelo token.</para>
    /// </summary>
    public async Task<LoginResult> LoginAsync(
        string installationName, TimeSpan? timeout = null, CancellationToken cancellation = default,
        bool signUp = false)
    {
        var (verifier, challenge) = Pkce.Generate();
        // A random state goes out with the login page and is handed to the receiver along with the
        // code it waits for.
        var state = DpopSigner.Base64Url(RandomNumberGenerator.GetBytes(16));

        string code;
        // The receiver is disposed only after the wait has ended, on every path.
        using (var receiver = new LoopbackReceiver())
        {
            // a página de login do servidor; o retorno é o mesmo receptor
            var loginPage = new Uri(
                $"{_server}/auth/start?challenge={Uri.EscapeDataString(challenge)}&port={receiver.Port}&state={Uri.EscapeDataString(state)}" +
                (signUp ? "&tela=cadastro" : ""));

            // The linked source stops the wait on caller cancellation and also on the failure path
            // below.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The wait starts before the browser opens, so the receiver is already listening when
            // the redirect arrives.
            var waiting = receiver.WaitForCodeAsync(
                state, timeout ?? TimeSpan.FromMinutes(15), stop.Token);

            try
            {
                await _openBrowser(loginPage);
                code = await waiting;
            }
            catch
            {
                // Without this, a failure to open the browser would leave the wait running until
                // the timeout.
                stop.Cancel();

                // Awaiting the wait keeps it from outliving the receiver and from leaving its own
                // exception unobserved. The original error is rethrown.
                try { await waiting; } catch { /* morreu com o login */ }

                throw;
            }
        }

        // troca o código pelo token; recusa do servidor sai como LoginException
        var url = _server + "/v1/login/exchange";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new { code, verifier, installation_name = installationName }),
        };

        request.Headers.Add("DPoP", _signer.CreateProof(
            "POST", url, _clock()));

        using var response = await _http.SendAsync(request, cancellation);

        if (!response.IsSuccessStatusCode)
        {
            var detail = await ReadDetailAsync(response, cancellation);
            // With no detail in the body, the code is built from the status, for example
            // "http_401".
            throw new LoginException(detail ?? $"http_{(int)response.StatusCode}");
        }

        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellation));
        var root = document.RootElement;

        if (!root.TryGetProperty("access_token", out var token)
            || token.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("expires_in", out var expires)
            || !expires.TryGetInt32(out var seconds))
        {
            throw new LoginException("resposta_invalida");
        }

        var scope = root.TryGetProperty("scope", out var scopeElement) && scopeElement.ValueKind == JsonValueKind.String
            ? scopeElement.GetString()! : "full";
        // Any scope other than "limited", including a missing one, becomes "full".
        return new LoginResult(token.GetString()!, seconds, scope == "limited" ? "limited" : "full");
    }

    private static async Task<string?> ReadDetailAsync(
        HttpResponseMessage response, CancellationToken cancellation)
    {
        try
        {
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellation));
            return document.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String
                ? detail.GetString() : null;
        }
        catch (JsonException)
        {
            // A body that is not JSON yields no detail, so the caller falls back to the status
            // code.
            return null;
        }
    }
}
