/*
 * Turns one parsed NFS-e, whose values are read from the flat Fields map by element name, into the
 * ready-to-print text of every DANFSe block. From builds each block from those strings through
 * small formatting helpers, and every helper shows a missing value as a dash. KnownCities first
 * gathers the code-to-name pairs the note itself carries, and the party, service and ISSQN blocks
 * use them as a last fallback when naming a municipality code. All state is static and read-only,
 * and every result is an immutable DanfseContent, so calls can happen in any order.
 */
using System.Globalization;
using IxraNex.Core.Nfse;

namespace IxraNex.Core.Consolidation;

// Translates a parsed NFS-e XML into the fields of the DANFSe layout.
internal sealed class DanfseContent
{
    public string Municipality { get; private init; } = "";
    public string GeneratorEnvironment { get; private init; } = "";
    public string EnvironmentType { get; private init; } = "";
    public string AccessKey { get; private init; } = "";
    public string NfseNumber { get; private init; } = "";
    /// <summary>
    /// True only when tpAmb is exactly "2". A missing tpAmb gives false.
    /// </summary>
    public bool Homologation { get; private init; }
    /// <summary>
    /// Rows of cells for the header grid, built in From as four fixed rows: access key, NFS-e data,
    /// DPS data and status.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<DanfseCell>> Identity { get; private init; } = [];
    public DanfseSection? Provider { get; private init; }
    public DanfseSection? Taker { get; private init; }
    public DanfseSection? Destination { get; private init; }
    /// <summary>
    /// Always set, even when Destination is null, so the layout can print a line in place of the
    /// missing destination block.
    /// </summary>
    public string DestinationMessage { get; private init; } = "";
    public DanfseSection? Intermediary { get; private init; }
    public DanfseSection? Service { get; private init; }
    public string ServiceCodeDescription { get; private init; } = "";
    public string ServiceDescription { get; private init; } = "";
    public DanfseSection? Municipal { get; private init; }
    public DanfseSection? Federal { get; private init; }
    public DanfseSection? IbsCbs { get; private init; }
    public DanfseSection? Totals { get; private init; }
    /// <summary>
    /// Free-text items joined on one line, then a newline, then the line of approximate tax totals.
    /// See AdditionalText.
    /// </summary>
    public string Additional { get; private init; } = "";

    /// <summary>
    /// Money and Percent format with this culture, so 1234.5m becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    /// <summary>
    /// Shown for every value that is absent or blank, so empty cells never print as blank text.
    /// </summary>
    private const string Dash = "-";

