/*
 * Builds certificates with TestCertificates, installs one in the Windows store, and checks that
 * WindowsCertificateSource lists it as usable. It then checks that `CertificateInventory.Describe`
 * gives a reason for each unusable variant, and that `InventoryReporter.StatusOf` turns each
 * reason into a status code.
 */
using IxraNex.Core.Client;

namespace IxraNex.Core.Tests;

/// <summary>
/// This collection is shared with PortalJobsTests, so xUnit does not run these tests in parallel
/// with the others that install certificates.
/// </summary>
[Collection(TestCertificates.Store)]
public class CertificateInventoryTests
{
    [Fact]
    public void InstalledA1ECnpjIsListedAndUsable()
    {
        using var certificate = TestCertificates.Make("11222333000181");
        using var installed = TestCertificates.Install(certificate);

        var source = new WindowsCertificateSource();
        // Exactly one listed certificate must carry this CNPJ.
        var listed = Assert.Single(source.List(), c => c.Cnpj == "11222333000181");
        Assert.True(listed.Available);
        Assert.Equal("EMPRESA TESTE LTDA", listed.Name);
        Assert.Equal("ok", InventoryReporter.StatusOf(listed, source));
    }

    [Fact]
    public void UnusableCertificatesSayWhy()
    {
        // One instant serves both to build the validity windows and to describe them, so
        // "yesterday" and "tomorrow" are judged against the same clock.
        var now = DateTimeOffset.UtcNow;
        var source = new WindowsCertificateSource();
        (string Reason, string Status) Check(System.Security.Cryptography.X509Certificates.X509Certificate2 made)
        {
            // The certificate is disposed once it has been described, on success and on assertion
            // failure alike.
            using (made)
            {
                var described = CertificateInventory.Describe(made, now);
                Assert.False(described.Available);
                return (described.Reason, InventoryReporter.StatusOf(described, source));
            }
        }

        // A certificate without the policy is out of scope.
        Assert.Equal((CertificateInventory.ReasonOutOfScope, "fora_do_escopo"),
            Check(TestCertificates.Make("11222333000181", policy: null)));
        Assert.Equal((CertificateInventory.ReasonExpired, "vencido"),
            Check(TestCertificates.Make("11222333000181", notBefore: now.AddYears(-2), notAfter: now.AddDays(-1))));
        Assert.Equal((CertificateInventory.ReasonNotYetValid, "ainda_nao_valido"),
            Check(TestCertificates.Make("11222333000181", notBefore: now.AddDays(1), notAfter: now.AddYears(1))));
        // A certificate without client authentication has its own reason but the same
        // `fora_do_escopo` status as the missing policy, so two reasons map to one status.
        Assert.Equal((CertificateInventory.ReasonNoClientAuth, "fora_do_escopo"),
            Check(TestCertificates.Make("11222333000181", clientAuth: false)));
    }
}
