/*
 * Reads the current user's personal certificate store and classifies each certificate as a usable
 * A1 ICP-Brasil e-CNPJ or not, recording the first rule it fails as a reason. Describe takes the
 * CNPJ and company name from subject-alternative-name otherName entries decoded with AsnReader,
 * falling back to subject fields when those entries hold no CNPJ. It then checks the policy
 * prefix, the private key, the validity window and the extended key usage. The Cnpj helpers parse,
 * normalize, format and validate 14-character CNPJs whose first twelve characters may be letters,
 * using two modulo-11 check digits.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace IxraNex.Core;

public sealed record InstalledCertificate(
    string Thumbprint, string Cnpj, string Name, string Issuer,
    DateTimeOffset ValidFrom, DateTimeOffset ValidUntil,
    bool HasPrivateKey, bool IsA1, string Reason) {
    /// <summary>
    /// An empty Reason is the only marker of a usable certificate, so Describe must leave it as ""
    /// when every check passes.
    /// </summary>
    public bool Available => Reason.Length == 0;
    public bool IsECnpj => Cnpj.Length > 0;
}

public static class CertificateInventory {
    public const string ReasonNoCnpj = "CNPJ não identificado com segurança";
    public const string ReasonOutOfScope = "Certificado fora do escopo A1 ICP-Brasil";
    public const string ReasonNoKey = "Sem chave privada associada";
    public const string ReasonExpired = "Certificado vencido";
    public const string ReasonNotYetValid = "Certificado ainda não válido";
    public const string ReasonNoClientAuth = "Certificado não permite autenticação de cliente";
    private const string OidCnpj = "2.16.76.1.3.3", OidCompanyName = "2.16.76.1.3.8", OidSan = "2.5.29.17",
        OidPolicies = "2.5.29.32", OidClientAuth = "1.3.6.1.5.5.7.3.2", OidAnyEku = "2.5.29.37.0";
    private const string A1PolicyPrefix = "2.16.76.1.2.1.";

    public static IReadOnlyList<InstalledCertificate> List(DateTimeOffset? now = null) {
        // Each certificate is disposed right after Describe copies what it needs into the record,
        // so the returned list holds no certificate handles.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var result = new List<InstalledCertificate>();
        foreach (var certificate in store.Certificates) {
            // The clock is read per certificate when now is null, so entries in one call can be
            // judged against slightly different instants.
            using (certificate) result.Add(Describe(certificate, now ?? DateTimeOffset.UtcNow));
        }
        return result;
    }

    public static InstalledCertificate Describe(X509Certificate2 certificate, DateTimeOffset now) {
        var (cnpj, name) = ReadIdentity(certificate);
        var a1 = HasA1Policy(certificate);
        var key = certificate.HasPrivateKey;
        // NotBefore and NotAfter come back as local times; converting to UTC before wrapping with
        // a zero offset keeps the comparisons with now correct.
        var validFrom = new DateTimeOffset(certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero);
        var validUntil = new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        var reason = "";
        // Only the first failing check is recorded, in this priority order, so a certificate
        // without a CNPJ reports that reason even if it is also expired.
        if (cnpj.Length == 0) reason = ReasonNoCnpj;
        else if (!a1) reason = ReasonOutOfScope;
        else if (!key) reason = ReasonNoKey;
        else if (validUntil <= now) reason = ReasonExpired;
        else if (validFrom > now) reason = ReasonNotYetValid;
        // Client-auth usage is checked only when every earlier check has passed.
        if (reason.Length == 0 && !AllowsClientAuth(certificate)) reason = ReasonNoClientAuth;
        return new InstalledCertificate(
            certificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant(),
            cnpj, name, certificate.Issuer, validFrom, validUntil, key, a1, reason);
    }

    public static (string Cnpj, string Name) ReadIdentity(X509Certificate2 certificate) {
        var simple = certificate.GetNameInfo(X509NameType.SimpleName, false);
        if (string.IsNullOrEmpty(simple)) simple = "Sem identificação";
        // For a simple name like "EMPRESA X:11222333000181" the fallback name becomes "EMPRESA X";
        // without a colon the whole trimmed name is used.
        var fallbackName = simple.Contains(':') ? simple[..simple.LastIndexOf(':')].Trim() : simple.Trim();
        var cnpjs = new HashSet<string>();
        var companyName = "";
        try {
            // ReadSanOtherNames is a lazy iterator, so its decoding errors are raised inside this
            // foreach and caught by the filter below.
            foreach (var (oid, value) in ReadSanOtherNames(certificate)) {
                if (oid == OidCnpj) {
                    var parsed = Cnpj.ParseExact(value);
                    // A single malformed CNPJ entry in the SAN rejects the identity outright
                    // rather than being skipped.
                    if (parsed.Length == 0) return ("", simple);
                    cnpjs.Add(parsed);
                } else if (oid == OidCompanyName)
                    companyName = value.Trim();
            }
        } catch (Exception ex) when (ex is AsnContentException or CryptographicException or FormatException or DecoderFallbackException) {
            return ("", simple);
        }
        // Two or more distinct SAN CNPJs are ambiguous, so no CNPJ is returned; the set makes
        // repeated identical entries count once.
        if (cnpjs.Count > 1) return ("", companyName.Length > 0 ? companyName : simple);
        if (cnpjs.Count == 1) return (cnpjs.First(), companyName.Length > 0 ? companyName : fallbackName);
        // Subject fields are consulted only when the SAN held no CNPJ, and they yield a CNPJ only
        // if they agree on exactly one value.
        var fieldCnpjs = new HashSet<string>();
        foreach (var rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: false))
            if (rdn.GetSingleElementType().Value == "2.5.4.5") {
                var parsed = Cnpj.ParseExact(rdn.GetSingleElementValue());
                if (parsed.Length > 0) fieldCnpjs.Add(parsed);
            }
        if (simple.Contains(':')) {
            var colonCnpj = Cnpj.ParseExact(simple[(simple.LastIndexOf(':') + 1)..]);
            if (colonCnpj.Length > 0) fieldCnpjs.Add(colonCnpj);
        }
        return (fieldCnpjs.Count == 1 ? fieldCnpjs.First() : "", companyName.Length > 0 ? companyName : fallbackName);
    }

    // otherName is CONTEXT [0] IMPLICIT SEQUENCE with type OID followed by [0] EXPLICIT values
    private static IEnumerable<(string Oid, string Value)> ReadSanOtherNames(X509Certificate2 certificate) {
        // A certificate with no SAN extension yields an empty sequence, which sends ReadIdentity
        // to the subject fallbacks.
        var extension = certificate.Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid?.Value == OidSan);
        if (extension is null) yield break;
        var names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
        var otherNameTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
        while (names.HasData) {
            // General names other than otherName, such as e-mail or DNS entries, are skipped
            // whole.
            if (!names.PeekTag().HasSameClassAndValue(otherNameTag)) { names.ReadEncodedValue(); continue; }
            var otherName = names.ReadSequence(otherNameTag);
            var type = otherName.ReadObjectIdentifier();
            var wrapper = otherName.ReadSequence(otherNameTag);
            var value = wrapper.ReadEncodedValue();
            // Trailing data in either the wrapper or the otherName is treated as malformed and
            // throws.
            wrapper.ThrowIfNotEmpty();
            otherName.ThrowIfNotEmpty();
            yield return (type, DecodeText(value));
        }
    }

    /// <summary>
    /// The leading tag byte selects the string type; any other tag throws CryptographicException,
    /// which ReadIdentity catches.
    /// </summary>
    private static string DecodeText(ReadOnlyMemory<byte> der) => der.Span[0] switch {
        0x0C => new AsnReader(der, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.UTF8String),
        0x13 => new AsnReader(der, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.PrintableString),
        0x16 => new AsnReader(der, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.IA5String),
        0x1E => new AsnReader(der, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.BMPString),
        0x04 => new UTF8Encoding(false, true).GetString(new AsnReader(der, AsnEncodingRules.DER).ReadOctetString()),
        _ => throw new CryptographicException("Campo DER inválido")
    };

    private static bool HasA1Policy(X509Certificate2 certificate) {
        var extension = certificate.Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid?.Value == OidPolicies);
        if (extension is null) return false;
        try {
            var policies = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (policies.HasData) {
                // Only the policy identifier of each PolicyInformation is read; any qualifiers in
                // that sequence are ignored.
                var policy = policies.ReadSequence().ReadObjectIdentifier();
                if (policy.StartsWith(A1PolicyPrefix, StringComparison.Ordinal)) return true;
            }
        } catch (Exception ex) when (ex is AsnContentException or CryptographicException) { }
        return false;
    }

    // absent EKU means all purposes; otherwise ClientAuth or the explicit any-purpose OID
    private static bool AllowsClientAuth(X509Certificate2 certificate) {
        var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku is null) return true;
        return eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value is OidClientAuth or OidAnyEku);
    }
}

public static partial class Cnpj {
    private static readonly int[] Weights = [2, 3, 4, 5, 6, 7, 8, 9];

    [GeneratedRegex(@"^[0-9A-Z]{12}[0-9]{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex Plain();
    [GeneratedRegex(@"^[0-9A-Z]{2}\.[0-9A-Z]{3}\.[0-9A-Z]{3}/[0-9A-Z]{4}-[0-9]{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex Formatted();

    public static string Normalize(string? value) =>
        string.IsNullOrEmpty(value) ? "" : new string([.. value.Where(c => c is not ('-' or '.' or '/') && !char.IsWhiteSpace(c))]).ToUpperInvariant();

    public static string ParseExact(string? value) {
        var trimmed = value?.Trim() ?? "";
        // Lowercase letters match neither pattern, so ParseExact returns "" for them, whereas
        // IsValid uppercases first.
        if (Plain().IsMatch(trimmed)) return trimmed;
        if (Formatted().IsMatch(trimmed)) return Normalize(trimmed);
        return "";
    }

    public static string CheckDigits(string base12) {
        // Lowercase input is rejected here because IsAllowed accepts only uppercase letters and
        // digits.
        if (base12 is null || base12.Length != 12 || !base12.All(IsAllowed))
            throw new ArgumentException("A base deve ter 12 caracteres [0-9A-Z].", nameof(base12));
        var d1 = Digit(base12);
        var d2 = Digit(base12 + d1);
        return $"{d1}{d2}";
    }

    public static bool IsValid(string? value) {
        var normalized = Normalize(value);
        if (!Plain().IsMatch(normalized)) return false;
        // Rejects inputs made of one repeated character, such as "00000000000000", whose computed
        // check digits would otherwise match.
        if (normalized.Distinct().Count() == 1) return false;
        return CheckDigits(normalized[..12]) == normalized[12..];
    }

    public static string Format(string? value) {
        var normalized = Normalize(value);
        // Only a 14-character result gets the mask, for example "11.222.333/0001-81"; anything
        // else comes back normalized but unmasked.
        return normalized.Length != 14 ? normalized : $"{normalized[..2]}.{normalized.Substring(2, 3)}.{normalized.Substring(5, 3)}/{normalized.Substring(8, 4)}-{normalized[12..]}";
    }

    private static bool IsAllowed(char c) => c is >= '0' and <= '9' or >= 'A' and <= 'Z';

    private static int Digit(string chars) {
        var sum = 0;
        for (var index = 0; index < chars.Length; index++) {
            // Characters are weighted from the right with weights 2 to 9 repeating, and each is
            // valued by its code minus '0', so 'A' counts as 17.
            var value = chars[chars.Length - 1 - index] - '0';
            sum += value * Weights[index % Weights.Length];
        }
        var mod = sum % 11;
        // For base "112223330001" the sum is 102 and 102 % 11 = 3, so the first digit is 8;
        // repeating with "1122233300018" gives 120 % 11 = 10, so the second digit is 1, for "81".
        return mod < 2 ? 0 : 11 - mod;
    }
}
