namespace IxraNex.Core.Nfse;

/// <summary>
/// Tabelas de referência do IBGE usadas no DANFSe. A UF sai dos dois primeiros dígitos
/// do código do município; a tabela de nomes dos municípios não acompanha o programa,
/// então o nome vem da própria nota (quem chama já cai nos nomes que ela traz).
/// </summary>
public static class ReferenceTables
{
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

    /// <summary>Sem a tabela de nomes do IBGE, nenhum nome: sempre null.</summary>
    public static string? MunicipalityName(string municipalityCode) => null;
}
