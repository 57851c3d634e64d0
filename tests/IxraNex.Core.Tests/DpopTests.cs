/*
 * Creates a DPoP proof with DpopSigner, decodes its header and payload from base64url JSON, and
 * checks the key, method, URL, time and token-hash claims. It then verifies the signature with a
 * key rebuilt only from the public point in the header's `jwk`. A second proof without a token
 * checks that `ath` is absent and that `jti` differs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxraNex.Core.Login;

namespace IxraNex.Core.Tests;

public class DpopTests
{
    /// <summary>
    /// Converts base64url back to standard base64 and pads to a multiple of 4. For example, 22
    /// characters give (4 - 2) % 4 = 2 `=` signs, and 24 characters give (4 - 0) % 4 = 0.
    /// </summary>
    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Index 0 is the JWT header and index 1 is the payload. The signature part is not JSON and is
    /// read separately below.
    /// </summary>
    private static JsonElement Part(string jwt, int index) => JsonDocument.Parse(FromBase64Url(jwt.Split('.')[index])).RootElement;

    [Fact]
    public void ProofCarriesKeyCallAndTokenHashAndVerifies()
    {
        var signer = new DpopSigner(ECDsa.Create(ECCurve.NamedCurves.nistP256));
        // A fixed instant lets `iat` be compared exactly.
        var now = DateTimeOffset.FromUnixTimeSeconds(1_718_000_000);
        // The method is given in lowercase and the URL carries a query and a fragment. The payload
        // checks below expect "POST" and the URL cut at the path.
        var proof = signer.CreateProof("post", "https://portal.example/v1/runs?x=1#y", now, "tok.en-1");

        var header = Part(proof, 0);
        Assert.Equal("dpop+jwt", header.GetProperty("typ").GetString());
        Assert.Equal("ES256", header.GetProperty("alg").GetString());
        var jwk = header.GetProperty("jwk");
        Assert.Equal(("EC", "P-256"), (jwk.GetProperty("kty").GetString(), jwk.GetProperty("crv").GetString()));

        var payload = Part(proof, 1);
        Assert.Equal("POST", payload.GetProperty("htm").GetString());
        Assert.Equal("https://portal.example/v1/runs", payload.GetProperty("htu").GetString());
        Assert.Equal(1_718_000_000, payload.GetProperty("iat").GetInt64());
        // `ath` must be the base64url SHA-256 of the token's ASCII bytes.
        Assert.Equal(DpopSigner.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes("tok.en-1"))), payload.GetProperty("ath").GetString());

        // Only the public point from the header goes into the verifier, so a passing check shows
        // that `jwk` matches the key that signed the proof.
        using var verifier = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = FromBase64Url(jwk.GetProperty("x").GetString()!), Y = FromBase64Url(jwk.GetProperty("y").GetString()!) },
        });
        // The signed input is everything before the last dot, and the signature follows it in
        // fixed-length r‖s form, as ES256 in JWS uses.
        var dot = proof.LastIndexOf('.');
        Assert.True(verifier.VerifyData(Encoding.ASCII.GetBytes(proof[..dot]), FromBase64Url(proof[(dot + 1)..]),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        // Sem token não há ath, e cada prova tem o seu jti.
        var bare = Part(signer.CreateProof("GET", "https://portal.example/v1/conta", now), 1);
        Assert.False(bare.TryGetProperty("ath", out _));
        Assert.NotEqual(payload.GetProperty("jti").GetString(), bare.GetProperty("jti").GetString());
    }
}
