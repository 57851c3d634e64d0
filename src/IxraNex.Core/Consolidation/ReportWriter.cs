/*
 * Builds an Excel workbook with ClosedXML from NFS-e XML files and returns how many notes it
 * contains. Every Write overload ends in the one that takes parsed notes. That overload lends
 * municipality names across notes, sorts the notes, wraps each one in a NoteRow and builds the
 * column list for the chosen direction. It then adds the sheets in a fixed order: Notas, Resumo,
 * the optional Por competência, and Conferência. Retention and net-value verdicts are worked out
 * once in the NoteRow helpers, and the detail grid, the summary counts and the Conferência sheet
 * all read those same verdicts. The workbook is saved to a temporary file first and then moved
 * over the requested output.
 */
using System.Globalization;
using ClosedXML.Excel;
using IxraNex.Core.Nfse;

namespace IxraNex.Core.Consolidation;

/// <summary>
/// Relatório Excel com os detalhes das notas (um arquivo XML e um PDF por nota, na
/// mesma pasta), um resumo e uma aba de conferência.
/// </summary>
public static class ReportWriter
{
    /// <summary>
    /// Fixed layout of the Notas sheet: the group band sits in row 1, the column titles in row 2,
    /// and notes start in row 3. WriteNotes, and any code that reads the sheet back, depend on
    /// these three numbers.
    /// </summary>
    public const int BandRow = 1;
    public const int HeaderRow = 2;
    public const int FirstDataRow = 3;
    /// <summary>
    /// These titles do two jobs. They name the XML and PDF columns, and they are the text written
    /// into those cells. WriteNotes finds the link columns by comparing titles with these
    /// constants, so renaming a column breaks the links.
    /// </summary>
    public const string XmlHeader = "XML";
    public const string PdfHeader = "PDF";
    public const string KeyHeader = "Chave de acesso";
    public const string MunicipalityHeader = "Município de incidência do ISS";

    // Os grupos ficam contíguos para que cada um receba uma única faixa na linha 1.
    // O nome é a chave das cores em GroupColors.
    private const string Identification = "Identificação";
    /// <summary>
    /// Group names are keys into GroupColors. Every group used in BuildColumns must appear there,
    /// or the dictionary lookup in WriteNotes throws.
    /// </summary>
    private const string Values = "Valores";
    private const string Iss = "ISS";
    private const string Federal = "Tributos federais";
    private const string Reform = "Reforma Tributária";
    private const string Service = "Serviço";
    private const string Document = "Documento";

    /// <summary>
    /// Shared palette for all sheets. Line is the border colour and Muted the colour of secondary
    /// text.
    /// </summary>
    private const string Navy = "#1F2A6B";
    private const string Blue = "#2340B5";
    private const string Soft = "#F4F6FB";
    private const string Line = "#D5DBE7";
    private const string Muted = "#6B7785";
    /// <summary>
    /// Excel number format: thousands separator and two decimals.
    /// </summary>
    private const string MoneyFormat = "#,##0.00";

    /// <summary>
    /// Verdict texts that different code paths compare by equality: CheckNet and RetentionCheck
    /// produce them, and the summary counts and the Conferência reasons test for them.
    /// </summary>
    private const string NetWithoutRetentions = "Líquido sem desconto das retenções";
    private const string NoRetentionTotal = "XML sem total";

    // Parcela de vRetCSLL no valor do serviço que indica o que o campo traz: 4,65% é o
    // agregado PIS + COFINS + CSLL, 1% só a CSLL e 3% só a COFINS. Acima de 2% o valor
    // já é o agregado, e somar vPis e vCofins contaria esses tributos duas vezes.
    private const decimal AggregatedCsllShare = 0.02m;
    /// <summary>
    /// EstimateCsll compares a note's vRetCSLL share against these three reference shares using
    /// Near, which allows ±0.0005. For example, 46.50 on a service of 1,000.00 gives 0.0465 and
    /// matches AggregatedShare.
    /// </summary>
    private const decimal AggregatedShare     = 0.0465m;
    private const decimal CsllOnlyShare       = 0.01m;
    private const decimal CofinsOnlyShare     = 0.03m;


    /// <summary>
    /// Maps each group to its band and header colour. Lookups use the indexer, so an unknown group
    /// raises KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> GroupColors = new()
    {
        [Identification] = Navy,
        [Values]         = Blue,
        [Iss]            = "#1B7F6B",
        [Federal]        = "#8A5A00",
        [Reform]         = "#6B2D8C",
        [Service]        = "#4A5560",
        [Document]       = "#2B3A47",
    };

    /// <summary>
    /// Labels for opSimpNac. Mapped shows an unknown code as "Código &lt;code&gt;" and an empty
    /// code as an empty cell.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TaxRegime = new Dictionary<string, string>
    {
        ["1"] = "Não optante",
        ["2"] = "MEI",
        ["3"] = "Simples Nacional (ME/EPP)",
    };

    /// <summary>
    /// Labels for tribISSQN, resolved through Mapped in the same way.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IssTaxation = new Dictionary<string, string>
    {
        ["1"] = "Tributável",
        ["2"] = "Imunidade",
        ["3"] = "Exportação",
        ["4"] = "Não incidência",
    };

    /// <summary>
    /// Labels for tpRetISSQN. In CalculateRetention, codes 2 and 3 are the ones that add vISSQN to
    /// the retention total.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IssRetention = new Dictionary<string, string>
    {
        ["1"] = "Não retido",
        ["2"] = "Retido pelo tomador",
        ["3"] = "Retido pelo intermediário",
    };

    /// <summary>
    /// Labels for tpRetPisCofins. WithheldPisCofinsCsll treats codes 1, 3 and 4 as PIS/COFINS being
    /// withheld; for every other code these labels are display only.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PisCofinsRetention = new Dictionary<string, string>
    {
        ["0"] = "Nada retido",
        ["1"] = "PIS/COFINS retidos",
        ["2"] = "PIS/COFINS não retidos",
        ["3"] = "PIS/COFINS/CSLL retidos",
        ["4"] = "PIS/COFINS retidos, CSLL não",
        ["5"] = "PIS retido, COFINS/CSLL não",
        ["6"] = "COFINS retida, PIS/CSLL não",
        ["7"] = "PIS não retido, COFINS/CSLL retidas",
        ["8"] = "PIS/COFINS não retidos, CSLL retida",
        ["9"] = "COFINS não retida, PIS/CSLL retidos",
    };

    /// <summary>
    /// Uma coluna do relatório: título, grupo, largura, formato numérico, valor extraído
    /// da nota e a origem do valor no XML (mostrada no comentário do cabeçalho).
    /// </summary>
    private sealed record ReportColumn(
        string Title,
        string Group,
        double Width,
        string? Format,
        Func<NoteRow, object?> Value,
        string Source);

