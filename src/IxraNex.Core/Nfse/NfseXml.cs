/*
 * Turns NFS-e XML text into records. Load parses the string into an XElement tree with DTDs
 * prohibited and a character cap, and wraps XmlException in NfseFormatException so callers catch
 * one type. All lookups match on local name. Find takes the first match anywhere in a subtree,
 * Child looks only at direct children, and only an element's leading text node is read, so an
 * empty string stands for "absent" throughout. Parse builds a ParsedNfse from the infNFSe group,
 * its nested infDPS and the party blocks. ReadEvent builds an NfseEvent from the first known event
 * element found, and TryReadAccessKey runs the full Parse but returns null on format failure.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxraNex.Core.Nfse;

/// <summary>
/// Single failure type for unreadable or incomplete documents; when raised from an XmlException,
/// that exception is kept as the inner one.
/// </summary>
public sealed class NfseFormatException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// Reads NFS-e Nacional XML documents, whatever their nesting. Parsing is
/// namespace-insensitive: every element is matched by its local name. The parser
/// refuses DTDs and caps input size.
/// </summary>
public static class NfseXml
{
    /// <summary>
    /// Passed to MaxCharactersInDocument; a longer document makes the reader throw XmlException,
    /// which Load rethrows as NfseFormatException.
    /// </summary>
    private const int MaxCharacters = 50_000_000;

    /// <summary>Loads the XML defensively: no DTDs, no external entities, bounded size.</summary>
    public static XElement Load(string xml)
    {
        try
        {
            // With DtdProcessing.Prohibit, any DOCTYPE raises XmlException, and a null resolver
            // means nothing outside the given string is fetched.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0,
                MaxCharactersInDocument = MaxCharacters
            };
            // The reader is disposed when the try block ends, after XDocument.Load has consumed
            // it.
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            var document = XDocument.Load(reader);
            return document.Root ?? throw new NfseFormatException("XML vazio");
        }
        catch (XmlException exception)
        {
            // The Portuguese prefix plus the reader's message forms the user-facing text, and the
            // original exception is chained as inner.
            throw new NfseFormatException("XML inválido: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Includes root itself and returns the first match in document order, so a name that repeats
    /// in several groups (such as vBC) resolves to whichever appears first; Child is used where
    /// that would pick the wrong group.
    /// </summary>
    private static XElement? Find(XElement? root, string name)
        => root?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == name);

    private static XElement? Child(XElement? parent, string name)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// Returns "" when the child is missing, matching the empty-means-absent convention.
    /// </summary>
    private static string DirectChildText(XElement? parent, string name)
    {
        var child = Child(parent, name);
        return child is null ? "" : DirectText(child);
    }

    /// <summary>
    /// Reads only the first node, trimmed; if the first node is a child element or a comment, the
    /// result is "" even when text follows.
    /// </summary>
    private static string DirectText(XElement element) =>
        (element.FirstNode as XText)?.Value.Trim() ?? "";

    /// <summary>
    /// Tries each name in order and skips an element that exists but has no text. For example, with
    /// an empty CNPJ and CPF holding "123", First(root, "CNPJ", "CPF") gives "123". Only the first
    /// occurrence of each name is checked, so a later non-empty duplicate is not reached.
    /// </summary>
    private static string First(XElement? root, params string[] names)
    {
        if (root is null) return "";
        foreach (var name in names)
        {
            var element = Find(root, name);
            if (element is null) continue;
            var text = DirectText(element);
            if (text.Length > 0) return text;
        }
        return "";
    }

    /// <summary>
    /// Uses the invariant culture with Float style, so "1234.56" and "1e3" parse, while "1.234,56"
    /// or "" give null instead of throwing.
    /// </summary>
    public static decimal? Number(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;

    /// <summary>
    /// Once Cnpj.Normalize has run, a 14-character result goes to Cnpj.Format, and 11 ASCII digits
    /// get the CPF mask, e.g. "12345678901" becomes "123.456.789-01". Anything else is returned
    /// exactly as passed in.
    /// </summary>
    public static string FormatDocument(string value)
    {
        var digits = Cnpj.Normalize(value);
        if (digits.Length == 14) return Cnpj.Format(digits);
        if (digits.Length == 11 && digits.All(char.IsAsciiDigit))
            return $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}";
        return value;
    }

    /// <summary>
    /// Looks for enderNac before end, whatever their document order. Empty pieces are dropped,
    /// along with their separators. For example, xLgr "Rua A", nro "10", xBairro "Centro", xLoc
    /// "X", UF "SP" and CEP "01000000" give "Rua A, 10 - Centro - X / SP - CEP 01000000".
    /// </summary>
    private static string Address(XElement element)
    {
        var address = Find(element, "enderNac") ?? Find(element, "end");
        if (address is null) return "";
        var street = First(address, "xLgr");
        var number = First(address, "nro");
        var complement = First(address, "xCpl");
        var district = First(address, "xBairro");
        var municipio = First(address, "xLoc");
        var uf = First(address, "UF");
        var cep = First(address, "CEP");
        var line = string.Join(", ", new[] { street, number }.Where(s => s.Length > 0));
        var parts = new List<string> { line, complement, district };
        var cityLine = string.Join(" / ", new[] { municipio, uf }.Where(s => s.Length > 0));
        if (cityLine.Length > 0) parts.Add(cityLine);
        if (cep.Length > 0) parts.Add("CEP " + cep);
        return string.Join(" - ", parts.Where(p => p.Length > 0));
    }

    /// <summary>
    /// A missing block yields a Party with every field empty, so Merge and Parse never handle null.
    /// The document is taken from CNPJ, then CPF, then NIF. StreetLine is a comma-joined subset
    /// without city or CEP, and when address is null, First returns "" for cMun and CEP.
    /// </summary>
    private static Party ReadParty(XElement? element)
    {
        if (element is null) return new Party("", "", "", "", "", "", "", "", "");
        var address = Find(element, "enderNac") ?? Find(element, "end");
        var streetLine = address is null
            ? ""
            : string.Join(", ", new[]
            {
                First(address, "xLgr"),
                First(address, "nro"),
                First(address, "xCpl"),
                First(address, "xBairro"),
            }.Where(s => s.Length > 0));
        return new Party(
            First(element, "CNPJ", "CPF", "NIF"),
            First(element, "xNome"),
            First(element, "IM"),
            Address(element),
            First(element, "fone"),
            First(element, "email"),
            streetLine,
            First(address, "cMun"),
            First(address, "CEP"));
    }

    /// <summary>
    /// Field by field, an empty string in primary is treated as missing and the fallback's value is
    /// used instead.
    /// </summary>
    private static Party Merge(Party primary, Party fallback) =>
        new(
            primary.Document.Length > 0 ? primary.Document : fallback.Document,
            primary.Name.Length > 0 ? primary.Name : fallback.Name,
            primary.MunicipalRegistration.Length > 0 ? primary.MunicipalRegistration : fallback.MunicipalRegistration,
            primary.Address.Length > 0 ? primary.Address : fallback.Address,
            primary.Phone.Length > 0 ? primary.Phone : fallback.Phone,
            primary.Email.Length > 0 ? primary.Email : fallback.Email,
            primary.StreetLine.Length > 0 ? primary.StreetLine : fallback.StreetLine,
            primary.CityCode.Length > 0 ? primary.CityCode : fallback.CityCode,
            primary.Zip.Length > 0 ? primary.Zip : fallback.Zip);

    /// <summary>Labels for the retention codes.</summary>
    public static readonly IReadOnlyDictionary<string, string> RetentionLabels =
        new Dictionary<string, string>
        {
            ["1"] = "Não retido (1)",
            ["2"] = "Retido pelo tomador (2)",
            ["3"] = "Retido pelo intermediário (3)",
        };

    /// <summary>
    /// Matched against element local names by ReadEvent; finding one of these sets CancelsNote.
    /// </summary>
    private static readonly string[] CancellingEventCodes =
        ["e101101", "e105102", "e105104", "e305101"];

    /// <summary>
    /// Codes recognised as events that leave CancelsNote false.
    /// </summary>
    private static readonly string[] InformationalEventCodes =
        ["e101103", "e105105", "e202201", "e202205", "e203202", "e203206",
         "e204203", "e204207", "e205204", "e205208", "e305102", "e305103"];

    /// <summary>
    /// Reads a document event (cancellation, substitution, or an informational event over a
    /// prior NFS-e). Returns null when no known event code is present.
    /// </summary>
    public static NfseEvent? ReadEvent(string xml)
    {
        // A load failure propagates as NfseFormatException; only the absence of every known code
        // gives null.
        var root = Load(xml);
        // Collecting every local name once allows each candidate code to be tested against the
        // set.
        var names = root.DescendantsAndSelf().Select(e => e.Name.LocalName).ToHashSet();
        // Cancelling codes are tried first and array order decides, not document order, so a
        // document with both a cancelling and an informational element is reported with the
        // cancelling code.
        var code = CancellingEventCodes.Concat(InformationalEventCodes)
                                       .FirstOrDefault(names.Contains) ?? "";
        if (code.Length == 0) return null;

        // The key falls back from chNFSe to chNFSeVia, and the timestamp is kept as raw text.
        // e105102 is also in the cancelling list, so a substitution reports both flags true.
        return new NfseEvent(
            First(root, "chNFSe", "chNFSeVia"),
            code,
            First(root, "xDesc", "xMotivo"),
            First(root, "dhEvento", "dhRegEvento", "dhReg", "dhProc"),
            CancellingEventCodes.Contains(code),
            code == "e105102");
    }

    /// <summary>A stable content hash, for detecting changes to a note.</summary>
    public static string ContentHash(string xml) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml))).ToLowerInvariant();

    /// <summary>
    /// Parses an NFS-e nacional document into the tax-relevant subset. Throws
    /// NfseFormatException when the document is not a valid NFS-e.
    /// </summary>
    public static ParsedNfse Parse(string xml)
    {
        // Any failure below surfaces as NfseFormatException, which TryReadAccessKey relies on.
        var root = Load(xml);
        var info = Find(root, "infNFSe") ?? throw new NfseFormatException("XML sem grupo infNFSe");
        var idAttribute = info.Attribute("Id")?.Value ?? "";
        // Drops a leading "NFS" (ordinal, case-sensitive), so "NFS123" yields "123"; an Id without
        // that prefix is kept whole.
        var accessKey = idAttribute.StartsWith("NFS", StringComparison.Ordinal)
            ? idAttribute[3..]
            : idAttribute;

        // dps may be null; First then returns "", so a missing infDPS ends in the competence-date
        // exception below.
        var dps = Find(info, "infDPS");
        var competenceText = First(dps, "dCompet");
        if (accessKey.Length == 0)
            throw new NfseFormatException("XML sem chave de acesso da NFS-e");
        if (competenceText.Length == 0)
            throw new NfseFormatException("XML sem data de competência (dCompet)");
        // Only the first ten characters are parsed as yyyy-MM-dd, so any time or offset after them
        // is ignored; shorter text is rejected.
        if (competenceText.Length < 10
            || !DateOnly.TryParseExact(
                competenceText[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var competence))
            throw new NfseFormatException("Data de competência inválida");

        // The prestador block takes precedence; emit completes whatever prestador lacks.
        var prestador = Find(dps, "prest");
        // Fields missing from prest are filled from emit, which is searched anywhere under
        // infNFSe.
        var provider = Merge(ReadParty(prestador), ReadParty(Find(info, "emit")));
        // Absent taker, intermediary or destination blocks become all-empty parties rather than
        // null.
        var taker = ReadParty(Find(dps, "toma"));
        var intermediary = ReadParty(Find(dps, "interm"));
        var destination = ReadParty(Find(dps, "dest"));

        // Child restricts this to the valores group directly under infNFSe, and DirectChildText
        // reads only its direct children, so same-named values inside IBSCBS or DPS groups are not
        // picked up.
        var nfseValues = Child(info, "valores");
        // nfseText searches the whole infNFSe subtree, infDPS included, while dpsText is limited
        // to infDPS.
        string nfseText(string name) => First(info, name);
        string dpsText(string name) => First(dps, name);
        string nfseValue(string name) => nfseValues is null ? "" : DirectChildText(nfseValues, name);
        // PIS/COFINS fields are read only beneath infDPS/valores/trib; if that path is missing,
        // pis is null and the related fields become "".
        var pis = Find(Child(Child(dps, "valores"), "trib"), "piscofins");
        var ibscbs = Child(dps, "IBSCBS");
        var ibscbsValues = Child(Child(info, "IBSCBS"), "valores");

        // Values stay raw strings, "" when absent, and are not converted; Number can convert them.
        // Some keys rename their element (verAplicNFSe/verAplicDPS, tpEmitNFSe, provFone).
        // Fallbacks: vServ to vTotNF, pAliqAplic to the DPS pAliq, cClassTrib from the DPS IBSCBS
        // group to any in infNFSe.
        var fields = new Dictionary<string, string>
        {
            ["xLocEmi"] = nfseText("xLocEmi"),
            ["xLocPrestacao"] = nfseText("xLocPrestacao"),
            ["nNFSe"] = nfseText("nNFSe"),
            ["cLocIncid"] = nfseText("cLocIncid"),
            ["xLocIncid"] = nfseText("xLocIncid"),
            ["xTribNac"] = nfseText("xTribNac"),
            ["xTribMun"] = nfseText("xTribMun"),
            ["verAplicNFSe"] = nfseText("verAplic"),
            ["ambGer"] = nfseText("ambGer"),
            ["tpEmitNFSe"] = dpsText("tpEmit"),
            ["cStat"] = nfseText("cStat"),
            ["dhProc"] = nfseText("dhProc"),
            ["nDFSe"] = nfseText("nDFSe"),
            ["tpAmb"] = dpsText("tpAmb"),
            ["dhEmi"] = dpsText("dhEmi"),
            ["verAplicDPS"] = dpsText("verAplic"),
            ["serie"] = dpsText("serie"),
            ["nDPS"] = dpsText("nDPS"),
            ["dCompet"] = competenceText,
            ["cLocEmi"] = dpsText("cLocEmi"),
            ["cLocPrestacao"] = First(Find(dps, "serv"), "cLocPrestacao"),
            ["cTribNac"] = dpsText("cTribNac"),
            ["cTribMun"] = dpsText("cTribMun"),
            ["cNBS"] = dpsText("cNBS"),
            ["cPaisPrestacao"] = dpsText("cPaisPrestacao"),
            ["xDescServ"] = dpsText("xDescServ"),
            ["xInfComp"] = dpsText("xInfComp"),
            ["vServ"] = dpsText("vServ") is { Length: > 0 } v ? v : nfseText("vTotNF"),
            ["vBC"] = nfseValue("vBC"),
            ["pAliqAplic"] = nfseValue("pAliqAplic") is { Length: > 0 } p ? p : dpsText("pAliq"),
            ["vISSQN"] = nfseValue("vISSQN"),
            ["tribISSQN"] = dpsText("tribISSQN"),
            ["tpRetISSQN"] = dpsText("tpRetISSQN"),
            ["opSimpNac"] = First(prestador, "opSimpNac"),
            ["regApTribSN"] = First(prestador, "regApTribSN"),
            ["regEspTrib"] = First(prestador, "regEspTrib"),
            ["tpImunidade"] = dpsText("tpImunidade"),
            ["tpSusp"] = dpsText("tpSusp"),
            ["nProcesso"] = dpsText("nProcesso"),
            ["cPaisResult"] = dpsText("cPaisResult"),
            ["vTotalRet"] = nfseValue("vTotalRet"),
            ["vLiq"] = nfseValue("vLiq"),
            ["vRetIRRF"] = nfseText("vRetIRRF"),
            ["vRetCP"] = nfseText("vRetCP"),
            ["vRetCSLL"] = nfseText("vRetCSLL"),
            ["vPis"] = nfseText("vPis"),
            ["vCofins"] = nfseText("vCofins"),
            ["tpRetPisCofins"] = First(pis, "tpRetPisCofins"),
            ["CSTPisCofins"] = First(pis, "CST"),
            ["vBCPisCofins"] = First(pis, "vBCPisCofins"),
            ["pAliqPis"] = First(pis, "pAliqPis"),
            ["pAliqCofins"] = First(pis, "pAliqCofins"),
            ["vDescIncond"] = nfseText("vDescIncond"),
            ["vDescCond"] = nfseText("vDescCond"),
            ["vDedRed"] = nfseText("vDedRed"),
            ["chSubstda"] = nfseText("chSubstda"),
            ["finNFSe"] = dpsText("finNFSe"),
            ["indFinal"] = dpsText("indFinal"),
            ["cObra"] = dpsText("cObra"),
            ["inscImobFisc"] = dpsText("inscImobFisc"),
            ["idAtvEvt"] = dpsText("idAtvEvt"),
            ["docRef"] = dpsText("docRef"),
            ["idDocTec"] = dpsText("idDocTec"),
            ["xPed"] = dpsText("xPed"),
            ["xItemPed"] = dpsText("xItemPed"),
            ["xOutInf"] = nfseText("xOutInf"),
            ["CST"] = First(ibscbs, "CST"),
            ["cClassTrib"] = First(ibscbs, "cClassTrib") is { Length: > 0 } c ? c : nfseText("cClassTrib"),
            ["pIBSUF"] = nfseText("pIBSUF"),
            ["pIBSMun"] = nfseText("pIBSMun"),
            ["pCBS"] = nfseText("pCBS"),
            ["vIBSUF"] = nfseText("vIBSUF"),
            ["vIBSMun"] = nfseText("vIBSMun"),
            ["vCBS"] = nfseText("vCBS"),
            ["vIBSTot"] = nfseText("vIBSTot"),
            ["vTotNF"] = First(Find(info, "totCIBS"), "vTotNF"),
            ["vBCIBS"] = ibscbsValues is null ? "" : DirectChildText(ibscbsValues, "vBC"),
            ["cIndOp"] = nfseText("cIndOp"),
            ["cLocalidadeIncid"] = nfseText("cLocalidadeIncid"),
            ["xLocalidadeIncid"] = nfseText("xLocalidadeIncid"),
            ["pRedAliqUF"] = nfseText("pRedAliqUF"),
            ["pRedAliqMun"] = nfseText("pRedAliqMun"),
            ["pRedAliqCBS"] = nfseText("pRedAliqCBS"),
            ["pAliqEfetUF"] = nfseText("pAliqEfetUF"),
            ["pAliqEfetMun"] = nfseText("pAliqEfetMun"),
            ["pAliqEfetCBS"] = nfseText("pAliqEfetCBS"),
            ["provFone"] = First(prestador, "fone"),
            ["provEmail"] = First(prestador, "email"),
            ["vDR"] = First(Find(dps, "vDedRed"), "vDR"),
            ["nBM"] = dpsText("nBM"),
            ["tpBM"] = nfseValue("tpBM"),
            ["vCalcDR"] = nfseValue("vCalcDR"),
            ["vCalcBM"] = nfseValue("vCalcBM"),
            ["vRedBCBM"] = dpsText("vRedBCBM"),
            ["indDest"] = dpsText("indDest"),
            ["vCalcReeRepRes"] = ibscbsValues is null ? "" : DirectChildText(ibscbsValues, "vCalcReeRepRes"),
            ["pTotTribFed"] = dpsText("pTotTribFed"),
            ["pTotTribEst"] = dpsText("pTotTribEst"),
            ["pTotTribMun"] = dpsText("pTotTribMun"),
            ["vTotTribFed"] = dpsText("vTotTribFed"),
            ["vTotTribEst"] = dpsText("vTotTribEst"),
            ["vTotTribMun"] = dpsText("vTotTribMun"),
        };

        // The hash is computed over the exact input string, so a reformatted copy of the same note
        // gets a different hash.
        return new ParsedNfse(accessKey, competence, ContentHash(xml),
            provider, taker, intermediary, fields, destination);
    }

    /// <summary>Returns the access key, or null when the document cannot be parsed.</summary>
    public static string? TryReadAccessKey(string xml)
    {
        // Runs the full Parse, so a document that has a key but, for example, lacks dCompet still
        // returns null; exceptions of other types propagate.
        try
        {
            return Parse(xml).AccessKey;
        }
        catch (NfseFormatException)
        {
            return null;
        }
    }
}
