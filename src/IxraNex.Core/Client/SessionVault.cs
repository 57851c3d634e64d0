using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxraNex.Core.Client;

public sealed record StoredSession(
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("expires_at")] long ExpiresAt);

/// <summary>
/// The desktop keeps its token where the user cannot casually read it:
/// DPAPI ties the decryption to this Windows account, and an additional
/// entropy constant stops a token stolen this way from opening unrelated
/// data. A token left behind from a dead installation is discarded rather
/// than retried - it would only produce an unexplainable rejection.
/// </summary>
public sealed class SessionVault
{
    /// <summary>
    /// Changing these bytes makes every session saved before unreadable; Load then catches the
    /// CryptographicException and deletes the file.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IxraNex.Session.v1");

    readonly string folder;

    public SessionVault(string dataFolder) => folder = dataFolder;

    string FilePath => Path.Combine(folder, "session.bin");

    public void Save(StoredSession session)
    {
        Directory.CreateDirectory(folder);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session);
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        // grava num temporário e troca: gravar direto no mesmo arquivo, se
        // o processo morrer no meio, deixa um arquivo que o próprio app
        // descarta como corrompido na próxima execução
        var temporary = FilePath + ".tmp";
        File.WriteAllBytes(temporary, protectedBytes);
        File.Move(temporary, FilePath, overwrite: true);
    }

    /// <summary>
    /// The stored session still applies to this server and has not expired,
    /// otherwise the file is removed and <c>null</c> is returned.
    /// </summary>
    public StoredSession? Load(string server, DateTimeOffset now)
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<StoredSession>(bytes);
            // ExpiresAt is in Unix seconds, and a value equal to now already counts as expired. A
            // session saved for another server is deleted, not kept for later.
            if (session is not null &&
                session.Server == server &&
                session.ExpiresAt > now.ToUnixTimeSeconds() &&
                session.Token.Length > 0)
            {
                return session;
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
        }

        // Reached on any mismatch or read failure, so a rejected file is removed and not tried
        // again on the next launch.
        Clear();
        return null;
    }

    public void Clear()
    {
        try
        {
            // A locked or denied file is left in place without an error.
            File.Delete(FilePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