    /// <summary>Uma nota já lida, com os valores derivados usados no relatório.</summary>
    private sealed class NoteRow(ParsedNfse note, string xmlPath, string? pdfPath,
        IReadOnlyDictionary<string, string> municipalities)
    {
        /// <summary>
        /// The members below have no cache: derived values such as CalculatedRetention are
        /// recalculated from the fields on every read, including once per column and once per
        /// summary pass.
        /// </summary>
        public ParsedNfse Note { get; } = note;
        public string XmlPath { get; } = xmlPath;
        public string? PdfPath { get; } = pdfPath;

        /// <summary>
        /// Returns the note's field dictionary. Most members index it directly, so they expect the
        /// parser to supply each key they read.
        /// </summary>
        public IReadOnlyDictionary<string, string> F => Note.Fields;

        /// <summary>
        /// Returns null when the key is absent; otherwise the result is whatever NfseXml.Number
        /// gives for the text. All sums treat null as zero.
        /// </summary>
        public decimal? Dec(string key) => F.TryGetValue(key, out var text) ? NfseXml.Number(text) : null;

        // O XML traz alíquotas em pontos percentuais; a planilha formata frações.
        public decimal? Percent(string key) => Dec(key) / 100m;

        /// <summary>
        /// Uses the effective rate when it parses and falls back to the nominal one otherwise. For
        /// example, with pAliqEfetCBS absent and pCBS "0.90", the result is 0.009.
        /// </summary>
        public decimal? AppliedRate(string effective, string nominal) => Percent(effective) ?? Percent(nominal);

        /// <summary>
        /// Chooses the first available of: the note's own xLocIncid; a name borrowed from another
        /// note with the same cLocIncid through the map built in Write; "IBGE " followed by the
        /// code; an empty string when there is no code.
        /// </summary>
        public string Municipality
        {
            get
            {
                if (F["xLocIncid"].Length > 0)
                    return F["xLocIncid"];
                if (municipalities.TryGetValue(F["cLocIncid"], out var name))
                    return name;
                return F["cLocIncid"].Length > 0 ? "IBGE " + F["cLocIncid"] : "";
            }
        }

        /// <summary>
        /// Shared by the retention column, RetentionCheck, CheckNet, the summary totals and the
        /// Conferência sheet, so all of them use the same figure.
        /// </summary>
        public decimal CalculatedRetention => CalculateRetention(this);

        public decimal FederalWithheld => WithheldPisCofinsCsll(this);

        public decimal? EstimatedCsll => EstimateCsll(this);

        /// <summary>
        /// The value as a fraction of vServ. It is null when the value is null or vServ is missing
        /// or not positive. For example, vRetIRRF 15.00 on vServ 1,000.00 gives 0.015, shown as
        /// 1.50%.
        /// </summary>
        public decimal? ShareOfService(decimal? value)
            => value is { } amount && Dec("vServ") is { } service && service > 0m ? amount / service : null;

        /// <summary>
        /// Prefers the processing timestamp and falls back to the emission timestamp. Write sorts
        /// by the same choice.
        /// </summary>
        public string IssuedAt => F["dhProc"].Length > 0 ? F["dhProc"] : F["dhEmi"];

        /// <summary>
        /// Returns one of three verdicts. OK means the informed total is within one cent of the
        /// calculated one, or there is no informed total and nothing was calculated. Divergente
        /// means the two differ. NoRetentionTotal means vTotalRet is missing but the components add
        /// up to something. For example, informed 111.50 against calculated 111.50 gives "OK".
        /// </summary>
        public string RetentionCheck
        {
            get
            {
                if (Dec("vTotalRet") is { } informed)
                    return Math.Abs(informed - CalculatedRetention) < 0.01m ? "OK" : "Divergente";
                return CalculatedRetention > 0m ? NoRetentionTotal : "OK";
            }
        }

        /// <summary>
        /// Returns "", "OK", NetWithoutRetentions or "Divergente"; see CheckNet.
        /// </summary>
        public string NetCheck => CheckNet(this);

        /// <summary>
        /// True when at least one of the seven reform fields checked by LacksReformGroup has text.
        /// </summary>
        public bool HasReform => !LacksReformGroup(Note);
    }

    // IRRF + INSS + PIS/COFINS/CSLL retidos + ISS, este só quando retido pelo tomador ou intermediário.
    private static decimal CalculateRetention(NoteRow r)
    {
        // Example: vRetIRRF 15.00, vRetCP missing, 46.50 withheld federal, tpRetISSQN "2" and
        // vISSQN 50.00 give 15.00 + 0 + 46.50 + 50.00 = 111.50. With tpRetISSQN "1", the ISS is
        // left out and the result is 61.50.
        string issRetention = r.F["tpRetISSQN"];
        decimal iss = issRetention is "2" or "3" ? r.Dec("vISSQN") ?? 0m : 0m;
        return Math.Round((r.Dec("vRetIRRF") ?? 0m) + (r.Dec("vRetCP") ?? 0m) + WithheldPisCofinsCsll(r) + iss, 2);
    }

    /// <summary>
    /// PIS and COFINS are added to vRetCSLL in two cases: the retention code is 1, 3 or 4, or the
    /// code is empty and vRetCSLL is positive (&amp;&amp; binds tighter than ||). Even then,
    /// nothing is added when vRetCSLL is already above 2% of the service.
    /// </summary>
    private static decimal WithheldPisCofinsCsll(NoteRow r)
    {
        decimal csll = r.Dec("vRetCSLL") ?? 0m;
        decimal pisCofins = (r.Dec("vPis") ?? 0m) + (r.Dec("vCofins") ?? 0m);
        string retention = r.F["tpRetPisCofins"];
        // For example, vServ 1,000.00 with vRetCSLL 10.00 gives 0.01, not aggregated. Code "1"
        // with vPis 6.50 and vCofins 30.00 then yields 46.50. With vRetCSLL 46.50 the share is
        // 0.0465, so only 46.50 is returned.
        bool aggregated = r.Dec("vServ") is { } service && service > 0m && csll / service > AggregatedCsllShare;
        bool withheld = retention is "1" or "3" or "4";
        return Math.Round((withheld || retention.Length == 0 && csll > 0m) && !aggregated ? csll + pisCofins : csll, 2);
    }

    /// <summary>
    /// Returns null when vRetCSLL is missing or not positive, when vServ does not allow a share, or
    /// when the share matches none of the three reference shares.
    /// </summary>
    private static decimal? EstimateCsll(NoteRow r)
    {
        if (r.Dec("vRetCSLL") is not { } csll || csll <= 0m || r.ShareOfService(csll) is not { } share)
            return null;
        // The aggregated 4.65% holds PIS 0.65% plus COFINS 3%, so 3.65% of the service is removed.
        // For example, 46.50 − 1,000.00 × 0.0365 = 10.00.
        if (Near(share, AggregatedShare))
            return Math.Round(csll - (r.Dec("vServ") ?? 0m) * 0.0365m, 2);
        if (Near(share, CsllOnlyShare))
            return csll;
        // A share near 3% means the field carries only COFINS, so the CSLL is zero rather than
        // unknown.
        return Near(share, CofinsOnlyShare) ? 0m : null;
    }

    /// <summary>
    /// A tolerance of half a hundredth of a percentage point absorbs rounding of the withheld
    /// amount to cents.
    /// </summary>
    private static bool Near(decimal share, decimal expected) => Math.Abs(share - expected) <= 0.0005m;

    /// <summary>
    /// Without vServ or vLiq there is nothing to compare, so the verdict is empty. Empty verdicts
    /// are neither highlighted nor listed on Conferência.
    /// </summary>
    private static string CheckNet(NoteRow r)
    {
        if (r.Dec("vServ") is not { } service || r.Dec("vLiq") is not { } net)
            return "";
        // Example: vServ 1,000.00 with no discounts gives 1,000.00. A calculated retention of
        // 46.50 and vLiq 953.50 gives "OK". A vLiq of 1,000.00 equals the gross, so it gives
        // NetWithoutRetentions. Any other vLiq gives "Divergente".
        decimal gross = Math.Round(service - (r.Dec("vDescIncond") ?? 0m) - (r.Dec("vDescCond") ?? 0m), 2);
        decimal retention = r.CalculatedRetention;
        if (Math.Abs(gross - retention - net) < 0.01m)
            return "OK";
        // The "net without retentions" reading applies only when something was actually withheld;
        // with zero retention every mismatch is "Divergente".
        return retention > 0m && Math.Abs(gross - net) < 0.01m ? NetWithoutRetentions : "Divergente";
    }

    /// <summary>
    /// Absent keys are read as empty strings, so a note without any of these fields counts as
    /// lacking the reform group.
    /// </summary>
    public static bool LacksReformGroup(ParsedNfse note)
        => new[] { "CST", "cClassTrib", "vIBSUF", "vIBSMun", "vCBS", "vIBSTot", "vTotNF" }
            .All(name => note.Fields.GetValueOrDefault(name, "").Length == 0);

    private static object? Number(string text) => NfseXml.Number(text);

    // Números inteiros viram célula numérica; o resto (zeros à esquerda inclusive) fica texto.
    private static object IntegerOrText(string text)
    {
        if (text.Length > 0 && text.All(char.IsAsciiDigit)
            && long.TryParse(text, CultureInfo.InvariantCulture, out var number))
            return number;
        return text;
    }

