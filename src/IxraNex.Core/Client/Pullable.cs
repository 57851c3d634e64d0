namespace IxraNex.Core.Client;

/// Ready = companies that can be downloaded now; Pending = not yet; Unregistered = count of the rest.
public sealed record Pullable(IReadOnlyList<PullableCompany> Ready,
    IReadOnlyList<PullableCompany> Pending, int Unregistered);

/// one run target; CertificateOrder = its normalized certificate CNPJs, or its own CNPJ when it has none.
public sealed record RunItem(long CompanyId, string Cnpj, string Name, string Status,
    IReadOnlyList<string>? Certificates = null)
{
    /// <summary>
    /// Recomputed on every access; repeats keep their first position, and the own-CNPJ fallback
    /// also applies when every certificate normalizes to empty.
    /// </summary>
    public IReadOnlyList<string> CertificateOrder =>
        (Certificates ?? Array.Empty<string>()).Select(IxraNex.Core.Cnpj.Normalize).Where(c => c.Length > 0)
            .Distinct().ToList() is { Count: > 0 } o ? o : new List<string> { IxraNex.Core.Cnpj.Normalize(Cnpj) };
}

/// a created run: the run's id + its items.
public sealed record RunCreated(long RunId, IReadOnlyList<RunItem> Items);

public sealed record InviteInfo(string Id, string OfficeName, string Role);

/// account-step result; Ready once State is "ok".
public sealed record AccountState(string State, string? Email, string? OfficeName, string? ComputerName,
    IReadOnlyList<InviteInfo> Invites)
{
    /// <summary>
    /// Exact, case-sensitive comparison, so "OK" or " ok" is not ready.
    /// </summary>
    public bool Ready => State == "ok";
}
