namespace IxraNex.Core.Client;

using System;
using System.IO;
using System.Linq;

/// <summary>
/// Onde o app guarda seus arquivos. Mora no Core, e não no Desktop, porque
/// as duas decisões aqui - mudar de pasta e recusar pasta ruim - viraram
/// regra de negócio: estavam no caminho de produção só por serem painel, e
/// os testes tinham de simular a lógica que diziam cobrir.
/// </summary>
public static class AppFolders
{
    /// <summary>
    /// os arquivos do app dono que migram junto com a pasta de dados: a
    /// sessão, os ajustes e o acervo. Qualquer outro arquivo na pasta
    /// pertence ao usuário e fica onde está. O corrompido de um safety net
    /// anterior também vai: sem ele a pasta "antiga" nunca esvaziaria e a
    /// tentativa de migrar viraria rotina. O par -wal/-shm é do SQLite:
    /// leva o próprio banco
    /// </summary>
    static readonly string[] OwnFiles =
    [
        "session.bin",
        "settings.json",
        "acervo.sqlite",
        "acervo.sqlite-wal",
        "acervo.sqlite-shm",
    ];

    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Onde os arquivos do app dono ficam. <paramref name="overrideRoot"/>
    /// existe para o modo headless de auto-teste, que roda em um app já
    /// fechado e não pode tocar a sessão do usuário real.
    /// </summary>
    public static string Data(string? overrideRoot = null) =>
        overrideRoot ?? Path.Combine(LocalAppData, "IxraNexDados");

    /// <summary>
    /// A pasta da release anterior, que usava o nome da própria aplicação:
    /// a mesma de sempre, renomeada.
    /// </summary>
    public static string LegacyData() => Path.Combine(LocalAppData, "IxraNex");

    /// <summary>
    /// Move a sessão, os ajustes e o acervo da pasta antiga para a nova.
    /// Nunca sobrescreve: se <paramref name="target"/> já tem o arquivo, vale
    /// o de lá. Falhas são ignoradas de propósito - sem migração, o usuário
    /// reautentica uma vez, o que é aceitável; subir sem o servidor não é.
    /// </summary>
    public static int MigrateLegacyData(string legacy, string target)
    {
        // The paths are compared after full-path expansion and without regard to case, so
        // migrating a folder onto itself moves nothing.
        if (!Directory.Exists(legacy) ||
            string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(target),
                StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var moved = 0;
        try
        {
            // A failure to create the target falls to the outer catch, and the method returns the
            // count so far, which is 0.
            Directory.CreateDirectory(target);

            // The order is the app files, then any corrupted database copies found in the legacy
            // folder, and the WebView2 folder last.
            foreach (var (name, isFolder) in OwnFiles
                .Select(name => (name, isFolder: false))
                .Concat(Directory.EnumerateFiles(legacy, "acervo.sqlite.corrompido-*")
                    .Select(f => (Path.GetFileName(f), isFolder: false)))
                .Append(("WebView2", isFolder: true)))
            {
                var from = Path.Combine(legacy, name);
                var to = Path.Combine(target, name);

                try
                {
                    // a origem existe com o tipo que se espera: "WebView2"
                    // como ARQUIVO (um .log de erro) não pode mais casar o
                    // nome da pasta de verdade
                    if (isFolder ? !Directory.Exists(from) || Directory.Exists(to) : !File.Exists(from) || File.Exists(to))
                    {
                        continue;
                    }

                    // Directory.Move cannot cross volumes. When it throws IOException, the folder
                    // stays behind and the loop goes on.
                    if (isFolder) Directory.Move(from, to);
                    else File.Move(from, to);
                    moved++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // One failed item does not stop the others from moving.
                    continue;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // This is the number of items actually moved, and 0 when there was nothing to move or
        // every move failed.
        return moved;
    }
}