    /// <summary>
    /// Code-to-label tables read through Official. A code that is not in a table prints as "Código
    /// " plus the code, and an empty code prints as Dash.
    /// </summary>
    private static readonly Dictionary<string, string> EmitterLabels = new()
    {
        ["1"] = "Prestador",
        ["2"] = "Tomador",
        ["3"] = "Intermediário",
    };
    private static readonly Dictionary<string, string> StatusLabels = new()
    {
        ["100"] = "NFS-e Gerada",
        ["101"] = "NFS-e de Substituição Gerada",
        ["102"] = "NFS-e de Decisão Judicial ou Administrativa",
        ["103"] = "NFS-e Avulsa",
        ["107"] = "NFS-e MEI",
    };
    private static readonly Dictionary<string, string> PurposeLabels = new() { ["0"] = "NFS-e regular" };
    private static readonly Dictionary<string, string> IssqnTaxation = new()
    {
        ["1"] = "Operação Tributável",
        ["2"] = "Imunidade",
        ["3"] = "Exportação de Serviço",
        ["4"] = "Não Incidência",
    };
    private static readonly Dictionary<string, string> IssqnRetention = new()
    {
        ["1"] = "Não Retido",
        ["2"] = "Retido pelo Tomador",
        ["3"] = "Retido pelo Intermediário",
    };
    private static readonly Dictionary<string, string> SimpleNational = new()
    {
        ["1"] = "Não optante",
        ["2"] = "Optante - Microempreendedor Individual (MEI)",
        ["3"] = "Optante - Microempresa ou Empresa de Pequeno Porte (ME/EPP)",
    };
    private static readonly Dictionary<string, string> SimpleAssessment = new()
    {
        ["1"] = "Regime de apuração dos tributos federais e municipal pelo Simples Nacional",
        ["2"] = "Regime de apuração dos tributos federais pelo Simples Nacional e o ISSQN pela NFS-e conforme respectiva legislação municipal do tributo",
        ["3"] = "Regime de apuração dos tributos federais e municipal pela NFS-e conforme respectivas legislações federal e municipal de cada tributo",
    };
    private static readonly Dictionary<string, string> SpecialTax = new()
    {
        ["0"] = "Nenhum",
        ["1"] = "Ato Cooperado (Cooperativa)",
        ["2"] = "Estimativa",
        ["3"] = "Microempresa Municipal",
        ["4"] = "Notário ou Registrador",
        ["5"] = "Profissional Autônomo",
        ["6"] = "Sociedade de Profissionais",
        ["9"] = "Outros",
    };
    private static readonly Dictionary<string, string> Immunity = new()
    {
        ["0"] = "Imunidade (tipo não informado na nota de origem)",
        ["1"] = "Patrimônio, renda ou serviços, uns dos outros (CF88, Art 150, VI, \"a\")",
        ["2"] = "Templos de qualquer culto (CF88, Art 150, VI, \"b\")",
        ["3"] = "Patrimônio, renda ou serviços dos partidos políticos, inclusive suas fundações, das entidades sindicais dos trabalhadores, das instituições de educação e de assistência social, sem fins lucrativos, atendidos os requisitos da lei (CF88, Art 150, VI, \"c\")",
        ["4"] = "Livros, jornais, periódicos e o papel destinado a sua impressão (CF88, Art 150, VI, \"d\")",
        ["5"] = "Fonogramas e videofonogramas musicais produzidos no Brasil (CF88, Art 150, VI, \"e\")",
    };
    private static readonly Dictionary<string, string> Suspension = new()
    {
        ["1"] = "Exigibilidade Suspensa por Decisão Judicial",
        ["2"] = "Exigibilidade Suspensa por Processo Administrativo",
    };
    private static readonly Dictionary<string, string> MunicipalBenefit = new()
    {
        ["1"] = "Isenção",
        ["2"] = "Redução da BC em %",
        ["3"] = "Redução da BC em R$",
        ["4"] = "Alíquota diferenciada",
    };
    /// <summary>
    /// Unlike the other tables, each label already starts with its code, and PisCofinsText returns
    /// an unknown code bare rather than prefixed.
    /// </summary>
    private static readonly Dictionary<string, string> PisCofinsRetention = new()
    {
        ["0"] = "0 - PIS/COFINS/CSLL Não Retidos",
        ["1"] = "1 - PIS/COFINS Retidos",
        ["2"] = "2 - PIS/COFINS Não Retidos",
        ["3"] = "3 - PIS/COFINS/CSLL Retidos",
        ["4"] = "4 - PIS/COFINS Retidos, CSLL Não Retido",
        ["5"] = "5 - PIS Retido, COFINS/CSLL Não Retido",
        ["6"] = "6 - COFINS Retido, PIS/CSLL Não Retido",
        ["7"] = "7 - PIS Não Retido, COFINS/CSLL Retidos",
        ["8"] = "8 - PIS/COFINS Não Retidos, CSLL Retido",
        ["9"] = "9 - COFINS Não Retido, PIS/CSLL Retidos",
    };