    /// <summary>
    /// Parses with the offset and keeps the clock time as written, dropping the offset. Text that
    /// does not parse gives null and a blank cell.
    /// </summary>
    private static DateTime? Timestamp(string text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.DateTime
            : null;

    /// <summary>
    /// Empty codes stay blank so that a missing field does not show up as "Código ".
    /// </summary>
    private static string Mapped(IReadOnlyDictionary<string, string> labels, string code)
    {
        if (code.Length == 0)
            return "";
        return labels.TryGetValue(code, out var label) ? label : "Código " + code;
    }

    /// <summary>
    /// Colunas do relatório na ordem em que aparecem (esquerda para a direita).
    /// </summary>
    private static List<ReportColumn> BuildColumns(DocumentDirection direction)
    {
        // Column order matters: WriteNotes finds the XML and PDF columns and the Conferência
        // columns by title, not by position.
        var columns = new List<ReportColumn>();

        void Add(string title, string group, double width, string? format, Func<NoteRow, object?> value, string source)
            => columns.Add(new ReportColumn(title, group, width, format, value, source));

        // The cell receives a DateTime, or null when the timestamp does not parse; the format
        // shows day, month, hour and minute.
        Add("Data de emissão", Identification, 17, "dd/mm/yyyy hh:mm",
            row => Timestamp(row.IssuedAt), "dhProc (emissão da NFS-e)");
        Add("Competência", Identification, 14, "mm/yyyy",
            row => row.Note.Competence.ToDateTime(TimeOnly.MinValue), "DPS/dCompet");
        Add("Nº da NFS-e", Identification, 12, "0",
            row => IntegerOrText(row.F["nNFSe"]), "nNFSe");
        // Unclassified notes show both parties. Issued and Received notes show only the
        // counterparty, so the column count depends on the direction.
        if (direction == DocumentDirection.Unclassified)
        {
            Add("Prestador", Identification, 42, null,
                row => row.Note.Provider.Name, "emit/xNome");
            Add("CNPJ / CPF do prestador", Identification, 20, null,
                row => NfseXml.FormatDocument(row.Note.Provider.Document), "emit/CNPJ");
            Add("Tomador", Identification, 42, null,
                row => row.Note.Taker.Name, "toma/xNome");
            Add("CNPJ / CPF do tomador", Identification, 20, null,
                row => NfseXml.FormatDocument(row.Note.Taker.Document), "toma/CNPJ");
        }
        else
        {
            // A contraparte vira cliente ou fornecedor e o documento segue a mesma escolha.
            bool issued = direction == DocumentDirection.Issued;
            Add(issued ? "Cliente (tomador)" : "Fornecedor (prestador)", Identification, 42, null,
                row => issued ? row.Note.Taker.Name : row.Note.Provider.Name,
                issued ? "toma/xNome" : "emit/xNome");
            Add("CNPJ / CPF", Identification, 20, null,
                row => NfseXml.FormatDocument(issued ? row.Note.Taker.Document : row.Note.Provider.Document),
                issued ? "toma/CNPJ" : "emit/CNPJ");
        }
        // See NoteRow.Municipality for how the name is chosen, including names borrowed from other
        // notes.
        Add(MunicipalityHeader, Identification, 22, null,
            row => row.Municipality, "xLocIncid (ou cLocIncid)");

        Add("Valor do serviço", Values, 15, MoneyFormat,
            row => row.Dec("vServ"), "vServ");
        Add("Desconto incondicionado", Values, 14, MoneyFormat,
            row => row.Dec("vDescIncond"), "vDescIncond");
        Add("Desconto condicionado", Values, 14, MoneyFormat,
            row => row.Dec("vDescCond"), "vDescCond");
        Add("Retenções informadas no XML", Values, 16, MoneyFormat,
            row => row.Dec("vTotalRet"), "vTotalRet");
        // The Source text ends up as the header comment, giving the reader the formula behind the
        // column.
        Add("Retenções calculadas (componentes)", Values, 17, MoneyFormat,
            row => row.CalculatedRetention, "calculado: IRRF + INSS + PIS/COFINS/CSLL retidos + ISS retido");
        // Title starts with "Conferência", which WriteNotes uses to highlight any verdict other
        // than OK.
        Add("Conferência das retenções", Values, 14, null,
            row => row.RetentionCheck, "calculado");
        Add("Valor líquido", Values, 15, MoneyFormat,
            row => row.Dec("vLiq"), "vLiq");
        Add("Conferência do líquido", Values, 20, null,
            row => row.NetCheck, "calculado");

        Add("Regime do prestador", Iss, 27, null,
            row => Mapped(TaxRegime, row.F["opSimpNac"]), "prest/regTrib/opSimpNac");
        Add("Tributação do ISS", Iss, 16, null,
            row => Mapped(IssTaxation, row.F["tribISSQN"]), "tribISSQN");
        Add("ISS retido?", Iss, 18, null,
            row => Mapped(IssRetention, row.F["tpRetISSQN"]), "tpRetISSQN");
        Add("Base de cálculo do ISS", Iss, 15, MoneyFormat,
            row => row.Dec("vBC"), "infNFSe/valores/vBC");
        // Percent divides the XML's percentage points by 100, so 5.00 is stored as 0.05 and shown
        // as 5.00%.
        Add("Alíquota do ISS", Iss, 11, "0.00%",
            row => row.Percent("pAliqAplic"), "pAliqAplic");
        Add("ISS apurado", Iss, 13, MoneyFormat,
            row => row.Dec("vISSQN"), "vISSQN");

        Add("Retenção PIS/COFINS/CSLL", Federal, 18, null,
            row => Mapped(PisCofinsRetention, row.F["tpRetPisCofins"]), "tpRetPisCofins");
        Add("CST PIS/COFINS", Federal, 11, null,
            row => row.F["CSTPisCofins"], "piscofins/CST");
        Add("Base PIS/COFINS", Federal, 13, MoneyFormat,
            row => row.Dec("vBCPisCofins"), "piscofins/vBCPisCofins");
        Add("Alíquota PIS", Federal, 10, "0.00%",
            row => row.Percent("pAliqPis"), "piscofins/pAliqPis");
        Add("PIS", Federal, 10, MoneyFormat,
            row => row.Dec("vPis"), "vPis (valor informado no XML: pode ser o débito próprio do prestador e não necessariamente retenção (veja a coluna Retenção PIS/COFINS/CSLL))");
        Add("Alíquota COFINS", Federal, 11, "0.00%",
            row => row.Percent("pAliqCofins"), "piscofins/pAliqCofins");
        Add("COFINS", Federal, 10, MoneyFormat,
            row => row.Dec("vCofins"), "vCofins (valor informado no XML: pode ser o débito próprio do prestador e não necessariamente retenção (veja a coluna Retenção PIS/COFINS/CSLL))");
        // Null when EstimateCsll recognises no known share, which leaves the cell blank.
        Add("CSLL (estimada)", Federal, 13, MoneyFormat,
            row => row.EstimatedCsll,
            "estimado a partir de vRetCSLL: 1% do serviço no leiaute antigo; no agregado de 4,65%, vRetCSLL − 0,65% − 3% do serviço; só COFINS (3%), zero; outros casos ficam em branco");
        // ShareOfService of a null estimate is null, so this rate stays blank whenever the
        // estimate does.
        Add("Alíquota CSLL (estimada)", Federal, 12, "0.00%",
            row => row.ShareOfService(row.EstimatedCsll),
            "calculado: CSLL estimada ÷ valor do serviço");
        Add("PIS+COFINS+CSLL retidos", Federal, 16, MoneyFormat,
            row => row.FederalWithheld,
            "calculado: vRetCSLL e, quando retidos, vPis + vCofins (veja Retenções calculadas)");
        Add("IRRF retido", Federal, 12, MoneyFormat,
            row => row.Dec("vRetIRRF"), "vRetIRRF");
        Add("Alíquota IRRF (calculada)", Federal, 12, "0.00%",
            row => row.ShareOfService(row.Dec("vRetIRRF")),
            "calculado: vRetIRRF ÷ valor do serviço (o XML não traz a alíquota)");
        Add("INSS retido", Federal, 12, MoneyFormat,
            row => row.Dec("vRetCP"), "vRetCP");
        Add("Alíquota INSS (calculada)", Federal, 12, "0.00%",
            row => row.ShareOfService(row.Dec("vRetCP")),
            "calculado: vRetCP ÷ valor do serviço (o XML não traz a alíquota)");

        // Derived from LacksReformGroup, so "Sim" means at least one of its seven fields is
        // present.
        Add("Tem IBS/CBS?", Reform, 11, null,
            row => row.HasReform ? "Sim" : "Não", "IBSCBS");
        Add("CST IBS/CBS", Reform, 11, null,
            row => row.F["CST"], "gIBSCBS/CST");
        Add("Classificação tributária", Reform, 14, null,
            row => row.F["cClassTrib"], "cClassTrib");
        Add("Base de cálculo IBS/CBS", Reform, 15, MoneyFormat,
            row => row.Dec("vBCIBS"), "infNFSe/IBSCBS/valores/vBC (desconta ISS, PIS e COFINS)");
        Add("Alíquota IBS UF (nominal)", Reform, 12, "0.00%",
            row => row.Percent("pIBSUF"), "pIBSUF");
        Add("Alíquota IBS UF (efetiva)", Reform, 12, "0.00%",
            row => row.AppliedRate("pAliqEfetUF", "pIBSUF"), "pAliqEfetUF (ou pIBSUF se não houver)");
        Add("Alíquota IBS municipal (nominal)", Reform, 13, "0.00%",
            row => row.Percent("pIBSMun"), "pIBSMun");
        Add("Alíquota IBS municipal (efetiva)", Reform, 13, "0.00%",
            row => row.AppliedRate("pAliqEfetMun", "pIBSMun"), "pAliqEfetMun (ou pIBSMun se não houver)");
        Add("Alíquota CBS (nominal)", Reform, 12, "0.00%",
            row => row.Percent("pCBS"), "pCBS");
        Add("Alíquota CBS (efetiva)", Reform, 12, "0.00%",
            row => row.AppliedRate("pAliqEfetCBS", "pCBS"), "pAliqEfetCBS (ou pCBS se não houver)");
        Add("IBS UF", Reform, 10, MoneyFormat,
            row => row.Dec("vIBSUF"), "gIBSUFTot/vIBSUF");
        Add("IBS municipal", Reform, 10, MoneyFormat,
            row => row.Dec("vIBSMun"), "gIBSMunTot/vIBSMun");
        Add("IBS total", Reform, 10, MoneyFormat,
            row => row.Dec("vIBSTot"), "totCIBS/gIBS/vIBSTot");
        Add("CBS", Reform, 10, MoneyFormat,
            row => row.Dec("vCBS"), "gCBS/vCBS");
        Add("Valor total da NFS-e (vTotNF)", Reform, 15, MoneyFormat,
            row => row.Dec("vTotNF"), "totCIBS/vTotNF");

        Add("Código de tributação nacional", Service, 14, null,
            row => row.F["cTribNac"], "cTribNac");
        Add("NBS", Service, 12, null,
            row => row.F["cNBS"], "cNBS");
        Add("Obra", Service, 12, null,
            row => row.F["cObra"], "serv/obra/cObra");
        // The free-text fields go through CleanText to remove the pipe separators. Very long text
        // is later cut by LimitText in ToCell.
        Add("Descrição do serviço", Service, 45, null,
            row => CleanText(row.F["xDescServ"]), "xDescServ");
        Add("Informações complementares", Service, 45, null,
            row => CleanText(row.F["xInfComp"]), "xInfComp");

        Add("Série", Document, 8, "0",
            row => IntegerOrText(row.F["serie"]), "DPS/serie");
        Add("Nº da DPS", Document, 10, "0",
            row => IntegerOrText(row.F["nDPS"]), "DPS/nDPS");
        // The access key is written as given, so its long digit string is not read as a number.
        Add(KeyHeader, Document, 52, null,
            row => row.Note.AccessKey, "infNFSe/@Id");
        // The cell shows "XML" for every row; WriteNotes turns it into a link to the file.
        Add(XmlHeader, Document, 14, null,
            row => XmlHeader, "arquivo");
        // The PDF cell is filled only if the file exists at the moment of writing; WriteNotes
        // checks again before adding the link.
        Add(PdfHeader, Document, 14, null,
            row => row.PdfPath != null && File.Exists(row.PdfPath) ? PdfHeader : "", "arquivo");

        return columns;
    }

    /// <summary>
    /// Texto livre do XML chega com trechos separados por "|": cada trecho é aparado,
    /// os vazios somem e o resto é unido por espaço.
    /// </summary>
    internal static string CleanText(string text)
    {
        // Example: "Serviço A | | parcela 2 |" becomes "Serviço A parcela 2".
        var parts = text.Split('|')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0);
        return string.Join(" ", parts);
    }

