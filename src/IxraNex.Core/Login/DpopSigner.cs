using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxraNex.Core.Login;

/// <summary>
/// Prova DPoP (RFC 9449) com a chave desta instalação: cada chamada leva um JWT ES256
/// assinado, com a chave pública no cabeçalho, o método e o endereço da chamada e,
/// quando há token, o hash dele — o token só vale junto da chave que o recebeu.
/// </summary>
public sealed class DpopSigner(ECDsa key)
{
    private readonly ECDsa _key = key;

    /// <summary>Monta a prova de uma chamada; <paramref name="accessToken"/> vira o ath</summary>
    public string CreateProof(string method, string url, DateTimeOffset now, string? accessToken = null)
    {
        // Only the public point is read; the false argument leaves out the private part. For
        // P-256, X and Y are 32 bytes each.
        var point = _key.ExportParameters(false).Q;
        var header = new Dictionary<string, object>
        {
            ["typ"] = "dpop+jwt",
            ["alg"] = "ES256",
            ["jwk"] = new Dictionary<string, string>
            {
                ["kty"] = "EC",
                ["crv"] = "P-256",
                ["x"] = Base64Url(point.X!),
                ["y"] = Base64Url(point.Y!),
            },
        };
        var payload = new Dictionary<string, object>
        {
            ["jti"] = Base64Url(RandomNumberGenerator.GetBytes(16)),
            ["htm"] = method.ToUpperInvariant(),
            ["htu"] = url.Split('?', '#')[0],
            ["iat"] = now.ToUnixTimeSeconds(),
        };
        if (accessToken is not null)
            payload["ath"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken)));

        var signingInput = Base64Url(JsonSerializer.SerializeToUtf8Bytes(header)) + "."
            + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
        // IEEE P1363 gives the 64-byte raw r||s form that JWS ES256 expects, not the default DER
        // encoding.
        var signature = _key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + Base64Url(signature);
    }

    /// <summary>Base64 sem preenchimento e seguro para URL (RFC 4648 §5)</summary>
    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