    /// <summary>
    /// Reads every value through F, so a missing key becomes "" and then Dash in the formatters,
    /// and no lookup throws. Values that are derived here rather than read (base exclusions,
    /// IBS+CBS total, the federal rows) are computed before the object initializer.
    /// </summary>
    public static DanfseContent From(ParsedNfse note)
    {
        var f = note.Fields;
        string F(string key) => f.TryGetValue(key, out var value) ? value : "";
        // Built once and shared with every party and place lookup in this note.
        var cities = KnownCities(f);
        var identity = new[]
        {
            new[] { new DanfseCell("CHAVE DE ACESSO DA NFS-e", note.AccessKey, 0, 3, false) },
            new[]
            {
                new DanfseCell("NÚMERO DA NFS-e", Text(F("nNFSe")), 0, 1, false),
                new DanfseCell("COMPETÊNCIA DA NFS-e", DateText(F("dCompet")), 1, 1, false),
                new DanfseCell("DATA E HORA DA EMISSÃO DA NFS-e", DateTimeText(F("dhProc")), 2, 1, false),
            },
            new[]
            {
                new DanfseCell("NÚMERO DA DPS", Text(F("nDPS")), 0, 1, false),
                new DanfseCell("SÉRIE DA DPS", IntegerText(F("serie")), 1, 1, false),
                new DanfseCell("DATA E HORA DA EMISSÃO DA DPS", DateTimeText(F("dhEmi")), 2, 1, false),
            },
            new[]
            {
                new DanfseCell("EMITENTE DA NFS-e", Official(F("tpEmitNFSe"), EmitterLabels), 0, 1, true),
                new DanfseCell("SITUAÇÃO DA NFS-e", Cut(Official(F("cStat"), StatusLabels), 40), 1, 1, false),
                new DanfseCell("FINALIDADE", Cut(Official(F("finNFSe"), PurposeLabels), 40), 2, 1, false),
            },
        };
        // The provider's phone and email come from the provFone and provEmail fields, replacing
        // whatever the Provider party holds, through a non-destructive with-copy.
        var provider = PartySection("PRESTADOR / FORNECEDOR", note.Provider with { Phone = F("provFone"), Email = F("provEmail") }, cities, withRegime: true, f);
        var taker = PartySection("TOMADOR / ADQUIRENTE", note.Taker, cities, withRegime: false, f);
        // An intermediary or destination counts as present when it has a document or a name.
        // Otherwise its section stays null.
        var hasIntermediary = note.Intermediary.Document.Length > 0 || note.Intermediary.Name.Length > 0;
        // The pattern both null-checks Destination and binds it, so the later null-forgiving
        // Destination! only runs when this is true.
        var hasDestination = note.Destination is { } destination && (destination.Document.Length > 0 || destination.Name.Length > 0);

        // Adds unconditional discount, reimbursement amounts, ISSQN, PIS and COFINS, counting any
        // missing or unparseable value as zero. For example, vDescIncond 10 and vISSQN 5 with the
        // rest missing gives 15.
        var baseExclusions = Number(F("vDescIncond")) ?? 0M;
        baseExclusions += Number(F("vCalcReeRepRes")) ?? 0M;
        baseExclusions += Sum(F("vISSQN"), F("vPis"));
        baseExclusions += Number(F("vCofins")) ?? 0M;
        var federalRows = new List<IReadOnlyList<DanfseCell>>
        {
            new[] { new DanfseCell("IRRF", Money(F("vRetIRRF")), 1, 1), new DanfseCell("Contribuição Previdenciária - Retida", Money(F("vRetCP")), 2, 1), new DanfseCell("Contribuições Sociais - Retidas", Money(F("vRetCSLL")), 3, 1) },
        };
        // Only code "1" zeroes the PIS/COFINS own-debit cells. Every other code shows the vPis and
        // vCofins amounts.
        var pisCofinsWithheld = F("tpRetPisCofins") == "1";
        // The second federal row is added only for a competence year of 2026 or earlier. Later
        // notes show only the IRRF/CP/CSLL row.
        if (note.Competence.Year <= 2026)
        {
            federalRows.Add(new[] { new DanfseCell("PIS - Débito Apuração Própria", pisCofinsWithheld ? Money("0") : Money(F("vPis")), 0, 1), new DanfseCell("COFINS - Débito Apuração Própria", pisCofinsWithheld ? Money("0") : Money(F("vCofins")), 1, 1), new DanfseCell("Descrição Contrib. Sociais - Retidas", PisCofinsText(F("tpRetPisCofins")), 2, 2) });
        }
        // The municipality header is left blank when cTribNac starts with "99". Otherwise it is
        // the issuing place name plus the state from the cLocEmi code.
        return new DanfseContent
        {
            Municipality = F("cTribNac").StartsWith("99", StringComparison.Ordinal) ? "" : Text(F("xLocEmi")) + " - " + StateOf(F("cLocEmi")),
            GeneratorEnvironment = Text(F("ambGer")),
            EnvironmentType = Text(F("tpAmb")),
            AccessKey = note.AccessKey,
            NfseNumber = Text(F("nNFSe")),
            Homologation = F("tpAmb") == "2",
            Identity = identity,
            Provider = provider,
            Taker = taker,
            Destination = hasDestination ? PartySection("DESTINATÁRIO DA OPERAÇÃO", note.Destination!, cities, withRegime: false, f, withMunicipalRegistration: false) : null,
            DestinationMessage = F("indDest") == "0" ? "O DESTINATÁRIO É O PRÓPRIO TOMADOR/ADQUIRENTE DA OPERAÇÃO" : "DESTINATÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e",
            Intermediary = hasIntermediary ? PartySection("INTERMEDIÁRIO DA OPERAÇÃO", note.Intermediary, cities, withRegime: false, f) : null,
            Service = new DanfseSection("SERVIÇO PRESTADO", new IReadOnlyList<DanfseCell>[]
            {
                new[]
                {
                    new DanfseCell("Código de Tributação Nacional/Municipal", NationalCode(F("cTribNac")) + " / " + Text(F("cTribMun")), 1, 1),
                    new DanfseCell("Código da NBS", NbsCode(F("cNBS")), 2, 1),
                    new DanfseCell("Local da Prestação / Sigla UF / País", $"{Place(F("xLocPrestacao"), F("cLocPrestacao"), cities)} / {StateOf(F("cLocPrestacao"))} / {Country(F("cPaisPrestacao"))}", 3, 1),
                },
            }, new (int, int)[] { (0, 1), (1, 1), (2, 1), (3, 1) }),
            ServiceCodeDescription = Cut(Collapse(F("xTribMun").Length > 0 ? F("xTribMun") : F("xTribNac")), 170),
            ServiceDescription = string.Join(Environment.NewLine, F("xDescServ").ReplaceLineEndings().Split(Environment.NewLine).Select(Collapse)),
            Municipal = MunicipalSection(f, cities),
            Federal = new DanfseSection("TRIBUTAÇÃO FEDERAL (EXCETO CBS)", federalRows, new (int, int)[] { (0, 1), (1, 1), (2, 1), (3, 1) }),
            IbsCbs = new DanfseSection("TRIBUTAÇÃO IBS/CBS", new IReadOnlyList<DanfseCell>[]
            {
                new[]
                {
                    new DanfseCell("CST / cClassTrib", Text(F("CST")) + " / " + Text(F("cClassTrib")), 1, 1),
                    new DanfseCell("Indicador de Operação / Código IBGE Incidência / Município Incidência / Sigla UF", $"{Text(F("cIndOp"))} / {Text(F("cLocalidadeIncid"))} / {Text(F("xLocalidadeIncid"))} / {StateOf(F("cLocalidadeIncid"))}", 2, 2),
                },
                new[]
                {
                    new DanfseCell("Exclusões e Reduções da Base de Cálculo", Money(baseExclusions), 0, 1),
                    new DanfseCell("Base de Cálculo Após Exclusões e Reduções", Money(F("vBCIBS")), 1, 1),
                    new DanfseCell("Red. Alíquota IBS / Red. Alíquota CBS", $"{Percent(F("pRedAliqUF"))} / {Percent(F("pRedAliqMun"))} / {Percent(F("pRedAliqCBS"))}", 2, 1),
                    new DanfseCell("Alíquota - IBS UF / IBS Mun", Percent(F("pIBSUF")) + " / " + Percent(F("pIBSMun")), 3, 1),
                },
                new[]
                {
                    new DanfseCell("Alíq. Efetiva Municipal - IBS", Percent(F("pAliqEfetMun")), 0, 1),
                    new DanfseCell("Valor Apurado Municipal - IBS", Money(F("vIBSMun")), 1, 1),
                    new DanfseCell("Alíq. Efetiva Estadual - IBS", Percent(F("pAliqEfetUF")), 2, 1),
                    new DanfseCell("Valor Apurado Estadual - IBS", Money(F("vIBSUF")), 3, 1),
                },
                new[]
                {
                    new DanfseCell("Valor Total Apurado - IBS", Money(F("vIBSTot")), 0, 1),
                    new DanfseCell("Alíquota - CBS", Percent(F("pCBS")), 1, 1),
                    new DanfseCell("Alíquota Efetiva - CBS", Percent(F("pAliqEfetCBS")), 2, 1),
                    new DanfseCell("Valor Total Apurado - CBS", Money(F("vCBS")), 3, 1),
                },
            }, new (int, int)[] { (0, 1), (1, 1), (2, 2) }),
            Totals = new DanfseSection("VALOR TOTAL DA NFS-e", new IReadOnlyList<DanfseCell>[]
            {
                new[]
                {
                    new DanfseCell("VALOR DA OPERAÇÃO / SERVIÇO", Money(F("vServ")), 1, 1),
                    new DanfseCell("Desconto Incondicionado", Money(F("vDescIncond")), 2, 1),
                    new DanfseCell("Desconto Condicionado", Money(F("vDescCond")), 3, 1),
                },
                new[]
                {
                    new DanfseCell("Total das Retenções (ISSQN / Federais)", Money(F("vTotalRet")), 0, 1),
                    new DanfseCell("VALOR LÍQUIDO DA NFS-e", Money(F("vLiq")), 1, 1),
                    new DanfseCell("Total do IBS/CBS", Money(Sum(F("vIBSTot"), F("vCBS"))), 2, 1),
                    new DanfseCell("VALOR LÍQUIDO DA NFS-e + IBS/CBS", F("vTotNF").Length > 0 ? Money(F("vTotNF")) : Money("0"), 3, 1, true),
                },
            }, new (int, int)[] { (0, 1), (1, 1), (2, 1), (3, 1) }),
            Additional = AdditionalText(f),
        };
    }