    /// <summary>Cabeçalhos na ordem exibida.</summary>
    public static string[] HeadersFor(DocumentDirection direction)
        => BuildColumns(direction).Select(c => c.Title).ToArray();

    /// <summary>
    /// Gera o relatório para uma lista de XMLs; o PDF de cada nota é procurado em
    /// <paramref name="pdfDirectory"/> com o mesmo nome do XML.
    /// Devolve o número de notas no relatório.
    /// </summary>
    public static int Write(IEnumerable<string> xmlFiles, string output, string? pdfDirectory,
        DocumentDirection direction, string? subject = null)
    {
        // Each PDF path is the XML's base name with ".pdf" inside pdfDirectory, whether or not
        // that file exists. A null directory means no PDFs. This entry point never adds the
        // per-competence sheet.
        return Write(xmlFiles.Select(p =>
            (p, pdfDirectory == null ? (string?)null : Path.Combine(pdfDirectory, Path.GetFileNameWithoutExtension(p) + ".pdf"))),
            output, direction, byCompetence: false, subject);
    }

    /// <summary>
    /// Gera o relatório para pares de XML e PDF (o PDF pode faltar).
    /// <c>byCompetence</c> acrescenta ao relatório a aba <c>Por competência</c>,
    /// com o total de cada mês.
    /// </summary>
    public static int Write(IEnumerable<(string Xml, string? Pdf)> files, string output,
        DocumentDirection direction, bool byCompetence, string? subject = null)
    {
        // Select is lazy, so files are read as UTF-8 and parsed only when the next overload
        // materializes the sequence. A file that fails to read or parse stops the whole report
        // before anything is written.
        var parsed = files.Select(f => (f.Xml, f.Pdf, note: NfseXml.Parse(File.ReadAllText(f.Xml, System.Text.Encoding.UTF8))));
        return Write(parsed, output, direction, byCompetence, subject);
    }

