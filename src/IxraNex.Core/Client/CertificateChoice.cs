namespace IxraNex.Core.Client;

/// <summary>
/// Which installed e-CNPJ certificate acts for a company: only available e-CNPJ entries whose
/// CNPJ matches are selectable, and among them the one valid the longest wins.
/// </summary>
public static class CertificateChoice
{
    public static InstalledCertificate? Best(
        IEnumerable<InstalledCertificate> certificates, string cnpj)
    {
        var wanted = Cnpj.Normalize(cnpj);
        // An empty normalized CNPJ returns null, so certificates whose own CNPJ also normalizes to
        // empty never match. Equal expiry keeps input order.
        return wanted.Length == 0 ? null
            : certificates
                .Where(c => c.IsECnpj && c.Available
                        && Cnpj.Normalize(c.Cnpj) == wanted)
                .OrderByDescending(c => c.ValidUntil)
                .FirstOrDefault();
    }
}