    /// <summary>
    /// Builds the common party block: document/registration/phone, then name/city/IBGE-ZIP, then
    /// address/e-mail. The destination passes withMunicipalRegistration false, which drops the
    /// registration cell. Only the provider passes withRegime, which adds a Simples Nacional row
    /// read from the note fields rather than from the party.
    /// </summary>
    private static DanfseSection PartySection(string title, Party p, IReadOnlyDictionary<string, string> cities, bool withRegime, IReadOnlyDictionary<string, string> f, bool withMunicipalRegistration = true)
    {
        var identification = new List<DanfseCell>
        {
            new DanfseCell("CNPJ / CPF / NIF", Text(NfseXml.FormatDocument(p.Document)), 1, 1),
        };
        if (withMunicipalRegistration)
            identification.Add(new DanfseCell("Indicador Municipal (Inscrição)", Text(p.MunicipalRegistration), 2, 1));
        identification.Add(new DanfseCell("Telefone", Phone(p.Phone), 3, 1));
        var rows = new List<IReadOnlyList<DanfseCell>> { identification };
        rows.Add(new[] { new DanfseCell("Nome / Nome Empresarial", Text(p.Name), 0, 2), new DanfseCell("Município / Sigla UF", City(p.CityCode, cities), 2, 1), new DanfseCell("Código IBGE / CEP", IbgeAndZip(p), 3, 1) });
        rows.Add(new[] { new DanfseCell("Endereço", Text(p.StreetLine), 0, 2), new DanfseCell("E-mail", Text(p.Email), 2, 2) });
        // The regime labels are cut to 40 and 80 characters, so long SimpleAssessment texts end
        // with "...".
        if (withRegime)
        {
            rows.Add(new[] { new DanfseCell("Simples Nacional na Data de Competência", Cut(Official(Field(f, "opSimpNac"), SimpleNational), 40), 0, 1), new DanfseCell("Regime de Apuração Tributária pelo SN", Cut(Official(Field(f, "regApTribSN"), SimpleAssessment), 80), 1, 3) });
        }
        return new DanfseSection(title, rows, new (int, int)[] { (0, 1), (1, 1), (2, 1), (3, 1) });
    }

