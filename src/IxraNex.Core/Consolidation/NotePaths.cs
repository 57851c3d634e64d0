using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxraNex.Core.Consolidation;

/// <summary>
/// The file, folder, and duplicate rules that only meet when something is brought in from outside or
/// an XML is replaced.
/// </summary>
public static partial class NotePaths
{
    /// <summary>The longest filename stem (the part before ".xml") we ever write or expect.</summary>
    public const int MaxFilenameStem = 180;

    /// <summary>
    /// Windows-forbidden filename characters plus control characters 0x00–0x1F. Each one becomes a
    /// space.
    /// </summary>
    [GeneratedRegex(@"[<>:""/\\|?*\x00-\x1f]")] private static partial Regex ForbiddenChars();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();

    // Longest company name kept in a folder name, before the CNPJ suffix.
    private const int MaxCompanyNameInFolder = 100;

    /// <summary>The consolidated competence folder, <c>CompanyFolder\YEAR\MM - Month</c>.</summary>
    public static string CompetenceFolder(string companyFolder, int year, int month)
        => Path.Combine(companyFolder, year.ToString(), $"{month:D2} - {Months[month - 1]}");

    /// <summary>
    /// month must be 1..12; any other value indexes outside Months.
    /// </summary>
    public static string MonthFolderName(int month) => $"{month:D2} - {Months[month - 1]}";

    /// <summary>
    /// "Empresa Locada 1 - 00000000000000" under the root — one folder per ACCOUNT: the
    /// name alone merged two people who share a trade name, and the CNPJ alone made the folder a digit sequence.
    /// Keyed on the digits only, so the masked and unmasked forms of one CNPJ are the same company and never two
    /// folders.  An existing folder ending in the same CNPJ suffix is reused (the first in name order).
    /// </summary>
    public static string CompanyFolder(string root, string name, string cnpj)
    {
        // A company with no CNPJ digits gets a folder by name alone, with no suffix and no reuse
        // of an existing folder.
        var digits = Cnpj.Normalize(cnpj);
        if (digits.Length == 0)
            return Path.Combine(root, SafeCompanyFolderName(name, cnpj));
        var suffix = " - " + digits;
        try
        {
            // Reusing the folder with the same suffix keeps one folder per CNPJ after a name
            // change. An unreadable root falls through to a freshly built name.
            if (Directory.Exists(root))
            {
                var existing = Directory.EnumerateDirectories(root)
                    .Where(d => Path.GetFileName(d).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (existing is not null) return existing;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // SafeCompanyFolderName cuts at 120 and this cuts at 100. A 130-character name keeps 100
        // characters, then " - " and the digits are added.
        var human = SafeCompanyFolderName(name, cnpj);
        // Caps the name part so the full path keeps room within Windows' 260-character limit.
        if (human.Length > MaxCompanyNameInFolder)
            human = human[..MaxCompanyNameInFolder].TrimEnd('.', ' ');
        return Path.Combine(root, human + suffix);
    }

    /// <summary>The folder name part: <c>Empresa Nome Fantasia</c>, or <c>Empresa 12345678000190</c> when there is no name.</summary>
    public static string SafeCompanyFolderName(string name, string cnpj = "")
    {
        var value = ForbiddenChars().Replace(name ?? "", " ").Trim().TrimEnd('.');
        // Runs of whitespace collapse to a single space.
        value = string.Join(' ', value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        if (value.Length == 0)
        {
            var fallback = Cnpj.Normalize(cnpj);
            return "Empresa " + (fallback.Length > 0 ? fallback : "sem nome");
        }
        return value.Length <= 120 ? value : value[..120];
    }

    public static string SafeFilenamePart(string value, string fallback)
    {
        var part = ForbiddenChars().Replace(value ?? "", " ");
        part = Spaces().Replace(part, " ").Trim(' ', '.');
        return part.Length == 0 ? fallback : part;
    }

    /// <summary>Recompute the exact name an XML would have if it were saved now.</summary>
    public static string FilenamePrefix(Nfse.ParsedNfse note, Nfse.DocumentDirection direction)
    {
        var counterpart = direction == Nfse.DocumentDirection.Issued
            ? SafeFilenamePart(note.Taker.Name, "Tomador sem nome")
            : SafeFilenamePart(note.Provider.Name, "Prestador sem nome");
        var number = SafeFilenamePart(note.Fields.GetValueOrDefault("nNFSe", ""), "sem número");
        // 64 = the longest hash segment (SHA-256 hex = 64 chars).
        var overhead = $" - NFSe {number} - {note.Competence:yyyy-MM-dd} - ".Length;
        // Example: with note number "123" the overhead is 27, so the counterpart keeps at most 180
        // − 27 − 64 = 89 characters. Math.Max keeps at least 1 when the number is very long.
        var maxCounterpart = Math.Max(1, MaxFilenameStem - overhead - 64);
        if (counterpart.Length > maxCounterpart)
            counterpart = counterpart[..maxCounterpart].TrimEnd('.', ' ');
        return counterpart + $" - NFSe {number} - {note.Competence:yyyy-MM-dd} - ";
    }

    /// <summary>
    /// The path the XML of this note gets in <paramref name="directory"/>: the filename prefix plus the shortest
    /// piece of the access key's SHA-256 hash that is free, already holds this same note, or is
    /// <paramref name="current"/>; past the full hash a numbered suffix is added.
    /// </summary>
    public static string CanonicalXmlPath(string directory, Nfse.ParsedNfse note, Nfse.DocumentDirection direction, string current = null)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(note.AccessKey))).ToLowerInvariant();
        var prefix = FilenamePrefix(note, direction);
        // Tries 16, 24, … 64 hex characters. An occupant whose key cannot be read (ReadKey null)
        // never matches and counts as taken.
        for (var length = 16; length <= 64; length += 8)
        {
            var candidate = Path.Combine(directory, prefix + hash[..length] + ".xml");
            // A file being re-evaluated keeps its own name instead of moving on to a longer hash.
            if (current is not null && SamePath(candidate, current)) return candidate;
            if (!File.Exists(candidate)) return candidate;
            if (ReadKey(candidate) == note.AccessKey) return candidate;
        }
        for (var n = 2; ; n++)
        {
            var suffix = $"-{n}";
            // Keeps the stem within MaxFilenameStem. For "-2" the prefix is cut to 180 − 64 − 2 =
            // 114 characters.
            var shortPrefix = prefix.Length > MaxFilenameStem - 64 - suffix.Length ? prefix[..(MaxFilenameStem - 64 - suffix.Length)] : prefix;
            var candidate = Path.Combine(directory, shortPrefix + hash + suffix + ".xml");
            if (!File.Exists(candidate)) return candidate;
            if (ReadKey(candidate) == note.AccessKey) return candidate;
        }
    }

    /// <summary>
    /// Case-insensitive comparison of full paths, the way Windows treats names.
    /// </summary>
    public static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The access key an occupied candidate holds (to tell a duplicate import from a genuine collision), or null when it cannot be read.</summary>
    public static string ReadKey(string xmlPath)
    {
        try { return Nfse.NfseXml.TryReadAccessKey(File.ReadAllText(xmlPath, Encoding.UTF8)); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static readonly string[] Months = { "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho", "Julho", "Agosto", "Setembro", "Outubro", "Novembro", "Dezembro" };
}
