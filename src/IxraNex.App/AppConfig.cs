using System.Reflection;
using IxraNex.Core.Client;

namespace IxraNex.App;

/// <summary>Configuração do aplicativo: endereço do portal, pasta de dados e versão.</summary>
internal static class AppConfig
{
    /// <summary>Endereço do portal; <c>IXRANEX_SERVER</c> troca o padrão (testes, homologação).
    /// Sem a barra final: o resto do código acrescenta os caminhos.</summary>
    public static string Server()
    {
        var configured = Environment.GetEnvironmentVariable("IXRANEX_SERVER");
        return string.IsNullOrWhiteSpace(configured) ? "https://portal.example" : configured.Trim().TrimEnd('/');
    }

    /// <summary>Pasta de dados; <c>IXRANEX_DATA</c> troca a do perfil do usuário.</summary>
    public static string DataFolder()
    {
        var configured = Environment.GetEnvironmentVariable("IXRANEX_DATA");
        return AppFolders.Data(string.IsNullOrWhiteSpace(configured) ? null : configured);
    }

    /// <summary>Versão desta compilação ("1.2.3"), sem o sufixo do commit.</summary>
    public static string Version { get; } =
        (typeof(AppConfig).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppConfig).Assembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];
}
