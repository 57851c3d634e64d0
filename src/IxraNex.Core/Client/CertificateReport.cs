using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxraNex.Core.Client;

/// <summary>
/// valid_until holds Unix seconds as a double.
/// </summary>
public sealed record CertificateReport(
    [property: JsonPropertyName("cnpj")] string Cnpj,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("thumbprint")] string Thumbprint,
    [property: JsonPropertyName("valid_until")] double ValidUntil,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// The inventory's certificates and what the server boundary does with
/// each one. This is the last bit of client-side pre-flight: the boundary
/// would reject an unusable key on its own, but saying so before a
/// user confirms saves a round trip, and confirming a key that would
/// never sign anything is worse. The boundary repeats the rule
/// independently; nothing here is an authority an attacker can skip.
/// </summary>
public static class InventoryReporter
{
    /// <summary>
    /// Certificates that are not e-CNPJ are left out entirely. StatusOf matches Reason text
    /// exactly, so any reason string it does not list becomes "fora_do_escopo", and the key is
    /// probed only when Reason is empty.
    /// </summary>
    public static IReadOnlyList<CertificateReport> Build(ICertificateSource source) =>
        source.List()
            .Where(c => c.IsECnpj)
            .Select(c => new CertificateReport(
                c.Cnpj, c.Name, c.Thumbprint,
                c.ValidUntil.ToUnixTimeSeconds(), StatusOf(c, source)))
            .ToList();

    /// <summary>
    /// `Reason` already folds expiry in with usability and scope, but
    /// telling them apart lets the desktop say <i>why</i> a certificate
    /// cannot be used instead of just that it cannot.
    /// </summary>
    public static string StatusOf(InstalledCertificate cert, ICertificateSource source) => cert.Reason switch
    {
        "" => source.ProbeKey(cert.Thumbprint) switch
        {
            KeyAccess.Silent => "ok",
            KeyAccess.RequiresConfirmation => "exige_confirmacao",
            _ => "chave_indisponivel",
        },
        "Certificado vencido" => "vencido",
        "Certificado ainda não válido" => "ainda_nao_valido",
        "Sem chave privada associada" => "chave_indisponivel",
        _ => "fora_do_escopo", // not an ICP-Brasil e-CNPJ / desktop prove-posse certificate
    };
}
