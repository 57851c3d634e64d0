using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxraNex.Core.Tests;

/// <summary>Certificados parecidos com os e-CNPJ A1 da ICP-Brasil, feitos pelo teste.</summary>
internal static class TestCertificates
{
    public const string A1Policy = "2.16.76.1.2.1.1";

    /// <summary>As classes que instalam certificados no repositório do usuário não rodam juntas.</summary>
    public const string Store = "repositório de certificados";

    /// <summary>
    /// Um certificado com chave: CNPJ e razão social no otherName do SAN, a política A1 e
    /// autenticação de cliente, salvo o que os parâmetros mudam.
    /// </summary>
    public static X509Certificate2 Make(string cnpj, string name = "EMPRESA TESTE LTDA",
        string? policy = A1Policy, bool clientAuth = true,
        DateTimeOffset? notBefore = null, DateTimeOffset? notAfter = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}:{cnpj}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new AsnWriter(AsnEncodingRules.DER);
        using (san.PushSequence())
        {
            OtherName(san, "2.16.76.1.3.3", cnpj);
            OtherName(san, "2.16.76.1.3.8", name);
        }
        request.CertificateExtensions.Add(new X509Extension("2.5.29.17", san.Encode(), false));
        if (policy is not null)
        {
            var policies = new AsnWriter(AsnEncodingRules.DER);
            // certificatePolicies is a SEQUENCE of PolicyInformation, each a SEQUENCE that opens
            // with the policy OID, hence two levels. A null policy leaves the extension out.
            using (policies.PushSequence())
            using (policies.PushSequence())
                policies.WriteObjectIdentifier(policy);
            request.CertificateExtensions.Add(new X509Extension("2.5.29.32", policies.Encode(), false));
        }
        // Without clientAuth the usage becomes email protection, so the EKU is still present but
        // lacks client authentication.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid(clientAuth ? "1.3.6.1.5.5.7.3.2" : "1.3.6.1.5.5.7.3.4")], false));
        // The default validity starts a day back, so the certificate is already valid despite
        // small clock differences.
        var now = DateTimeOffset.UtcNow;
        using var made = request.CreateSelfSigned(notBefore ?? now.AddDays(-1), notAfter ?? now.AddYears(1));
        // Exportável, como um A1 importado de um .pfx: assim o repositório do usuário guarda a chave.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>Instala no repositório My do usuário; o Dispose remove (o certificado tem de estar vivo até lá).</summary>
    public static IDisposable Install(X509Certificate2 certificate)
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
        return new Installed(certificate);
    }

    private sealed class Installed(X509Certificate2 certificate) : IDisposable
    {
        public void Dispose()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
        }
    }

    private static void OtherName(AsnWriter writer, string oid, string value)
    {
        // otherName is [0] IMPLICIT, so this tag replaces the SEQUENCE tag. The value sits in an
        // explicit [0] around a UTF8String.
        using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
        {
            writer.WriteObjectIdentifier(oid);
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                writer.WriteCharacterString(UniversalTagNumber.UTF8String, value);
        }
    }
}