    /// <summary>
    /// Always has a first row (taxation type and incidence place) and a last row (base, rate,
    /// retention, ISSQN). Two middle rows appear only when their data exists.
    /// </summary>
    private static DanfseSection MunicipalSection(IReadOnlyDictionary<string, string> f, IReadOnlyDictionary<string, string> cities)
    {
        string F(string key) => Field(f, key);
        var rows = new List<IReadOnlyList<DanfseCell>>
        {
            new[] { new DanfseCell("Tipo de Tributação do ISSQN", Official(F("tribISSQN"), IssqnTaxation), 1, 1), new DanfseCell("Município / Sigla UF / País de Incidência do ISSQN", F("xLocIncid").Length == 0 && F("cLocIncid").Length == 0 ? "Nenhum" : $"{Place(F("xLocIncid"), F("cLocIncid"), cities)} / {StateOf(F("cLocIncid"))} / {Country(F("cPaisResult"))}", 2, 2) },
        };
        // && binds tighter than ||, so the special-regime row shows when regEspTrib is set and not
        // "0", or when an immunity or suspension type is present.
        if (F("regEspTrib").Length > 0 && F("regEspTrib") != "0" || F("tpImunidade").Length > 0 || F("tpSusp").Length > 0)
        {
            rows.Add(new[] { new DanfseCell("Regime Especial de Tributação do ISSQN", F("regEspTrib").Length > 0 ? Official(F("regEspTrib"), SpecialTax) : Dash, 0, 1), new DanfseCell("Tipo de Imunidade do ISSQN", Cut(Official(F("tpImunidade"), Immunity), 40), 1, 1), new DanfseCell("Suspensão da Exigibilidade do ISSQN", Cut(Official(F("tpSusp"), Suspension), 40), 2, 1), new DanfseCell("Número Processo Suspensão", Text(F("nProcesso")), 3, 1) });
        }
        // A fallback deduction total: vCalcDR plus vCalcReeRepRes, each counted as zero when
        // missing.
        var reduction = Number(F("vCalcDR")) ?? 0M;
        reduction += Number(F("vCalcReeRepRes")) ?? 0M;
        // Prefers vDR as given. Otherwise it uses the computed reduction when vCalcDR exists or
        // the sum is non-zero. For example, with only vCalcReeRepRes "50" the cell shows "R$
        // 50,00", and with nothing it shows Dash.
        var deductions = F("vDR").Length > 0 ? Money(F("vDR")) : F("vCalcDR").Length > 0 || reduction != 0 ? Money(reduction) : Dash;
        // Prefers vCalcBM over vRedBCBM. Dash when neither is present.
        var benefitBase = F("vCalcBM").Length > 0 ? Money(F("vCalcBM")) : F("vRedBCBM").Length > 0 ? Money(F("vRedBCBM")) : Dash;
        // The benefit row is skipped only when there is no deduction and no benefit number,
        // benefit type or unconditional discount.
        if (deductions != Dash || F("nBM").Length > 0 || F("tpBM").Length > 0 || F("vDescIncond").Length > 0)
        {
            rows.Add(new[] { new DanfseCell("Benefício Municipal", Official(F("tpBM"), MunicipalBenefit), 0, 1), new DanfseCell("Cálculo do BM", benefitBase, 1, 1), new DanfseCell("Total Deduções/Reduções", deductions, 2, 1), new DanfseCell("Desconto Incondicionado", Money(F("vDescIncond")), 3, 1) });
        }
        rows.Add(new[] { new DanfseCell("BC ISSQN", Money(F("vBC")), 0, 1), new DanfseCell("Alíquota Aplicada", Percent(F("pAliqAplic")), 1, 1), new DanfseCell("Retenção do ISSQN", Official(F("tpRetISSQN"), IssqnRetention), 2, 1), new DanfseCell("ISSQN Apurado", Money(F("vISSQN")), 3, 1) });
        return new DanfseSection("TRIBUTAÇÃO MUNICIPAL (ISSQN)", rows, new (int, int)[] { (0, 1), (1, 1), (2, 2) });
    }

