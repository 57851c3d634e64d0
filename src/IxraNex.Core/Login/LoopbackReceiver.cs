using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;

namespace IxraNex.Core.Login;

/// <summary>
/// Recebe o callback do login no loopback do próprio computador, pela URL de uso único.
/// Só <c>127.0.0.1</c> recebe a conexão — outro computador da rede não entra.
/// </summary>
public sealed partial class LoopbackReceiver : IDisposable
{
    /// <summary>Tempo máximo para a aba entregar o pedido; conexão sem pedido é abandonada</summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Pedido maior que isso nunca é o do navegador: é abuso, e a conexão cai</summary>
    private const int MaxRequestBytes = 8 * 1024;
    /// <summary>
    /// Port 0 lets the system pick a free port, and IPAddress.Loopback keeps the listener off every
    /// network interface.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LoopbackReceiver()
    {
        // A backlog of 4 leaves only a short queue of connections waiting to be accepted.
        _listener.Start(backlog: 4);
        // Read after Start: only then does LocalEndpoint carry the assigned port instead of 0.
        Endpoint = (IPEndPoint)_listener.LocalEndpoint;
    }

    /// <summary>Endereço do receptor: 127.0.0.1 e a porta atribuída pelo sistema</summary>
    public IPEndPoint Endpoint { get; }

    public int Port => Endpoint.Port;

    /// <summary>
    /// Espera a aba do navegador entregar o código.
    /// Aceita conexões até achar uma com o estado esperado: portas de loopback são visíveis a
    /// outros programas do próprio computador, e uma conexão estranha não pode cancelar o login.
    /// </summary>
    /// <exception cref="LoginException">O servidor negou ou expirou o tempo</exception>
    public async Task<string> WaitForCodeAsync(
        string expectedState, TimeSpan timeout, CancellationToken cancellation)
    {
        // One token covers both the caller's cancellation and the overall timeout. The catch below
        // tells them apart by checking the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);

        try
        {
            while (true)
            {
                // Each connection is disposed once it is classified, so a rejected one never stays
                // open while the loop waits for the next.
                using var client = await _listener.AcceptTcpClientAsync(deadline.Token);
                var (code, error) = await TryHandleAsync(client, expectedState, deadline.Token);

                if (error is not null) // o servidor disse não: trata como cancelado
                {
                    throw new LoginException(error);
                }

                if (code is not null)
                {
                    return code;
                }
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only the deadline becomes tempo_esgotado. A cancellation by the caller still leaves
            // as OperationCanceledException.
            throw new LoginException("tempo_esgotado");
        }
    }

    /// <summary>
    /// Lê e classifica uma conexão.
    /// <c>("código", null)</c> é o consentimento; <c>(null, "motivo")</c> é o erro a tratar como
    /// cancelado; <c>(null, null)</c> significa que não era o callback esperado — os estados
    /// diferentes mantêm o receptor à espera.
    /// </summary>
    private async Task<(string? Code, string? Error)> TryHandleAsync(
        TcpClient client, string expectedState, CancellationToken cancellation)
    {
        try
        {
            var stream = client.GetStream();
            using var read = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // This is a per-connection limit. A client that connects and sends nothing frees the
            // loop after 5 seconds, still within the overall deadline.
            read.CancelAfter(ReadTimeout);

            var buffer = new byte[MaxRequestBytes];
            var length = 0;

            // Reading stops at the blank line that ends the headers, at end of stream, or when 8
            // KiB are full. A full buffer without the blank line gets the 400 below.
            while (length < buffer.Length)
            {
                var received = await stream.ReadAsync(buffer.AsMemory(length), read.Token);

                if (received == 0) break;

                length += received;

                if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n", StringComparison.Ordinal))
                {
                    break;
                }
            }

            // ASCII decoding turns any byte above 127 into '?', so everything checked below is
            // plain ASCII.
            var request = Encoding.ASCII.GetString(buffer, 0, length);

            // requisição incompleta, sem host ou sem o host do próprio receptor: responde 400
            // sem o código e morre aqui — jamais enfia o que chegou no parser
            if (!request.Contains("\r\n\r\n", StringComparison.Ordinal))
            {
                await RespondAsync(stream, 400, LoginPages.Generic(
                    "Este endereço não é o do login do PuxaNF."));
                return (null, null);
            }

            var lines = request.Split("\r\n");
            var parts = lines[0].Split(' ');
            var host = lines.Skip(1).FirstOrDefault(l =>
                l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))?[5..].Trim();

            if (host != $"127.0.0.1:{Port}")
            {
                await RespondAsync(stream, 400, LoginPages.Generic(
                    "Este endereço não é o do login do PuxaNF."));
                return (null, null);
            }

            // The request line must be exactly method, target and version. Only a GET on /callback
            // with a query passes.
            if (parts.Length != 3 || parts[0] != "GET" || !parts[1].StartsWith("/callback?", StringComparison.Ordinal))
            {
                await RespondAsync(stream, 404, LoginPages.Generic("Página não encontrada."));
                return (null, null);
            }

            var query = HttpUtility.ParseQueryString(parts[1][(parts[1].IndexOf('?') + 1)..]);
            // A missing state or code becomes "" so the comparison and the pattern always get a
            // string. An empty code fails the 16-character minimum.
            var state = query["state"] ?? "";
            var code = query["code"] ?? "";
            var error = query["error"];

            // The state is checked before the error, so a connection without the right state
            // cannot end the login with an error of its own.
            if (!FixedTimeEquals(state, expectedState)) // não é o nosso callback: continua à espera
            {
                await RespondAsync(stream, 400, LoginPages.Generic(
                    "Este endereço não é o do login do PuxaNF."));
                return (null, null);
            }

            if (!string.IsNullOrEmpty(error))
            {
                // Unknown error codes collapse into login_invalido, so the page and the exception
                // carry only codes from the list.
                var reason = KnownErrors.Contains(error) ? error : "login_invalido";
                await RespondAsync(stream, 200, LoginPages.Failure(reason));
                return (null, reason);
            }

            if (!CodePattern().IsMatch(code)) // só [A-Za-z0-9_-]{16,256}
            {
                await RespondAsync(stream, 400, LoginPages.Generic(
                    "Este endereço não é o do login do PuxaNF."));
                return (null, null);
            }

            await RespondAsync(stream, 200, LoginPages.Success());
            return (code, null);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // pedido incompleto, timeout de leitura ou cancelamento — esta conexão sai e o
            // receptor volta a esperar
            return (null, null);
        }
    }

