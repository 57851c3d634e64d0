using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace IxraNex.Core.Login;

/// <summary>
/// A chave desta instalação: um par ECDsa P-256 guardado pelo próprio Windows (CNG),
/// com nome fixo e sem exportação da parte privada. É ela que assina as provas DPoP,
/// e o token da sessão só vale junto dela; por isso é aberta de novo a cada início.
/// </summary>
[SupportedOSPlatform("windows")]
public static class InstallationKey
{
    /// <summary>Abre a chave <paramref name="name"/> ou, se ela ainda não existe, cria.
    /// <paramref name="perUser"/> põe a chave no repositório do usuário do Windows; sem
    /// ele, no do computador. <c>Created</c> diz se a chave acabou de nascer.</summary>
    public static (ECDsaCng Key, bool Created) OpenOrCreate(string name, bool perUser)
    {
        // ExportPolicy None below means the private key cannot be exported from the store.
        var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        var open = perUser ? CngKeyOpenOptions.UserKey : CngKeyOpenOptions.MachineKey;
        // The existence check uses the same provider and scope as the open and the create, so the
        // Created flag matches the store actually used.
        var created = !CngKey.Exists(name, provider, open);
        using var key = created
            ? CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
            {
                Provider = provider,
                ExportPolicy = CngExportPolicies.None,
                KeyCreationOptions = perUser ? CngKeyCreationOptions.None : CngKeyCreationOptions.MachineKey,
            })
            : CngKey.Open(name, provider, open);
        // O ECDsaCng fica com uma cópia do identificador; esta pode ser fechada.
        return (new ECDsaCng(key), created);
    }
}
