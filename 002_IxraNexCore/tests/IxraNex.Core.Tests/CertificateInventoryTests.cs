using IxraNex.Core.Client;

namespace IxraNex.Core.Tests;

public class CertificateInventoryTests
{
    [Fact]
    public void InstalledA1ECnpjIsListedAndUsable()
    {
        using var certificate = TestCertificates.Make("11222333000181");
        using var installed = TestCertificates.Install(certificate);

        var source = new WindowsCertificateSource();
        var listed = Assert.Single(source.List(), c => c.Cnpj == "11222333000181");
        Assert.True(listed.Available);
        Assert.Equal("EMPRESA TESTE LTDA", listed.Name);
        Assert.Equal("ok", InventoryReporter.StatusOf(listed, source));
    }
}
