namespace IxraNex.Core.Nfse;

/// <summary>
/// Tabelas de referência do IBGE usadas no DANFSe. A UF sai dos dois primeiros dígitos
/// do código do município; o nome, da tabela de municípios do IBGE embutida no Core
/// (Assets/municipios-ibge.tsv: código de 7 dígitos, tabulação, nome).
/// </summary>
public static class ReferenceTables
{
    /// <summary>
    /// Keyed by the first two digits of the 7-digit IBGE municipality code.
    /// </summary>
    private static readonly Dictionary<string, string> States = new()
    {
        ["11"] = "RO", ["12"] = "AC", ["13"] = "AM", ["14"] = "RR", ["15"] = "PA", ["16"] = "AP", ["17"] = "TO",
        ["21"] = "MA", ["22"] = "PI", ["23"] = "CE", ["24"] = "RN", ["25"] = "PB", ["26"] = "PE", ["27"] = "AL",
        ["28"] = "SE", ["29"] = "BA", ["31"] = "MG", ["32"] = "ES", ["33"] = "RJ", ["35"] = "SP", ["41"] = "PR",
        ["42"] = "SC", ["43"] = "RS", ["50"] = "MS", ["51"] = "MT", ["52"] = "GO", ["53"] = "DF",
    };

    /// <summary>A sigla da UF de um código IBGE de município (7 dígitos); null se o código não é um.</summary>
    public static string? StateOf(string municipalityCode) =>
        municipalityCode.Length == 7 && municipalityCode.All(char.IsAsciiDigit)
            && States.TryGetValue(municipalityCode[..2], out var state) ? state : null;

    /// <summary>
    /// The table is read on the first name lookup only. With Lazy's default mode, an exception in
    /// ReadNames is cached and rethrown on every later lookup.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Names = new(ReadNames);

    /// <summary>O nome do município de um código IBGE (7 dígitos); null se a tabela não tem o código.</summary>
    public static string? MunicipalityName(string municipalityCode) =>
        Names.Value.TryGetValue(municipalityCode, out var name) ? name : null;

    private static Dictionary<string, string> ReadNames()
    {
        var names = new Dictionary<string, string>();
        // This name must match the embedded file's manifest name.
        using var stream = typeof(ReferenceTables).Assembly
            .GetManifestResourceStream("IxraNex.Core.Assets.municipios-ibge.tsv")!;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var tab = line.IndexOf('\t');
            // tab > 0 skips lines with no tab or an empty code. A repeated code keeps the last
            // name, and everything after the first tab becomes the name.
            if (tab > 0) names[line[..tab]] = line[(tab + 1)..];
        }
        return names;
    }
}
