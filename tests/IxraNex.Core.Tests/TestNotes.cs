/*
 * Builds NFS-e documents in the national layout and their cancellation events as XML strings, and
 * packs them as ADN batch items for the tests. Key makes the 50-digit access key that Note places
 * in the infNFSe and infDPS Id attributes and that Cancellation points at through chNFSe. Item
 * turns any of these strings into an AdnBatchItem with its NSU, gzipped and Base64-encoded.
 */
using System.Security;
using System.Text;
using IxraNex.Core.Sync;

namespace IxraNex.Core.Tests;

/// XML de NFS-e no leiaute nacional ("NFSe"/infNFSe/DPS/infDPS), do jeito que o ADN
/// distribui, e o evento de cancelamento (e101101): só o que NfseXml lê e o DANFSe desenha.
internal static class TestNotes
{
    /// <summary>
    /// The CNPJs and names of the issuing firm, its customer and its supplier, for the tests to
    /// pass to Note.
    /// </summary>
    public const string Firm = "11222333000181";
    public const string FirmName = "EMPRESA TESTE LTDA";
    public const string Customer = "33444555000106";
    public const string CustomerName = "CLIENTE EXEMPLO SA";
    public const string Supplier = "44555666000145";
    public const string SupplierName = "FORNECEDOR MODELO ME";

    /// <summary>
    /// The municipality code used in the key and in every location and address field of the note.
    /// </summary>
    private const string SaoPaulo = "3550308";

    /// A chave de 50 dígitos: município, ambiente, tipo de inscrição, CNPJ do emitente, número, AAMM, código e DV.
    public static string Key(string provider, int number) =>
        $"{SaoPaulo}12{provider}{number:D13}2503{number:D9}0";

