using System;
using System.IO;

namespace IxraNex.Core.Client;

/// <summary>
/// Regra sem UI, de propósito: decidir se o app aceita uma pasta como
/// destino. A 1.3.3 aceitava qualquer caminho colado no campo - uma pasta
/// inexistente, somente-leitura (CD, pendrive, arquivo em rede) ou um
/// caminho relativo do PC de quem emitiu. O resultado era ZIP pronto,
/// botão habilitado, "Pasta de destino" aberta, e UnauthorizedAccessException
/// nua na tela na hora de salvar.
/// </summary>
public static class FolderCheck
{
    /// <summary>
    /// true se um arquivo chega a ser criado e apagado na pasta: o único
    /// teste que vale a pena contra papéis permissivos do Windows, em que
    /// ACLs e ser somente-leitura mentem sobre o poder de gravar.
    /// </summary>
    public static bool Verify(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            var path = Path.GetFullPath(folder); // abre espaço para caminho relativo e lixo
            // A folder that does not exist is created here, so a successful Verify can leave a new
            // empty folder behind.
            Directory.CreateDirectory(path);

            // The random name cannot collide with a file already in the folder.
            var probe = Path.Combine(path, $".ixranex-teste-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "teste");
            // If the delete fails after the write, the probe file stays and the folder is reported
            // as unusable.
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // ArgumentException and NotSupportedException come from malformed paths that
            // GetFullPath cannot handle.
            return false;
        }
    }
}