    /// <summary>
    /// The first line is an empty string when no item key is present, so the result then starts
    /// with '\n'.
    /// </summary>
    private static string AdditionalText(IReadOnlyDictionary<string, string> f)
    {
        // Prefers the amount over the percentage. For example, vTotTribFed empty and pTotTribFed
        // "12" prints as "12,00 %", assuming the value parses.
        string Approx(string value, string percent) =>
            value.Length > 0 ? Money(value) : percent.Length > 0 ? Percent(percent) : Dash;
        var items = new List<string>();
        string F(string key) => Field(f, key);
        // Adds a labelled item only when its field is non-empty, so absent fields leave no stray
        // separators.
        void Item(string label, string key) { if (F(key).Length > 0) items.Add(label + " " + F(key)); }
        Item("Inf. Cont.:", "xInfComp");
        Item("NFS-e Subst.:", "chSubstda");
        Item("Doc. Ref.:", "docRef");
        Item("Cod. Obra:", "cObra");
        Item("Insc. Imob.:", "inscImobFisc");
        Item("Cod. Evt.:", "idAtvEvt");
        Item("Doc. Tec.:", "idDocTec");
        Item("Núm. Ped.:", "xPed");
        Item("Item Ped.:", "xItemPed");
        Item("Inf. A. T. Mun.:", "xOutInf");
        // The joined items are cut to 2000 characters. The tax-total line is never cut.
        return string.Join('\n', new List<string>
        {
            Cut(string.Join(" | ", items), 2000),
            "Totais aproximados dos Tributos cfe. Lei n° 12.741/2012: " +
            "Federais: " + Approx(F("vTotTribFed"), F("pTotTribFed")) + "; " +
            "Estaduais: " + Approx(F("vTotTribEst"), F("pTotTribEst")) + "; " +
            "Municipais: " + Approx(F("vTotTribMun"), F("pTotTribMun")) + ";",
        });
    }

