using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxraNex.Core.Client;

/// <summary>
/// The real inventory: every ICP-Brasil collection the machine carries,
/// widened past the CurrentUser/My store this app reads for its own proof
/// of possession.
/// </summary>
public sealed class WindowsCertificateSource : ICertificateSource
{
    public IReadOnlyList<InstalledCertificate> List() => CertificateInventory.List();

    /// <summary>
    /// Re-opens the certificate in its My store before probing it. The
    /// inventory's own enumeration buffer is long gone by the time a
    /// confirmation button is clicked, so the caller hands over only the
    /// thumbprint and this finds a certificate object that is currently
    /// alive. <see cref="SilentKey.Probe"/> runs no signature otherwise, so
    /// this is what turns the dialog's promise into something checked.
    /// </summary>
    public KeyAccess ProbeKey(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // OpenExistingOnly never creates a My store for the user.
        store.Open(OpenFlags.OpenExistingOnly);

        foreach (var certificate in store.Certificates)
        {
            // Every certificate is disposed here, the match included; only the Access value of the
            // probe leaves the block.
            using (certificate)
            {
                // Matches the SHA-256 hash in hex, ignoring case, so callers must pass that form
                // and not the SHA-1 Thumbprint property.
                if (string.Equals(
                        certificate.GetCertHashString(HashAlgorithmName.SHA256),
                        thumbprint, System.StringComparison.OrdinalIgnoreCase))
                {
                    return SilentKey.Probe(certificate).Access;
                }
            }
        }

        // Gone between listing and confirming: the safe answer is the
        // dialog again, never submission on a certificate that no longer
        // exists.
        return KeyAccess.Unavailable;
    }
}