    /// Uma NFS-e de `provider` para `taker`; `substitutes` é a chave da nota que ela substitui (chSubstda).
    public static string Note(int number, DateOnly competence, string provider, string providerName,
        string taker, string takerName, decimal value = 1000m, string? substitutes = null)
    {
        // Example: Key(Firm, 1) is 3550308, 12, 11222333000181, 0000000000001, 2503, 000000001 and
        // 0, 7+2+14+13+4+9+1 = 50 digits; the AAMM part is always 2503, whatever the competence.
        var key = Key(provider, number);
        // ISS at 2%: a value of 1000 gives 20.00.
        var iss = value * 0.02m;
        // Empty when the note replaces none, so the {subst} slot in the DPS stays blank.
        var subst = substitutes is null ? "" : $"""
            <subst><chSubstda>{substitutes}</chSubstda><cMotivo>99</cMotivo><xMotivo>Correção de valores</xMotivo></subst>
            """;
        // cStat is 100 for an ordinary note and 101 when it substitutes another; names go through
        // Escape so "&" or "<" keep the XML well formed.
        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <NFSe xmlns="http://www.sped.fazenda.gov.br/nfse" versao="1.00">
              <infNFSe Id="NFS{key}">
                <xLocEmi>São Paulo</xLocEmi>
                <xLocPrestacao>São Paulo</xLocPrestacao>
                <nNFSe>{number}</nNFSe>
                <cLocIncid>{SaoPaulo}</cLocIncid>
                <xLocIncid>São Paulo</xLocIncid>
                <xTribNac>Análise e desenvolvimento de sistemas.</xTribNac>
                <verAplic>SefinNac_1.0</verAplic>
                <ambGer>2</ambGer>
                <tpEmis>1</tpEmis>
                <cStat>{(substitutes is null ? 100 : 101)}</cStat>
                <dhProc>{competence:yyyy-MM-dd}T10:00:00-03:00</dhProc>
                <nDFSe>{number}</nDFSe>
                <emit>
                  <CNPJ>{provider}</CNPJ>
                  <xNome>{Escape(providerName)}</xNome>
                  <enderNac><xLgr>Rua Um</xLgr><nro>10</nro><xBairro>Centro</xBairro><cMun>{SaoPaulo}</cMun><UF>SP</UF><CEP>01001000</CEP></enderNac>
                </emit>
                <valores><vBC>{value:F2}</vBC><pAliqAplic>2.00</pAliqAplic><vISSQN>{iss:F2}</vISSQN><vTotalRet>0.00</vTotalRet><vLiq>{value:F2}</vLiq></valores>
                <DPS versao="1.00">
                  <infDPS Id="DPS{key[..42]}">
                    <tpAmb>2</tpAmb>
                    <dhEmi>{competence:yyyy-MM-dd}T09:00:00-03:00</dhEmi>
                    <verAplic>ERP 1.0</verAplic>
                    <serie>1</serie>
                    <nDPS>{number}</nDPS>
                    <dCompet>{competence:yyyy-MM-dd}</dCompet>
                    <tpEmit>1</tpEmit>
                    <cLocEmi>{SaoPaulo}</cLocEmi>
                    {subst}
                    <prest><CNPJ>{provider}</CNPJ><regTrib><opSimpNac>1</opSimpNac><regEspTrib>0</regEspTrib></regTrib></prest>
                    <toma>
                      <CNPJ>{taker}</CNPJ>
                      <xNome>{Escape(takerName)}</xNome>
                      <end><endNac><cMun>3509502</cMun><CEP>13015000</CEP></endNac><xLgr>Rua Barão de Jaguara</xLgr><nro>1000</nro><xBairro>Centro</xBairro></end>
                    </toma>
                    <serv>
                      <locPrest><cLocPrestacao>{SaoPaulo}</cLocPrestacao></locPrest>
                      <cServ><cTribNac>010101</cTribNac><xDescServ>Desenvolvimento de sistema, nota {number}</xDescServ></cServ>
                    </serv>
                    <valores>
                      <vServPrest><vServ>{value:F2}</vServ></vServPrest>
                      <trib><tribMun><tribISSQN>1</tribISSQN><tpRetISSQN>1</tpRetISSQN></tribMun><totTrib><indTotTrib>0</indTotTrib></totTrib></trib>
                    </valores>
                  </infDPS>
                </DPS>
              </infNFSe>
            </NFSe>
            """;
    }

    /// O evento de cancelamento (e101101) da nota `key`, como o ADN o distribui.
    public static string Cancellation(string key) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <evento xmlns="http://www.sped.fazenda.gov.br/nfse" versao="1.00">
          <infEvento Id="EVT{key}10110101">
            <verAplic>SefinNac_1.0</verAplic>
            <ambGer>2</ambGer>
            <nSeqEvento>1</nSeqEvento>
            <dhProc>2025-03-20T11:00:00-03:00</dhProc>
            <pedRegEvento versao="1.00">
              <infPedReg Id="PRE{key}101101">
                <tpAmb>2</tpAmb>
                <verAplic>ERP 1.0</verAplic>
                <dhEvento>2025-03-20T10:59:00-03:00</dhEvento>
                <CNPJAutor>{key[9..23]}</CNPJAutor>
                <chNFSe>{key}</chNFSe>
                <e101101><xDesc>Cancelamento de NFS-e</xDesc><cMotivo>1</cMotivo><xMotivo>Erro na emissão</xMotivo></e101101>
              </infPedReg>
            </pedRegEvento>
          </infEvento>
        </evento>
        """;

    /// O documento como vem no lote do ADN: gzip e Base64.
    public static AdnBatchItem Item(long nsu, string xml) =>
        new(nsu, Convert.ToBase64String(SafeGzip.Compress(Encoding.UTF8.GetBytes(xml))));

    /// <summary>
    /// SecurityElement.Escape replaces &amp;, &lt;, &gt;, quotes and apostrophes with their XML
    /// entities.
    /// </summary>
    private static string Escape(string text) => SecurityElement.Escape(text);
}