    /// <summary>
    /// Same missing-key-to-empty rule as the local F in From, for helpers that receive the map.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> f, string key) =>
        f.TryGetValue(key, out var value) ? value : "";
    /// <summary>
    /// Splitting with a null separator breaks on any whitespace, so line breaks, tabs and repeated
    /// spaces become single spaces with no leading or trailing space.
    /// </summary>
    private static string Collapse(string value) =>
        string.Join(' ', value.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
    private static string Country(string code) => code.Length == 0 ? Dash : code;
    /// <summary>
    /// Whitespace-only input counts as missing, not as blank text.
    /// </summary>
    private static string Text(string value) => string.IsNullOrWhiteSpace(value) ? Dash : Collapse(value);
    /// <summary>
    /// The result never exceeds total characters, because three characters are given up for the
    /// ellipsis. For example, "abcdefghij" cut to 8 becomes "abcde...". Values at or below the
    /// limit are kept unchanged.
    /// </summary>
    private static string Cut(string value, int total) =>
        value.Length > total ? value[..(total - 3)] + "..." : value;
    /// <summary>
    /// Dash only when both city code and ZIP are empty. If only one is missing, that half shows its
    /// own Dash, as in "- / 01.310-100".
    /// </summary>
    private static string IbgeAndZip(Party p) =>
        p.CityCode.Length == 0 && p.Zip.Length == 0 ? Dash : IbgeCode(p.CityCode) + " / " + Zip(p.Zip);
    private static decimal? Number(string value) => NfseXml.Number(value);
    private static string Money(string value)
    {
        if (value.Length == 0) return Dash;
        // Text that NfseXml.Number cannot parse is shown raw rather than hidden.
        return Number(value) is { } amount ? Money(amount) : value;
    }
    private static string Money(decimal value) => "R$ " + value.ToString("N2", Br);
    /// <summary>
    /// Same parse-or-raw rule as Money, with two decimals and a trailing " %".
    /// </summary>
    private static string Percent(string value)
    {
        if (value.Length == 0) return Dash;
        return Number(value) is { } amount ? amount.ToString("N2", Br) + " %" : value;
    }
    private static decimal Sum(string a, string b) => (Number(a) ?? 0) + (Number(b) ?? 0);
    private static string Official(string value, Dictionary<string, string> labels) =>
        value.Length == 0 ? Dash : labels.TryGetValue(value, out var label) ? label : "Código " + value;
    private static string PisCofinsText(string value) =>
        value.Length == 0 ? Dash : PisCofinsRetention.TryGetValue(value, out var label) ? label : value;
    /// <summary>
    /// Strips leading zeros only from all-digit values, so "007" becomes "7", "000" becomes "0",
    /// and "A01" stays as is.
    /// </summary>
    private static string IntegerText(string value) =>
        value.Length == 0 ? Dash : value.All(char.IsAsciiDigit) ? (value.TrimStart('0') is { Length: > 0 } clean ? clean : "0") : value;
    private static string DateText(string value)
    {
        if (value.Length == 0) return Dash;
        // Only the first ten characters must match yyyy-MM-dd, so a trailing time or offset is
        // ignored and the result is dd/MM/yyyy. Anything else is shown unchanged.
        return value.Length >= 10 && DateOnly.TryParseExact(value[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : value;
    }
    /// <summary>
    /// A value without an offset is read as local time. The printed clock time is the one in the
    /// value, not converted to another zone.
    /// </summary>
    private static string DateTimeText(string value) =>
        value.Length == 0 ? Dash : DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)
            ? date.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
            : value;
    /// <summary>
    /// Formats by the count of digits alone. For example, "11987654321" gives "(11) 98765-4321" and
    /// ten digits give "(11) 3456-7890". Any other non-zero count shows the trimmed original.
    /// </summary>
    private static string Phone(string value)
    {
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        return digits.Length switch
        {
            10 => $"({digits[..2]}) {digits[2..6]}-{digits[6..]}",
            11 => $"({digits[..2]}) {digits[2..7]}-{digits[7..]}",
            0 => Dash,
            _ => value.Trim(),
        };
    }
    /// <summary>
    /// Eight digits, with any punctuation ignored, become "01.310-100" from "01310100". Other
    /// inputs fall back to Text.
    /// </summary>
    private static string Zip(string value)
    {
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 8 ? $"{digits[..2]}.{digits[2..5]}-{digits[5..]}" : Text(value);
    }
    /// <summary>
    /// A seven-digit code is shown with a dot after the first two digits, as "35.50308". Other
    /// shapes go through Text.
    /// </summary>
    private static string IbgeCode(string code) =>
        code.Length == 7 && code.All(char.IsAsciiDigit) ? code[..2] + "." + code[2..] : Text(code);
    /// <summary>
    /// A six-digit code is shown as "01.01.01". Other shapes go through Text.
    /// </summary>
    private static string NationalCode(string code) =>
        code.Length == 6 && code.All(char.IsAsciiDigit) ? $"{code[..2]}.{code[2..4]}.{code[4..]}" : Text(code);
    /// <summary>
    /// A nine-digit code is shown as "1.2345.67.89". Other shapes go through Text.
    /// </summary>
    private static string NbsCode(string code) =>
        code.Length == 9 && code.All(char.IsAsciiDigit) ? $"{code[..1]}.{code[1..5]}.{code[5..7]}.{code[7..]}" : Text(code);
    /// <summary>
    /// Dash whenever ReferenceTables returns null for the code.
    /// </summary>
    private static string StateOf(string municipalityCode) =>
        ReferenceTables.StateOf(municipalityCode) ?? Dash;
    /// <summary>
    /// Pairs are added only when both the code and the name are non-empty. TryAdd keeps the first
    /// name seen for a repeated code, so the order of the Add calls sets the precedence.
    /// </summary>
    private static Dictionary<string, string> KnownCities(IReadOnlyDictionary<string, string> f)
    {
        var map = new Dictionary<string, string>();
        void Add(string codeKey, string nameKey)
        {
            if (f.TryGetValue(codeKey, out var code) && f.TryGetValue(nameKey, out var name)
                && code.Length > 0 && name.Length > 0)
                map.TryAdd(code, name);
        }
        Add("cLocEmi", "xLocEmi");
        Add("cLocPrestacao", "xLocPrestacao");
        Add("cLocIncid", "xLocIncid");
        Add("cLocalidadeIncid", "xLocalidadeIncid");
        return map;
    }
    /// <summary>
    /// The lookup order is: the name given in the note, then ReferenceTables, then the note's own
    /// code-to-name pairs, then Dash.
    /// </summary>
    private static string Place(string name, string code, IReadOnlyDictionary<string, string> cities) =>
        name.Length > 0 ? name : ReferenceTables.MunicipalityName(code) ?? (cities.TryGetValue(code, out var known) ? known : Dash);
    /// <summary>
    /// An empty code gives a single Dash instead of "- / -".
    /// </summary>
    private static string City(string code, IReadOnlyDictionary<string, string> cities) =>
        code.Length == 0 ? Dash : Place("", code, cities) + " / " + StateOf(code);
}
