namespace IxraNex.Core.Client;

/// <summary>
/// An error the server returned for a request, with its code and HTTP status.
/// </summary>
public sealed class ServerException(string code, int status) : Exception(code)
{
    /// <summary>
    /// The same code is also passed to the base exception as its message.
    /// </summary>
    public string Code { get; } = code;
    public int Status { get; } = status;

    /// <summary>
    /// Matching is exact and case-sensitive on the server's code; when it is true, IsAccessLost
    /// stays false whatever the status.
    /// </summary>
    public bool IsProofTimingProblem
        => Code is "iat_fora_da_janela" or "prova_anterior_ao_reinicio";

    /// <summary>
    /// Access counts as lost on 401, 403 or 404. Timing failures are excluded
    /// because the same request is about to be retried unchanged, and a
    /// limited-session refusal is excluded because it is the server answering,
    /// not access being lost.
    /// </summary>
    public bool IsAccessLost
        => Status is 401 or 403 or 404 && !IsProofTimingProblem && !IsLimitedSession;

    /// <summary>
    /// The server refused because this machine's session is limited; it is
    /// still connected, not revoked.
    /// </summary>
    public bool IsLimitedSession
        => Code == "sessao_limitada";
}
