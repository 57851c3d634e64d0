namespace IxraNex.Core.Client;

/// <summary>
/// The operating system certificate store. Only listing and the private-key probe live here.
/// </summary>
public interface ICertificateSource
{
    /// <summary>Installed certificates that can be chosen for transport.</summary>
    IReadOnlyList<InstalledCertificate> List();

    /// <summary>
    /// Probes the private key of one listed certificate.
    /// </summary>
    KeyAccess ProbeKey(string thumbprint);
}