    /// <summary>Comparação em tempo constante, em bytes UTF-8 — nunca ordinal de .NET</summary>
    private static bool FixedTimeEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    private static async Task RespondAsync(
        NetworkStream stream, int status, string html)
    {
        // Any status other than 200 or 404 is labelled Bad Request, and only 400 is passed in
        // besides those two.
        var reason = status switch { 200 => "OK", 404 => "Not Found", _ => "Bad Request" };
        var bodyBytes = Encoding.UTF8.GetBytes(html);
        // Content-Length counts UTF-8 bytes, not characters: "é" is one character but two bytes.
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {bodyBytes.Length}\r\n" +
            $"Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n" +
            $"Content-Security-Policy: {LoginPages.ContentSecurityPolicy}\r\n" +
            $"X-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";

        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(bodyBytes);
        await stream.FlushAsync();
    }

    public void Dispose() => _listener.Stop();

    /// <summary>Códigos do erro aceitos do servidor; qualquer outro vira login_invalido</summary>
    internal static readonly HashSet<string> KnownErrors =
    [
        "login_invalido", "email_nao_verificado", "mfa_incorreto",
        "mfa_indisponivel", "mfa_nao_cadastrado", "pessoa_desativada", "login_expirado",
    ];

    /// <summary>
    /// Accepts 16 to 256 characters from letters, digits, '_' and '-', anchored at both ends.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{16,256}$")]
    private static partial Regex CodePattern();
}