    /// <summary>
    /// <c>byCompetence</c> acrescenta ao relatório a aba <c>Por competência</c>,
    /// com o total de cada mês.
    /// </summary>
    public static int Write(IEnumerable<(string Xml, string? Pdf, ParsedNfse Note)> parsedFiles,
        string output, DocumentDirection direction, bool byCompetence, string? subject = null)
    {
        // Materialized once, because the notes are enumerated twice: for the municipality map and
        // for the rows.
        var parsed = parsedFiles.ToList();
        // Notas que trazem o nome do município emprestam esse nome às que só trazem o código.
        var municipalities = parsed
            .Where(p => p.Note.Fields["xLocIncid"].Length > 0 && p.Note.Fields["cLocIncid"].Length > 0)
            .GroupBy(p => p.Note.Fields["cLocIncid"])
            .ToDictionary(g => g.Key, g => g.First().Note.Fields["xLocIncid"]);
        // Order: timestamp text (dhProc, else dhEmi) by ordinal comparison, then numeric NFS-e
        // number with unparsable numbers last (long.MaxValue), then file path ignoring case. All
        // sheets follow this order.
        var rows = parsed
            .OrderBy(p => p.Note.Fields["dhProc"].Length > 0 ? p.Note.Fields["dhProc"] : p.Note.Fields["dhEmi"], StringComparer.Ordinal)
            .ThenBy(p => long.TryParse(p.Note.Fields["nNFSe"], out var n) ? n : long.MaxValue)
            .ThenBy(p => p.Xml, StringComparer.OrdinalIgnoreCase)
            .Select(p => new NoteRow(p.Note, p.Xml, p.Pdf, municipalities))
            .ToList();
        // Built per call, because the identification columns depend on the direction.
        var columns = BuildColumns(direction);

        // The workbook is disposed when this method returns, after the save and move.
        using var workbook = new XLWorkbook();
        // Sheets appear in the order they are added. Notes needs output so that its file links can
        // be relative to the report's folder.
        WriteNotes(workbook.AddWorksheet("Notas"), rows, columns, output);
        WriteSummary(workbook.AddWorksheet("Resumo"), rows, direction, subject);
        if (byCompetence)
            WriteByCompetence(workbook.AddWorksheet("Por competência"), rows);
        WriteChecks(workbook.AddWorksheet("Conferência"), rows, direction);

        // Grava num arquivo temporário e só então substitui o relatório.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        // For example, "relatorio.xlsx" becomes "relatorio.tmp.xlsx" in the same folder, so the
        // move stays within one directory.
        var temporary = Path.ChangeExtension(output, ".tmp.xlsx");
        workbook.SaveAs(temporary);
        try
        {
            // If saving fails, the existing report is left untouched, because it is replaced only
            // by this move of a complete file.
            File.Move(temporary, output, overwrite: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denied while replacing is reported as a locked report. The temporary file is
            // removed and the original message is kept in Data["inner"].
            TryDelete(temporary);
            throw new ReportLockedException($"Feche o relatório no Excel para permitir sua atualização: {output}") { Data = { ["inner"] = ex.Message } };
        }
        catch (IOException) when (File.Exists(output))
        {
            // An IO failure counts as a lock only when the output already exists. Other IO
            // failures reach the caller unchanged.
            TryDelete(temporary);
            throw new ReportLockedException($"Feche o relatório no Excel para permitir sua atualização: {output}");
        }
        // The count includes every note passed in; none are filtered out.
        return rows.Count;
    }

    // Datas viram DateTime (célula de data, ordenável) e números ficam numéricos.
    private static XLCellValue ToCell(object? value) => value switch
    {
        null => Blank.Value,
        ""          => Blank.Value,
        string text => LimitText(text),
        decimal d   => (double)d,
        long n      => n,
        DateTime t  => t,
        _ => LimitText(value.ToString() ?? ""),
    };

    /// <summary>
    /// Excel's limit on characters in one cell, enforced by LimitText on every text cell that
    /// passes through ToCell.
    /// </summary>
    public const int MaxCellCharacters = 32_767;

    /// <summary>
    /// Uma célula do Excel aceita até 32.767 caracteres; textos maiores são cortados e
    /// terminam com um aviso de que o texto completo está no XML.
    /// </summary>
    internal static string LimitText(string text) => text.Length <= MaxCellCharacters
        ? text
        : string.Concat(text.AsSpan(0, MaxCellCharacters - Cut.Length), Cut);

    /// <summary>
    /// Appended to cut text. Its length is subtracted first, so a 40,000-character text ends up
    /// exactly 32,767 characters long.
    /// </summary>
    private const string Cut = " … [texto cortado: veja o XML]";

    /// <summary>
    /// Parses the hex colour strings used throughout.
    /// </summary>
    private static XLColor Color(string html) => XLColor.FromHtml(html);

    /// <summary>
    /// Fills the detail sheet: the group band in row 1, titled headers with source comments in row
    /// 2, one zebra-striped row per note from row 3, file links, highlighted verdicts, thin
    /// borders, frozen panes and an auto-filter.
    /// </summary>
    private static void WriteNotes(IXLWorksheet sheet, List<NoteRow> rows,
        List<ReportColumn> columns, string output)
    {
        sheet.ShowGridLines = false;
        // With no notes this is still FirstDataRow, so the bordered and filtered range keeps one
        // empty row below the headers.
        int last = Math.Max(FirstDataRow + rows.Count - 1, FirstDataRow);
        // Faixa de grupos (linha 1): uma célula mesclada por grupo, na cor do grupo.
        for (int i = 0; i < columns.Count;)
        {
            // Moves j to the last column of the run that shares column i's group; the merged band
            // covers columns i+1 to j+1 (Excel columns start at 1).
            int j = i;
            while (j + 1 < columns.Count && columns[j + 1].Group == columns[i].Group) j++;
            var band = sheet.Range(BandRow, i + 1, BandRow, j + 1);
            band.Merge();
            band.Style.Fill.BackgroundColor = Color(GroupColors[columns[i].Group]);
            band.Style.Font.FontColor = XLColor.White;
            band.Style.Font.Bold = true;
            band.Style.Font.FontSize = 12;
            band.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            band.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            band.Style.Border.LeftBorder = XLBorderStyleValues.Medium;
            band.Style.Border.LeftBorderColor = XLColor.White;
            // A merged range shows only its top-left cell, so the group name goes into the first
            // column of the run.
            sheet.Cell(BandRow, i + 1).Value = columns[i].Group;
            i = j + 1;
        }
        sheet.Row(BandRow).Height = 24;

        for (int i = 0; i < columns.Count; i++)
        {
            var header = sheet.Cell(HeaderRow, i + 1);
            header.Value = columns[i].Title;
            header.Style.Fill.BackgroundColor = Color(GroupColors[columns[i].Group]);
            header.Style.Font.FontColor = XLColor.White;
            header.Style.Font.Bold = true;
            header.Style.Alignment.WrapText = true;
            header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            header.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            // The header comment carries the column's group and its Source text, so readers can
            // see where each value comes from.
            header.CreateComment().AddText("Grupo: " + columns[i].Group + "\nOrigem no XML: " + columns[i].Source);

            // Widths are in Excel character units, taken from each column's definition.
            sheet.Column(i + 1).Width = columns[i].Width;
        }
        sheet.Row(HeaderRow).Height = 48;

        // FindIndex is zero-based, so adding 1 gives the Excel column number. Both columns always
        // exist in BuildColumns.
        int xmlColumn = columns.FindIndex(c => c.Title == XmlHeader) + 1;
        int pdfColumn = columns.FindIndex(c => c.Title == PdfHeader) + 1;

        // Colunas de conferência: destaque quando a nota sai do lugar comum.
        var conferenceColumns = columns
            .Select((c, i) => (c.Title, Index: i + 1))
            .Where(c => c.Title.StartsWith("Conferência", StringComparison.Ordinal))
            .Select(c => c.Index)
            .ToHashSet();

        // Linhas zebradas; as cores de destaque da Conferência e os links (azul)
        // mantêm o significado.
        for (int r = 0; r < rows.Count; r++)
        {
            int row = FirstDataRow + r;
            // Rows alternate starting with the tinted colour: r = 0 is tinted, r = 1 white, and so
            // on.
            var band = Color(r % 2 == 0 ? "#EAEEFB" : "#FFFFFF");
            for (int i = 0; i < columns.Count; i++)
            {
                var cell = sheet.Cell(row, i + 1);
                // Each column's function receives the NoteRow, and ToCell converts the result into
                // an Excel value.
                cell.Value = ToCell(columns[i].Value(rows[r]));
                cell.Style.Fill.BackgroundColor = band;
                // Columns with a null format keep Excel's default display.
                if (columns[i].Format is { } format)
                    cell.Style.NumberFormat.Format = format;
                if (!conferenceColumns.Contains(i + 1))
                    continue;

                // Only the two Conferência columns get here. Any non-empty verdict other than "OK"
                // is shown in bold red over the stripe.
                string verdict = cell.GetString();
                if (verdict is { Length: > 0 } and not "OK")
                {
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = Color("#B42318");
                    cell.Style.Fill.BackgroundColor = Color("#FDE7E4");
                }
            }
            // The XML cell always gets a link; the PDF cell only when the file exists, matching
            // the text the PDF column wrote.
            Link(sheet.Cell(row, xmlColumn), rows[r].XmlPath, output);
            if (rows[r].PdfPath is { } pdf && File.Exists(pdf))
                Link(sheet.Cell(row, pdfColumn), pdf, output);
        }

        // Tabela inteira com borda fina e discreta.
        var used = sheet.Range(HeaderRow, 1, last, columns.Count);
        // The border range starts at the header row, leaving the merged group band outside the
        // table.
        used.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        used.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        used.Style.Border.OutsideBorderColor = Color(Line);
        used.Style.Border.InsideBorderColor = Color(Line);

        // Keeps the group band, the header and the first four columns (date, competence, number
        // and first party) visible while scrolling.
        sheet.SheetView.Freeze(HeaderRow, 4);
        // The filter range starts at the header row, so the titles in row 2 become the filter
        // buttons.
        used.SetAutoFilter();
    }

    // Vínculo relativo à pasta do relatório; sem caminho relativo possível, absoluto.
    private static void Link(IXLCell cell, string target, string report)
    {
        // For example, with the report in C:\r and the XML in C:\r\xml\a.xml, the link is
        // "xml/a.xml". When no relative path exists, such as on another drive, GetRelativePath
        // returns a rooted path and an absolute file URI is used instead.
        string reportDir = Path.GetDirectoryName(Path.GetFullPath(report))!;
        string relative = Path.GetRelativePath(reportDir, target);
        cell.SetHyperlink(new XLHyperlink(Path.IsPathRooted(relative)
            ? new Uri(Path.GetFullPath(target))
            : new Uri(relative.Replace('\\', '/'), UriKind.Relative)));
        // The usual hyperlink look. WriteNotes sets it after the zebra fill, so stripes do not
        // hide it.
        cell.Style.Font.FontColor = Color("#0563C1");
        cell.Style.Font.Underline = XLFontUnderlineValues.Single;
    }

    // ----- Painel + rankings do Resumo ---------------------------------------

    // Campo ausente soma como zero.
    private static decimal Sum(IEnumerable<NoteRow> rows, Func<NoteRow, decimal?> value)
        => rows.Sum(r => value(r) ?? 0m);

    // Faixa de células do painel: mesclada quando abrange mais de uma coluna,
    // centrada na vertical e formatada de uma vez.
    private static IXLRange Put(IXLWorksheet sheet, int row, int from, int to,
        XLCellValue? value = null, string? fill = null, double size = 10, bool bold = false,
        bool italic = false, string? color = null, string? format = null,
        XLAlignmentHorizontalValues align = XLAlignmentHorizontalValues.Left)
    {
        // Merging happens only across several columns; single-cell ranges are styled as they are.
        var range = sheet.Range(row, from, row, to);
        if (to > from)
            range.Merge();
        if (fill != null)
            range.Style.Fill.BackgroundColor = Color(fill);
        range.Style.Font.FontSize = size;
        range.Style.Font.Bold = bold;
        range.Style.Font.Italic = italic;
        if (color != null)
            range.Style.Font.FontColor = Color(color);
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        range.Style.Alignment.Horizontal = align;
        // Left-aligned ranges get one level of indent, keeping text off the card and table edges.
        if (align == XLAlignmentHorizontalValues.Left)
            range.Style.Alignment.Indent = 1;

        // The value and number format go to the first cell of the range, which is the one a merged
        // range displays. A null value leaves the cell as it was.
        var cell = sheet.Cell(row, from);
        if (value is { } text)
            cell.Value = text;
        if (format != null)
            cell.Style.NumberFormat.Format = format;
        return range;
    }

    private static void Section(IXLWorksheet sheet, int row, int from, int to, string text)
    {
        // A section title is a bold navy row with a blue underline. Its height is set here, so
        // callers leave it alone.
        var range = Put(sheet, row, from, to, text, size: 11, bold: true, color: Navy);
        range.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        range.Style.Border.BottomBorderColor = Color(Blue);
        sheet.Row(row).Height = 22;
    }

    /// <summary>
    /// Lays out the Resumo sheet on a fixed grid: columns 2 to 13 for content, with narrow margin
    /// columns 1 and 14. From the top: a title, six cards in rows 5 to 7, two value tables from row
    /// 9, four attention rows from row 18, then one or two rankings from row 24 and a closing note.
    /// </summary>
    private static void WriteSummary(IXLWorksheet sheet, List<NoteRow> rows,
        DocumentDirection direction, string? subject)
    {
        sheet.ShowGridLines = false;
        sheet.SetTabColor(Color(Blue));
        sheet.Column(1).Width = 2;
        for (int c = 2; c <= 13; c++)
            sheet.Column(c).Width = 14;
        sheet.Column(14).Width = 2;

        // The heading follows the direction. Unclassified, Issued and anything else map to
        // "importadas", "emitidas" and "recebidas".
        var heading = direction == DocumentDirection.Unclassified
            ? "Resumo das notas importadas"
            : direction == DocumentDirection.Issued ? "Resumo das notas emitidas" : "Resumo das notas recebidas";
        // The period runs from the earliest to the latest competence among the notes, shown as
        // month and year; with no notes it reads "sem notas no período".
        var competences = rows.Select(r => r.Note.Competence).OrderBy(d => d).ToList();
        string period = competences.Count == 0
            ? "sem notas no período"
            : $"competências {competences[0]:MM/yyyy} a {competences[^1]:MM/yyyy}";

        // Cabeçalho: faixa do título e faixa de subtítulo suave.
        Put(sheet, 2, 2, 13, heading, fill: Navy, size: 18, bold: true, color: "#FFFFFF");
        // Row heights are set separately from Put, which only styles cells.
        sheet.Row(2).Height = 36;
        Put(sheet, 3, 2, 13, subject is { Length: > 0 } ? subject + "   ·   " + period : period,
            fill: Soft, size: 10, color: Muted);
        sheet.Row(3).Height = 20;

        // Missing fields add zero, so these totals cover every note, including those without the
        // field.
        var serviceTotal = Sum(rows, r => r.Dec("vServ"));
        var netTotal = Sum(rows, r => r.Dec("vLiq"));
        var issTotal = Sum(rows, r => r.Dec("vISSQN"));
        var retInformada = Sum(rows, r => r.Dec("vTotalRet"));
        // Sums the derived retention directly, because CalculatedRetention is never null.
        var retCalculada = rows.Sum(r => r.CalculatedRetention);
        var ibsTotal = Sum(rows, r => r.Dec("vIBSTot"));
        var cbsTotal = Sum(rows, r => r.Dec("vCBS"));

        (string Label, XLCellValue Value, string Format, string Hint)[] cards =
        [
            ("NOTAS", rows.Count, "0", "no período"),
            ("VALOR DOS SERVIÇOS", (double)serviceTotal, MoneyFormat, "R$"),
            ("VALOR LÍQUIDO", (double)netTotal, MoneyFormat, "R$"),
            ("ISS APURADO", (double)issTotal, MoneyFormat, "R$"),
            ("RETENÇÕES CALCULADAS", (double)retCalculada, MoneyFormat, "R$, pelos componentes"),
            ("IBS + CBS", (double)(ibsTotal + cbsTotal), MoneyFormat, "R$, Reforma Tributária"),
        ];
        // Each card takes two columns: card 0 covers columns 2 and 3, and card 5 covers 12 and 13,
        // which fills the grid exactly.
        for (int c = 0; c < cards.Length; c++)
        {
            int from = 2 + c * 2;
            var top = Put(sheet, 5, from, from + 1, cards[c].Label, fill: Soft, size: 9,
                bold: true, color: Muted);
            top.Style.Border.TopBorder = XLBorderStyleValues.Thick;
            top.Style.Border.TopBorderColor = Color(Blue);
            Put(sheet, 6, from, from + 1, cards[c].Value, fill: Soft, size: 16, bold: true,
                color: Navy, format: cards[c].Format);
            Put(sheet, 7, from, from + 1, cards[c].Hint, fill: Soft, size: 9, color: Muted);
            // A white left border on all three card rows draws the gap between neighbouring cards.
            foreach (int row in new[] { 5, 6, 7 })
            {
                sheet.Cell(row, from).Style.Border.LeftBorder = XLBorderStyleValues.Medium;
                sheet.Cell(row, from).Style.Border.LeftBorderColor = XLColor.White;
            }
        }
        sheet.Row(5).Height = 20;
        sheet.Row(6).Height = 32;
        sheet.Row(7).Height = 18;

        // Valores e tributos (esquerda) e Reforma Tributária (direita).
        Section(sheet, 9, 2, 7, "Valores e tributos");
        // The left table uses columns 2 to 7 and the right one 9 to 13, leaving column 8 as a
        // gutter.
        Section(sheet, 9, 9, 13, "Reforma Tributária (IBS/CBS)");

        (string Name, XLCellValue Value, string Format, bool Emphasis)[] left =
        [
            ("Valor dos serviços", (double)serviceTotal, MoneyFormat, true),
            ("Descontos", (double)Sum(rows, r => (r.Dec("vDescIncond") ?? 0m) + (r.Dec("vDescCond") ?? 0m)), MoneyFormat, false),
            ("Valor líquido", (double)netTotal, MoneyFormat, true),
            ("ISS apurado", (double)issTotal, MoneyFormat, false),
            ("Retenções informadas no XML", (double)retInformada, MoneyFormat, false),
            ("Retenções calculadas (componentes)", (double)retCalculada, MoneyFormat, false),
            ("Diferença (calculadas − informadas)", (double)(retCalculada - retInformada), MoneyFormat, false),
        ];
        (string Name, XLCellValue Value, string Format, bool Emphasis)[] right =
        [
            ("Notas com IBS/CBS", rows.Count(r => r.HasReform), "0", false),
            ("Notas sem IBS/CBS", rows.Count(r => !r.HasReform), "0", false),
            ("IBS UF", (double)Sum(rows, r => r.Dec("vIBSUF")), MoneyFormat, false),
            ("IBS municipal", (double)Sum(rows, r => r.Dec("vIBSMun")), MoneyFormat, false),
            ("IBS total", (double)ibsTotal, MoneyFormat, false),
            ("CBS", (double)cbsTotal, MoneyFormat, false),
            ("Total IBS + CBS", (double)(ibsTotal + cbsTotal), MoneyFormat, true),
        ];
        // Both arrays hold seven entries, and the loop reads right[i] by left's length, so their
        // lengths must stay equal. The rows run from 10 to 16.
        for (int i = 0; i < left.Length; i++)
        {
            int row = 10 + i;
            string fill = i % 2 == 0 ? Soft : "#FFFFFF";
            Put(sheet, row, 2, 5, left[i].Name, fill: fill, size: 10, align: XLAlignmentHorizontalValues.Left);
            Put(sheet, row, 6, 7, left[i].Value, fill: fill, size: 10, bold: left[i].Emphasis,
                format: left[i].Format, align: XLAlignmentHorizontalValues.Right);
            Put(sheet, row, 9, 12, right[i].Name, fill: fill, size: 10, align: XLAlignmentHorizontalValues.Left);
            Put(sheet, row, 13, 13, right[i].Value, fill: fill, size: 10, bold: right[i].Emphasis,
                format: right[i].Format, align: XLAlignmentHorizontalValues.Right);
            sheet.Row(row).Height = 20;
        }

        // These four counts use the same verdict strings that WriteChecks uses to choose and
        // explain its rows.
        Section(sheet, 18, 2, 13, "Pontos de atenção  (detalhes na aba Conferência)");
        (string Label, int Count)[] attention =
        [
            ("Retenção informada no XML diferente da calculada pelos componentes",
                rows.Count(r => r.RetentionCheck == "Divergente")),
            ("XML sem o total de retenções (vTotalRet) apesar de haver retenção",
                rows.Count(r => r.RetentionCheck == NoRetentionTotal)),
            ("Valor líquido sem o desconto das retenções",
                rows.Count(r => r.NetCheck == NetWithoutRetentions)),
            ("Valor líquido divergente por outro motivo",
                rows.Count(r => r.NetCheck == "Divergente")),
        ];
        for (int i = 0; i < attention.Length; i++)
        {
            int row = 19 + i;
            // Each line turns red when its count is above zero and green at zero.
            bool hasProblem = attention[i].Count > 0;
            string fill = hasProblem ? "#FDE7E4" : "#E4F5EC";
            string color = hasProblem ? "#B42318" : "#1B7F3B";
            var label = Put(sheet, row, 2, 8, attention[i].Label, size: 10, align: XLAlignmentHorizontalValues.Left);
            // The format appends the word "nota(s)" to the number without changing the cell's
            // numeric value.
            var count = Put(sheet, row, 9, 10, attention[i].Count, fill: fill, size: 10,
                bold: true, color: color, format: "0 \"nota(s)\"", align: XLAlignmentHorizontalValues.Center);
            var verdict = Put(sheet, row, 11, 13, hasProblem
                    ? "Conferir na aba Conferência" : "Nada a conferir",
                fill: fill, size: 10, bold: hasProblem, color: color, align: XLAlignmentHorizontalValues.Center);
            foreach (var cells in new[] { label, count, verdict })
            {
                cells.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                cells.Style.Border.BottomBorderColor = Color(Line);
            }
            sheet.Row(row).Height = 22;
        }

        // Rankings das contrapartes, agrupadas por CNPJ/CPF.
        var rankings = direction == DocumentDirection.Unclassified
            ? [("Principais prestadores", false), ("Principais tomadores", true)]
            : direction == DocumentDirection.Issued ? [("Principais clientes", true)] : new[] { ("Principais fornecedores", false) };
        // Each WriteRanking call returns the first free row, so a second ranking and the closing
        // note stack below it.
        int rankingTop = 24;
        foreach (var ranking in rankings)
        {
            // Item2 picks the side: true ranks takers, false ranks providers. Unclassified gets
            // both rankings.
            rankingTop = WriteRanking(sheet, rows, rankingTop, ranking.Item1 + "  (agrupados por CNPJ/CPF)",
                byTaker: ranking.Item2, serviceTotal);
        }

        // Placed right after the last ranking, wherever that ends.
        Put(sheet, rankingTop, 2, 13,
            "Valores em R$. Os totais refletem todas as notas da aba Notas. A barra mostra a participação no valor dos serviços.",
            size: 9, italic: true, color: Muted);
        // Prints in landscape, one page wide and as many pages tall as needed.
        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        sheet.PageSetup.FitToPages(1, 0);
    }

    private static int WriteRanking(IXLWorksheet sheet, List<NoteRow> rows, int start,
        string title, bool byTaker, decimal total)
    {
        // Writes a section title, a header row and up to ten ranked parties starting at start. It
        // returns the row where the next block may begin.
        Section(sheet, start, 2, 13, title);
        // Column spans match the summary grid: "#" in column 2, the name in 3 to 6, the document
        // in 7 and 8, the count in 9, the value in 10 and 11, the share in 12 and the bar in 13.
        int header = start + 1;
        (int From, int To, string Title, XLAlignmentHorizontalValues Align)[] cells =
        [
            (2, 2, "#", XLAlignmentHorizontalValues.Center),
            (3, 6, "Nome (grafia mais usada)", XLAlignmentHorizontalValues.Left),
            (7, 8, "CNPJ / CPF", XLAlignmentHorizontalValues.Left),
            (9, 9, "Notas", XLAlignmentHorizontalValues.Center),
            (10, 11, "Valor dos serviços", XLAlignmentHorizontalValues.Right),
            (12, 12, "% do total", XLAlignmentHorizontalValues.Center),
            (13, 13, "", XLAlignmentHorizontalValues.Left),
        ];
        foreach (var c in cells)
            Put(sheet, header, c.From, c.To, c.Title, fill: Blue, size: 9, bold: true,
                color: "#FFFFFF", align: c.Align);
        sheet.Row(header).Height = 20;

        // Parties are grouped by normalized document. A party without a document is grouped by its
        // name. The shown name is the spelling used most often, with ties broken alphabetically.
        // The shown document is formatted from the first note of the group.
        var top = rows
            .GroupBy(r =>
            {
                // PartyOf is called twice, once for the document and once for the name, so both
                // come from the same side.
                var doc = PartyOf(r, byTaker).Document;
                return doc is { Length: > 0 } ? Cnpj.Normalize(doc) : PartyOf(r, byTaker).Name;
            })
            .Select(g => (
                Name: g.GroupBy(r => PartyOf(r, byTaker).Name).OrderByDescending(n => n.Count()).ThenBy(n => n.Key, StringComparer.OrdinalIgnoreCase).First().Key,
                Document: NfseXml.FormatDocument(PartyOf(g.First(), byTaker).Document),
                Notas: g.Count(),
                Total: Sum(g, r => r.Dec("vServ"))))
            .OrderByDescending(t => t.Total).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();
        // With no notes the ranking shows one italic line, and the next block starts three rows
        // below the header.
        if (top.Count == 0)
        {
            Put(sheet, header + 1, 2, 13, "Sem notas no período.", size: 10, italic: true,
                color: Muted, align: XLAlignmentHorizontalValues.Left);
            return header + 3;
        }
        // Parties are ranked by total service value, highest first, with name as the tie-break;
        // only ten are kept.
        for (int i = 0; i < top.Count; i++)
        {
            int row = header + 1 + i;
            string fill = i % 2 == 0 ? Soft : "#FFFFFF";
            // The share is the party's service value over the grand total, and 0 when the grand
            // total is zero. For example, 250.00 out of 1,000.00 gives 0.25.
            double share = total == 0 ? 0 : (double)(top[i].Total / total);
            Put(sheet, row, 2, 2, i + 1, fill: fill, size: 10, color: Muted,
                align: XLAlignmentHorizontalValues.Center);
            Put(sheet, row, 3, 6, top[i].Name.Length > 0 ? top[i].Name : "(sem nome)",
                fill: fill, size: 10, align: XLAlignmentHorizontalValues.Left);
            Put(sheet, row, 7, 8, top[i].Document, fill: fill, size: 10, align: XLAlignmentHorizontalValues.Left);
            Put(sheet, row, 9, 9, top[i].Notas, fill: fill, size: 10, align: XLAlignmentHorizontalValues.Center);
            Put(sheet, row, 10, 11, (double)top[i].Total, fill: fill, size: 10,
                format: MoneyFormat, align: XLAlignmentHorizontalValues.Right);
            Put(sheet, row, 12, 12, share, fill: fill, size: 10, format: "0.0%",
                align: XLAlignmentHorizontalValues.Center);
            // Barra de participação: a mesma fração, desenhada pela formatação condicional abaixo.
            Put(sheet, row, 13, 13, share, fill: fill, size: 10,
                align: XLAlignmentHorizontalValues.Left);
            sheet.Row(row).Height = 20;
        }
        // The bar-only data bar on column 13 draws each share between the lowest and highest value
        // in this ranking.
        sheet.Range(header + 1, 13, header + top.Count, 13).AddConditionalFormat()
            .DataBar(Color(Blue), showBarOnly: true).LowestValue().HighestValue();
        // For example, start 24 puts the header at 25 and ten rows at 26 to 35, and returns 38,
        // leaving two blank rows before the next block.
        return header + top.Count + 3;
    }

    // Tomador ou prestador, conforme o lado do ranking.
    private static Party PartyOf(NoteRow row, bool taker) => taker ? row.Note.Taker : row.Note.Provider;

    // Totais por mês de competência, com uma linha final do período.
    private static void WriteByCompetence(IXLWorksheet sheet, List<NoteRow> rows)
    {
        // Returns six sums in the header order that follows "Notas": service, ISS, calculated
        // retention, net, IBS total and CBS.
        decimal[] Totals(IEnumerable<NoteRow> group)
        {
            var list = group.ToList();
            return
            [
                Sum(list, r => r.Dec("vServ")), Sum(list, r => r.Dec("vISSQN")),
                list.Sum(r => r.CalculatedRetention), Sum(list, r => r.Dec("vLiq")),
                Sum(list, r => r.Dec("vIBSTot")), Sum(list, r => r.Dec("vCBS")),
            ];
        }

        sheet.ShowGridLines = false;
        sheet.SetTabColor(Color(Blue));
        // Eight headers: the month, the count, then the six totals written from column 3.
        string[] headers = ["Competência", "Notas", "Valor dos serviços", "ISS apurado",
            "Retenções calculadas", "Valor líquido", "IBS total", "CBS"];
        for (int c = 0; c < headers.Length; c++)
        {
            var header = sheet.Cell(1, c + 1);
            header.Value = headers[c];
            header.Style.Fill.BackgroundColor = Color(Blue);
            header.Style.Font.FontColor = XLColor.White;
            header.Style.Font.Bold = true;
            header.Style.Alignment.WrapText = true;
            header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            header.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            sheet.Column(c + 1).Width = 18;
        }
        sheet.Row(1).Height = 32;
        // Keeps the header row visible while scrolling through the months.
        sheet.SheetView.FreezeRows(1);

        // Groups by the (year, month) tuple, and ordering the tuple gives chronological order.
        var months = rows
            .GroupBy(r => (r.Note.Competence.Year, r.Note.Competence.Month))
            .OrderBy(g => g.Key).ToList();
        // With no notes the sheet keeps its header and an italic line, and no total row is
        // written.
        if (months.Count == 0)
        {
            sheet.Cell(2, 1).Value = "Sem notas no período.";
            sheet.Cell(2, 1).Style.Font.Italic = true;
            return;
        }

        int row = 2;
        foreach (var g in months)
        {
            // The month is written as text, such as "03/2024"-style "MM/yyyy" built from the key.
            sheet.Cell(row, 1).Value = $"{g.Key.Month:D2}/{g.Key.Year}";
            sheet.Cell(row, 2).Value = g.Count();
            var totals = Totals(g);
            for (int i = 0; i < totals.Length; i++)
                sheet.Cell(row, i + 3).Value = (double)totals[i];
            // Stripes depend on the sheet row, so the first data row (row 2) is tinted.
            sheet.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = Color(row % 2 == 0 ? Soft : "#FFFFFF");
            sheet.Range(row, 1, row, headers.Length).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            sheet.Range(row, 1, row, headers.Length).Style.Border.BottomBorderColor = Color(Line);
            row++;
        }

        // Total do período em destaque.
        sheet.Cell(row, 1).Value = "Total do período";
        // The period total is taken from all rows and not from the month sums, though both use the
        // same Totals logic.
        sheet.Cell(row, 2).Value = rows.Count;
        var periodTotals = Totals(rows);
        for (int i = 0; i < periodTotals.Length; i++)
            sheet.Cell(row, i + 3).Value = (double)periodTotals[i];
        var totalRow = sheet.Range(row, 1, row, headers.Length);
        totalRow.Style.Font.Bold = true;
        totalRow.Style.Font.FontColor = Color(Navy);
        totalRow.Style.Fill.BackgroundColor = Color("#E3E8F7");
        totalRow.Style.Border.TopBorder = XLBorderStyleValues.Medium;
        totalRow.Style.Border.TopBorderColor = Color(Blue);

        sheet.Range(2, 1, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        // The money format covers every month row and the total row, from column 3 to the last
        // column.
        sheet.Range(2, 3, row, headers.Length).Style.NumberFormat.Format = MoneyFormat;
        // The data bar spans only the month rows of the service column; the total row is left out
        // so it does not set the scale.
        sheet.Range(2, 3, row - 1, 3).AddConditionalFormat().DataBar(Color("#9DB0EE"), showBarOnly: false).LowestValue().HighestValue();
    }

    // ----- Aba Conferência ---------------------------------------------------

    // Lista só as notas com alguma divergência, com o motivo por extenso.
    private static void WriteChecks(IXLWorksheet sheet, List<NoteRow> rows, DocumentDirection direction)
    {
        // Lists, in the report's sort order, every note whose retention verdict is not OK or whose
        // net verdict is neither OK nor empty, with the figures and the reasons.
        sheet.ShowGridLines = false;
        sheet.SetTabColor(Color("#B42318"));
        // The party column follows the direction: the provider for Received, the taker for Issued,
        // and the provider for Unclassified.
        string[] headers = ["Nº da NFS-e", "Data de emissão",
            direction == DocumentDirection.Received ? "Fornecedor (prestador)"
                : (direction == DocumentDirection.Issued ? "Cliente (tomador)" : "Prestador"),
            "Valor do serviço", "Retenções informadas", "Retenções calculadas", "Valor líquido", "Observação"];
        // One width per header, in the same order; the two arrays must stay the same length.
        double[] widths = [12, 17, 44, 16, 22, 22, 16, 80];
        for (int c = 0; c < headers.Length; c++)
        {
            var header = sheet.Cell(1, c + 1);
            header.Value = headers[c];
            header.Style.Fill.BackgroundColor = Color("#B42318");
            header.Style.Font.FontColor = XLColor.White;
            header.Style.Font.Bold = true;
            sheet.Column(c + 1).Width = widths[c];
        }
        sheet.SheetView.FreezeRows(1);

        int row = 2;
        // The filter matches the conditions below: each selected row adds at least one reason, so
        // the joined text is never empty.
        foreach (var r in rows.Where(r => r.RetentionCheck != "OK"
            || r.NetCheck is not ("OK" or "")))
        {
            // At most one retention reason and one net reason are added.
            var reasons = new List<string>();
            if (r.RetentionCheck == NoRetentionTotal)
                reasons.Add("o XML não informa o total de retenções (vTotalRet), embora haja retenção nos componentes");
            else if (r.RetentionCheck != "OK")
                reasons.Add("Retenção informada no XML difere da soma dos componentes retidos");
            if (r.NetCheck == NetWithoutRetentions)
                reasons.Add("o valor líquido não abate as retenções");
            else if (r.NetCheck == "Divergente")
                reasons.Add("valor líquido não bate com serviço − desconto − retenções");

            // Values follow the header order and go through ToCell. The reasons are joined with ";
            // ", the first letter is capitalised and a closing instruction is appended.
            object?[] values =
            [
                IntegerOrText(r.F["nNFSe"]), Timestamp(r.IssuedAt),
                direction == DocumentDirection.Received ? r.Note.Provider.Name : (direction == DocumentDirection.Issued ? r.Note.Taker.Name : r.Note.Provider.Name),
                r.Dec("vServ"), r.Dec("vTotalRet"), r.CalculatedRetention, r.Dec("vLiq"),
                string.Join("; ", reasons) is { } text ? char.ToUpperInvariant(text[0]) + text[1..] + ". Confira o XML." : "",
            ];
            for (int i = 0; i < values.Length; i++)
                sheet.Cell(row, i + 1).Value = ToCell(values[i]);
            // The date format is applied even when the timestamp did not parse; the cell is then
            // blank.
            sheet.Cell(row, 2).Style.NumberFormat.Format = "dd/mm/yyyy hh:mm";
            sheet.Range(row, 4, row, 7).Style.NumberFormat.Format = MoneyFormat;
            row++;
        }

        // Row still at 2 means no note was listed, so a placeholder line is written.
        if (row == 2)
        {
            sheet.Cell(2, 1).Value = "Nenhuma divergência encontrada.";
            sheet.Cell(2, 1).Style.Font.Italic = true;
        }
    }

    /// <summary>
    /// Removes the temporary workbook after a failed replace. Its own IO and access failures are
    /// ignored, so the locked-report exception thrown by the caller is the one that surfaces.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { /* o original continua intacto */ }
        catch (UnauthorizedAccessException) { }
    }
}
