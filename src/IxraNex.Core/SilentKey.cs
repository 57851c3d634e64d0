using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxraNex.Core;

/// <summary>O resultado da sondagem da chave privada de um certificado.</summary>
public sealed record KeyProbe(KeyAccess Access);

/// <summary>
/// Diz se a chave privada de um certificado pode ser usada sem janela do sistema.
/// No Windows a chave é aberta pelo próprio provedor em contexto silencioso: se ele
/// precisaria perguntar ao usuário (PIN, confirmação), a abertura falha em vez de
/// abrir a janela. Fora do Windows uma assinatura com a chave decide.
/// </summary>
public static class SilentKey
{
    private static readonly byte[] Sample = "IxraNex.SilentKey"u8.ToArray();

    public static KeyProbe Probe(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey) return new KeyProbe(KeyAccess.Unavailable);
        try
        {
            using var rsa = certificate.GetRSAPrivateKey();
            using var ecdsa = rsa is null ? certificate.GetECDsaPrivateKey() : null;
            if (OperatingSystem.IsWindows())
            {
                var cng = (rsa as RSACng)?.Key ?? (ecdsa as ECDsaCng)?.Key;
                if (cng is not null) return new KeyProbe(ProbeCng(cng));
                if (rsa is RSACryptoServiceProvider csp)
                    return new KeyProbe(csp.CspKeyContainerInfo.Protected || csp.CspKeyContainerInfo.HardwareDevice
                        ? KeyAccess.RequiresConfirmation : Sign(csp, null));
            }
            return new KeyProbe(Sign(rsa, ecdsa));
        }
        catch (CryptographicException)
        {
            return new KeyProbe(KeyAccess.Unavailable);
        }
    }

    // Reabre a mesma chave em contexto silencioso e assina com ela.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static KeyAccess ProbeCng(CngKey key)
    {
        if (key.UIPolicy.ProtectionLevel != CngUIProtectionLevels.None) return KeyAccess.RequiresConfirmation;
        if (key.KeyName is null) return Sign(key);
        var options = CngKeyOpenOptions.Silent | (key.IsMachineKey ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None);
        try
        {
            using var silent = CngKey.Open(key.KeyName, key.Provider!, options);
            return Sign(silent);
        }
        catch (CryptographicException e) when (e.HResult == unchecked((int)0x80090022)) // NTE_SILENT_CONTEXT
        {
            return KeyAccess.RequiresConfirmation;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static KeyAccess Sign(CngKey key)
    {
        if (key.Algorithm == CngAlgorithm.Rsa)
        {
            using var rsa = new RSACng(key);
            return Sign(rsa, null);
        }
        using var ecdsa = new ECDsaCng(key);
        return Sign(null, ecdsa);
    }

    private static KeyAccess Sign(RSA? rsa, ECDsa? ecdsa)
    {
        if (rsa is not null) rsa.SignData(Sample, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        else if (ecdsa is not null) ecdsa.SignData(Sample, HashAlgorithmName.SHA256);
        else return KeyAccess.Unavailable;
        return KeyAccess.Silent;
    }
}
