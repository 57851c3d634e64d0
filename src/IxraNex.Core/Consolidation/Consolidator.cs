using IxraNex.Core.Nfse;
using IxraNex.Core.Sync;

namespace IxraNex.Core.Consolidation;

/// <summary>
/// Gera o conjunto de arquivos de uma competência a partir do que o ADN
/// guardou localmente: um XML por chave, um PDF por XML, as cópias rejeitadas
/// preservadas para diagnóstico e o relatório Excel.
///
/// As notas já presentes nas pastas da competência são reconhecidas pela chave
/// que está dentro de cada XML, não pelo nome do arquivo: nome de arquivo é
/// costume humano e varia, a chave é o que o Sistema Nacional promete.
/// </summary>
public sealed class Consolidator
{
    // Pasta das canceladas e das substituídas: fatos nascidos em outra nota ou
    // no Sistema Nacional, lastreados por outro documento, e que, se omitidos,
    // fazem a NFS-e original de um substituído parecer válida.
    private const string CancelledFolderName = "CANCELADAS";
    private const string SubstitutedFolderName = "SUBSTITUIDAS";
    // Pastas do layout antigo, migradas no início de cada consolidação para o
    // layout por direção.
    private static readonly string[] LegacyXmlFolders = new[] { "XML", "NOTAS_XML" };
    private static readonly string[] LegacyPdfFolders = new[] { "PDF", "NOTAS_PDF" };
    // Carimbo do DANFSe de cada fato.
    private static DanfseWatermark WatermarkOf(Fate fate) => fate switch
    {
        Fate.Cancelled => DanfseWatermark.Cancelled,
        _ => DanfseWatermark.Substituted,
    };

    private string _outputRoot;
    private IDanfseRenderer _pdf;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Access keys whose PDF failed in the current Consolidate call. The set is cleared at the
    /// start of each call, so each run warns once per note.
    /// </summary>
    private readonly HashSet<string> _pdfFailed = new(StringComparer.Ordinal);

    public Consolidator(string outputRoot, IDanfseRenderer pdf,
        Func<DateTimeOffset>? clock = null)
    {
        _outputRoot = outputRoot;
        _pdf = pdf;
        // Every history stamp comes from this clock, so a fixed clock gives predictable file
        // names.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public string CompanyRoot(Company company)
        => NotePaths.CompanyFolder(_outputRoot, company.Name, company.Cnpj);

    /// <summary>
    /// Pasta de uma competência da empresa.
    /// </summary>
    public string CompanyFolder(Company company, int year, int month)
        => NotePaths.CompetenceFolder(CompanyRoot(company), year, month);

    /// <summary>
    /// Pasta de um período salvo: dentro da pasta da empresa, um "Períodos" e o
    /// intervalo no nome.
    /// </summary>
    public static string PeriodFolder(string outputRoot, Company company, (int Year, int Month) first,
        (int Year, int Month) last)
        => Path.Combine(NotePaths.CompanyFolder(outputRoot, company.Name, company.Cnpj), "Períodos",
            $"{first.Year}-{first.Month:D2} a {last.Year}-{last.Month:D2}");

    /// <summary>
    /// Relatórios de um período salvo, a partir do que a consolidação das
    /// competências já baixou — não mexe no ADN nem nas pastas mensais.
    /// </summary>
    public PeriodReportResult WritePeriodReports(Company company,
        IReadOnlyList<(int Year, int Month)> months)
    {
        // Duplicates are dropped and the months sorted by year, then month: (Y,3), (Y,1), (Y,3)
        // become (Y,1), (Y,3), and the folder is named from the first and the last.
        var ordered = months.Distinct()
            .OrderBy(month => month.Year).ThenBy(month => month.Month).ToList();
        // An empty list throws before any folder is created.
        if (ordered.Count == 0)
        {
            throw new ArgumentException("Nenhuma competência informada.", nameof(months));
        }
        var first = ordered[0];
        var last = ordered[^1];

        var folder = PeriodFolder(_outputRoot, company, first, last);
        Directory.CreateDirectory(folder);

        var warnings = new List<string>();
        var counts = new Dictionary<DocumentDirection, int>();
        foreach (var direction in new[] { DocumentDirection.Issued, DocumentDirection.Received })
        {
            var rows = new List<(string Xml, string? Pdf)>();
            foreach (var (year, month) in ordered)
            {
                // Only what earlier consolidations left on disk is read; a month without a
                // direction folder adds no rows.
                var paths = Paths(CompanyFolder(company, year, month), direction);
                if (!Directory.Exists(paths.Xml))
                {
                    continue;
                }
                foreach (var xml in Directory.EnumerateFiles(paths.Xml, "*.xml"))
                {
                    rows.Add((xml, paths.Pdf is null
                        ? null
                        : Path.Combine(paths.Pdf, Path.GetFileNameWithoutExtension(xml) + ".pdf")));
                }
            }
            var stem = direction == DocumentDirection.Issued
                ? "Relatorio_Notas_Emitidas"
                : "Relatorio_Notas_Recebidas";
            var report = Path.Combine(folder,
                $"{stem}_{first.Year}-{first.Month:D2}_a_{last.Year}-{last.Month:D2}.xlsx");
            try
            {
                counts[direction] = ReportWriter.Write(rows, report, direction, true, Subject(company));
            }
            catch (ReportLockedException exc)
            {
                warnings.Add(exc.Message);
                // A locked report still yields the rows found, so the count reflects the files
                // rather than zero.
                counts[direction] = rows.Count;
            }
        }
        // Both keys are always set, because the loop covers Issued and Received.
        return new PeriodReportResult(folder, counts[DocumentDirection.Issued],
            counts[DocumentDirection.Received], warnings);
    }

    private static string Subject(Company company)
        => company.Name + " · " + NfseXml.FormatDocument(company.Cnpj);

    /// <summary>
    /// Unclassified keeps its XML in the root folder and has no PDF folder or report. Issued and
    /// Received split into NOTAS_XML, NOTAS_PDF and a report of their own.
    /// </summary>
    private static DirectionPaths Paths(string baseFolder, DocumentDirection direction)
    {
        var root = Path.Combine(baseFolder, direction.FolderName());
        return direction == DocumentDirection.Unclassified
            ? new DirectionPaths(root, root, null, null)
            : new DirectionPaths(
                root,
                Path.Combine(root, "NOTAS_XML"),
                Path.Combine(root, "NOTAS_PDF"),
                Path.Combine(root, direction == DocumentDirection.Issued
                    ? "Relatorio_Notas_Emitidas.xlsx"
                    : "Relatorio_Notas_Recebidas.xlsx"));
    }

    /// <summary>
    /// Consolida lendo os documentos do próprio ADN — atalho para as demais formas.
    /// </summary>
    public ConsolidationResult Consolidate(Company company, int year, int month, AdnArchive archive)
        => Consolidate(company, year, month,
            events: archive.Events(company.Cnpj).ToList(),
            notes: archive.Notes(company.Cnpj, year, month),
            invalid: archive.Invalid(company.Cnpj).ToList());

    /// <summary>
    /// Consolida os documentos já decifrados de uma consulta ao ADN. Cada código de
    /// evento é gravado como arquivo próprio; as notas são guardadas a partir do XML do
    /// documento distribuído, nunca de nova consulta ao gov.br.
    /// </summary>
    /// <remarks>
    /// Notas cuja competência não é o mês solicitado são ignoradas.
    /// </remarks>
    public ConsolidationResult Consolidate(Company company, int year, int month,
        IReadOnlyCollection<ArchivedDocument> events,
        IEnumerable<ArchivedDocument> notes, IReadOnlyCollection<ArchivedDocument> invalid)
    {
        var folder = CompanyFolder(company, year, month);
        var history = Path.Combine(folder, "Histórico");
        var rejected = Path.Combine(folder, "Rejeitados");
        // Every direction folder is created here because RefreshOutputs enumerates each one
        // without checking that it exists.
        foreach (var direction in Enum.GetValues<DocumentDirection>())
        {
            var paths = Paths(folder, direction);
            Directory.CreateDirectory(paths.Xml);
            if (paths.Pdf is not null)
            {
                Directory.CreateDirectory(paths.Pdf);
            }
        }
        Directory.CreateDirectory(history);
        Directory.CreateDirectory(rejected);

        var result = new ConsolidationResult { Folder = folder };
        _pdfFailed.Clear();
        // Migration runs before BuildIndex, so the files it moves into the direction folders are
        // already in the index.
        MigrateLegacyLayout(company, folder, history, result);

        // O que já está no lugar, nas pastas de direção da competência.
        var index = BuildIndex(folder);

        // Notas já postas de lado: sem isto cada consolidação seguinte as
        // devolveria para NOTAS_XML, e o relatório voltaria a listá-las.
        var aside = BuildAsideIndex(folder);

        // Notas canceladas ou substituídas omitidas na competência deixavam na pasta
        // principal uma NFS-e original cumulada com fato nascido em outra nota.
        var fates = aside.ToDictionary(entry => entry.Key, entry => FateOf(entry.Value), StringComparer.Ordinal);
        var eventCopies = new Dictionary<string, EventCopy>(StringComparer.Ordinal);

        // Documentos inválidos que são eventos legíveis entram junto com os eventos;
        // os demais vão para Rejeitados.
        var rejectedDocs = new List<ArchivedDocument>();
        var fresh = new List<ArchivedDocument>(events);
        foreach (var document in invalid)
        {
            if (TryReadEvent(document.Xml) is not null)
            {
                fresh.Add(document);
            }
            else
            {
                rejectedDocs.Add(document);
            }
        }

        foreach (var document in fresh)
        {
            var earlyEvent = TryReadEvent(document.Xml);
            if (earlyEvent is null)
            {
                continue;
            }
            // Every readable event counts as ignored; only cancelling events with an access key
            // also mark a fate.
            result.IgnoredEvents++;
            if (earlyEvent.CancelsNote && earlyEvent.AccessKey.Length > 0)
            {
                Mark(fates, eventCopies, earlyEvent, document.Xml);
            }
            // Called for every readable event, cancelling or not, so any earlier rejection of that
            // document leaves Rejeitados.
            MoveStaleRejection(rejected, history, document);
        }

        // Runs after the fresh events. Mark overwrites, so for the same key a stored event decides
        // the final fate and the event copy.
        ApplyStoredEvents(rejected, history, fates, eventCopies, result);

        // Runs before any note is stored, so a cancelled or substituted note leaves its direction
        // folder before StoreNote could find it there through the index.
        foreach (var (key, fate) in fates.ToList())
        {
            try
            {
                if (SetAside(index, aside, key, fate, folder))
                {
                    // Substituted notes are counted here too, because SetAside returns true for
                    // any note taken out of a direction folder.
                    result.CancelledDocuments++;
                }
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                result.Warnings.Add($"Nota {key}: {exc.Message}");
            }
        }

        foreach (var document in notes)
        {
            try
            {
                var note = NfseXml.Parse(document.Xml);
                // O ADN pode trazer documentos de outros meses quando o cliente é partilhado.
                if (note.Competence.Year != year || note.Competence.Month != month)
                {
                    continue;
                }
                // Um substituto posterior chega antes dos eventos do substituído;
                // sem isto, o original ganharia o lugar na pasta principal.
                var supersededKey = note.Fields["chSubstda"];
                var fate = fates.TryGetValue(note.AccessKey, out var ownFate) ? ownFate : (Fate?)null;
                // TryAdd never overrides a fate that is already known. A note that is itself
                // cancelled does not push aside the note it names in chSubstda.
                if (supersededKey.Length > 0 && fate != Fate.Cancelled && fates.TryAdd(supersededKey, Fate.Substituted))
                {
                    SetAside(index, aside, supersededKey, Fate.Substituted, folder);
                }
                // As pastas espelham o estado conhecido a cada sincronização: notas
                // canceladas ou substituídas saem da varredura ativa.
                if (fate is { } setAsideFate)
                {
                    StoreAside(company, note, document.Xml, setAsideFate, folder, aside);
                    continue;
                }
                StoreNote(company, note, document.Xml, folder, history, index, result);
            }
            catch (Exception exc) when (exc is NfseFormatException or IOException or UnauthorizedAccessException)
            {
                result.Warnings.Add($"Nota do NSU {document.Nsu}: {exc.Message}");
            }
        }

        foreach (var document in rejectedDocs)
        {
            // Counted even when WriteRejected finds the file already present from an earlier run.
            result.RejectedDocuments++;
            WriteRejected(rejected, document, result);
        }

        // Comes after the notes, so notes set aside in this run already have a path in aside.
        // Events of notes that were never stored produce no copy.
        WriteEventCopies(eventCopies, aside, result);

        // Relatórios e PDFs refletem o estado conhecido ao fim da consolidação, ainda
        // que o ADN seja consultado sem novos documentos para a competência.
        RefreshOutputs(company, folder, result);
        return result;
    }

    /// <summary>
    /// Empurra os arquivos do layout antigo — <c>XML</c>/<c>NOTAS_XML</c> e
    /// <c>PDF</c>/<c>NOTAS_PDF</c> no mesmo nível do relatório — para o layout
    /// por direção. Uma cópia de bytes diferentes da que já está no destino vai
    /// para o histórico da nota.
    /// </summary>
    private void MigrateLegacyLayout(Company company, string baseFolder, string history,
        ConsolidationResult result)
    {
        // One stamp, precise to the microsecond, is shared by every file this migration moves.
        var stamp = _clock().ToString("yyyyMMdd_HHmmss_ffffff");

        // Relatório único do layout antigo: nunca apagado, guardado no histórico.
        var oldReport = Path.Combine(baseFolder, "Relatorio_Notas.xlsx");
        if (File.Exists(oldReport))
        {
            try
            {
                var folder = Path.Combine(history, "Relatorios_Anteriores");
                Directory.CreateDirectory(folder);
                // The old single report is moved into Histórico and never deleted.
                File.Move(oldReport, Path.Combine(folder, "Relatorio_Notas_" + stamp + ".xlsx"));
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                result.Warnings.Add("Relatório antigo: " + exc.Message);
            }
        }

        foreach (var legacy in LegacyXmlFolders)
        {
            var xmlFolder = Path.Combine(baseFolder, legacy);
            if (!Directory.Exists(xmlFolder))
            {
                continue;
            }
            // Sorted so that the same copy claims a canonical name on every run. ToList takes the
            // listing before files leave the folder.
            foreach (var source in Directory.EnumerateFiles(xmlFolder, "*.xml")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList())
            {
                try
                {
                    var parsed = NfseXml.Parse(File.ReadAllText(source, System.Text.Encoding.UTF8));
                    var direction = parsed.DirectionFor(company.Cnpj);
                    var paths = Paths(baseFolder, direction);
                    Directory.CreateDirectory(paths.Xml);
                    var stem = Path.GetFileNameWithoutExtension(source);
                    // Looked up by the legacy stem before the XML is renamed; the first legacy PDF
                    // folder holding that stem wins.
                    var sourcePdf = LegacyPdfFolders
                        .Select(folder => Path.Combine(baseFolder, folder, stem + ".pdf"))
                        .FirstOrDefault(File.Exists);
                    var target = NotePaths.CanonicalXmlPath(paths.Xml, parsed, direction, source);

                    // Nothing is overwritten: identical bytes drop the legacy copy, and different
                    // bytes go to Histórico/<key>/ with a migrado_ prefix.
                    if (File.Exists(target) && !NotePaths.SamePath(target, source))
                    {
                        if (File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(source)))
                        {
                            File.Delete(source);
                        }
                        else
                        {
                            var dir = Path.Combine(history, parsed.AccessKey);
                            Directory.CreateDirectory(dir);
                            File.Move(source, Path.Combine(dir, "migrado_" + stamp + "_" + Path.GetFileName(source)));
                        }
                    }
                    else if (!NotePaths.SamePath(target, source))
                    {
                        File.Move(source, target);
                    }

                    if (sourcePdf is not null && paths.Pdf is not null)
                    {
                        Directory.CreateDirectory(paths.Pdf);
                        var targetPdf = Path.Combine(paths.Pdf, Path.GetFileNameWithoutExtension(target) + ".pdf");
                        // A PDF already at the destination is kept, and the legacy one is deleted.
                        if (File.Exists(targetPdf))
                        {
                            File.Delete(sourcePdf);
                        }
                        else
                        {
                            File.Move(sourcePdf, targetPdf);
                        }
                    }
                }
                catch (Exception exc) when (exc is NfseFormatException or IOException or UnauthorizedAccessException)
                {
                    result.Warnings.Add("Migração de " + Path.GetFileName(source) + ": " + exc.Message);
                }
            }
            // Files that failed to migrate keep the legacy folder in place.
            TryRemoveEmpty(xmlFolder);
        }
        foreach (var legacy in LegacyPdfFolders)
        {
            // Só some a pasta antiga de PDFs que ficou vazia.
            TryRemoveEmpty(Path.Combine(baseFolder, legacy));
        }
    }

    private static void TryRemoveEmpty(string folder)
    {
        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Pasta que não sumiu não impede o resto.
        }
    }

    /// <summary>
    /// Events in Histórico/Eventos only mark fates. Events in Rejeitados are also counted and moved
    /// into Histórico/Eventos.
    /// </summary>
    private void ApplyStoredEvents(string rejectedFolder, string historyFolder,
        Dictionary<string, Fate> fates,
        Dictionary<string, EventCopy> eventCopies, ConsolidationResult result)
    {
        var historyEventsFolder = Path.Combine(historyFolder, "Eventos");
        if (Directory.Exists(historyEventsFolder))
        {
            foreach (var file in Directory.EnumerateFiles(historyEventsFolder, "*.xml"))
            {
                NfseEvent? storedEvent;
                string xml;
                try
                {
                    xml = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    storedEvent = TryReadEvent(xml);
                }
                catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or
                    System.Text.DecoderFallbackException)
                {
                    // An unreadable file is skipped without a warning.
                    continue;
                }
                if (storedEvent is not null && storedEvent.CancelsNote && storedEvent.AccessKey.Length != 0)
                {
                    Mark(fates, eventCopies, storedEvent, xml);
                }
            }
        }

        if (!Directory.Exists(rejectedFolder))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(rejectedFolder, "*.xml")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList())
        {
            NfseEvent? storedEvent;
            string xml;
            try
            {
                xml = File.ReadAllText(file, System.Text.Encoding.UTF8);
                storedEvent = TryReadEvent(xml);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or
                System.Text.DecoderFallbackException)
            {
                continue;
            }
            if (storedEvent is null)
            {
                continue;
            }

            result.IgnoredEvents++;
            if (storedEvent.CancelsNote && storedEvent.AccessKey.Length > 0)
            {
                Mark(fates, eventCopies, storedEvent, xml);
            }

            try
            {
                var targetFolder = Path.Combine(historyFolder, "Eventos");
                Directory.CreateDirectory(targetFolder);
                var destination = Path.Combine(targetFolder, Path.GetFileName(file));
                // A name already taken in Histórico/Eventos gets a clock suffix instead of being
                // overwritten.
                if (File.Exists(destination))
                {
                    destination = Path.Combine(targetFolder,
                        $"{Path.GetFileNameWithoutExtension(file)}_{_clock():yyyyMMdd_HHmmss_ffffff}.xml");
                }
                File.Move(file, destination);
                // The reason file is found next to the original path and follows the XML under its
                // new name.
                var sidecar = Path.ChangeExtension(file, ".erro.txt");
                if (File.Exists(sidecar))
                {
                    File.Move(sidecar, Path.ChangeExtension(destination, ".erro.txt"), true);
                }
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                result.Warnings.Add("Evento " + Path.GetFileName(file) + ": " + exc.Message);
            }
        }
    }

    /// <summary>
    /// Onde cada nota já consolidada está, qualquer que seja a pasta de direção
    /// do mês: o que já estiver fora da pasta canônica não pode ser descartado
    /// calado só porque a pasta canônica hoje é outra.
    /// </summary>
    private static Dictionary<string, string> BuildIndex(string baseFolder)
    {
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pelas três direções, inclusive a não classificada.
        foreach (var direction in Enum.GetValues<DocumentDirection>())
        {
            var xmlFolder = Paths(baseFolder, direction).Xml;
            if (!Directory.Exists(xmlFolder))
            {
                continue;
            }
            foreach (var file in Directory.EnumerateFiles(xmlFolder, "*.xml")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // Files without a readable key are left out of the index.
                var key = NotePaths.ReadKey(file);
                if (key is not null)
                {
                    // A primeira encontrada prevalece.
                    index.TryAdd(key, file);
                }
            }
        }
        return index;
    }

    /// <summary>
    /// O PDF que acompanha um XML guardado em NOTAS_XML, na pasta NOTAS_PDF
    /// irmã; nulo para XML fora de uma NOTAS_XML.
    /// </summary>
    private static string? PairedPdf(string xmlPath)
    {
        var xmlFolder = Path.GetDirectoryName(xmlPath);
        // Ordinal comparison: only an exact NOTAS_XML parent gives a pair. The Unclassified root
        // and the legacy XML folder give null.
        if (!string.Equals(Path.GetFileName(xmlFolder), "NOTAS_XML", StringComparison.Ordinal))
        {
            return null;
        }
        return Path.Combine(Path.GetDirectoryName(xmlFolder)!, "NOTAS_PDF",
            Path.GetFileNameWithoutExtension(xmlPath) + ".pdf");
    }

    /// <summary>
    /// Acompanha o PDF do XML ao outro lado de um movimento; sem isto a cópia
    /// ficava para trás, órfã na pasta de origem.
    /// </summary>
    private static void MovePdfAlong(string? oldPdf, string? newPdf)
    {
        if (oldPdf is null || !File.Exists(oldPdf))
        {
            return;
        }
        // When the destination has no PDF folder, or a PDF is already there, the old PDF is
        // deleted.
        if (newPdf is null || File.Exists(newPdf))
        {
            File.Delete(oldPdf);
        }
        else if (!NotePaths.SamePath(oldPdf, newPdf))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(newPdf)!);
            File.Move(oldPdf, newPdf);
        }
    }

    /// <summary>Pasta própria de um fato posto de lado: canceladas ou substituídas.</summary>
    private static string FateFolder(string baseFolder, Fate fate)
        => Path.Combine(baseFolder, fate == Fate.Cancelled ? CancelledFolderName : SubstitutedFolderName);

    /// <summary>
    /// Reads the grandparent folder: base/CANCELADAS/NOTAS_XML/x.xml gives Cancelled, and any other
    /// path gives Substituted.
    /// </summary>
    private static Fate FateOf(string asideXmlPath)
        => string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(asideXmlPath))),
            CancelledFolderName, StringComparison.OrdinalIgnoreCase)
            ? Fate.Cancelled
            : Fate.Substituted;

    private static void Mark(Dictionary<string, Fate> fates,
        Dictionary<string, EventCopy> eventCopies, NfseEvent @event, string xml)
    {
        // A later event for the same key overwrites both the fate and the copy left by an earlier
        // one.
        fates[@event.AccessKey] = @event.SubstitutesNote ? Fate.Substituted : Fate.Cancelled;
        eventCopies[@event.AccessKey] = new EventCopy(xml, @event.EventCode);
    }

    /// <summary>Notas já postas de lado por fato conhecido, em qualquer pasta.</summary>
    private static Dictionary<string, string> BuildAsideIndex(string baseFolder)
    {
        var aside = new Dictionary<string, string>(StringComparer.Ordinal);
        // Cancelled comes first in the enum, so a key found in both folders is indexed at its
        // CANCELADAS copy.
        foreach (var fate in Enum.GetValues<Fate>())
        {
            var folder = Path.Combine(FateFolder(baseFolder, fate), "NOTAS_XML");
            if (!Directory.Exists(folder))
            {
                continue;
            }
            foreach (var file in Directory.EnumerateFiles(folder, "*.xml")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var key = NotePaths.ReadKey(file);
                if (key is not null)
                {
                    aside.TryAdd(key, file);
                }
            }
        }
        return aside;
    }

    /// <summary>
    /// O fato move a nota para dentro de CANCELADAS ou SUBSTITUIDAS: sai das
    /// pastas de direção, e com isso da varredura e do relatório. Também move
    /// entre as duas pastas quando o fato conhecido muda. Devolve se a nota
    /// saiu de uma pasta de direção.
    /// </summary>
    private static bool SetAside(Dictionary<string, string> index, Dictionary<string, string> aside,
        string key, Fate fate, string baseFolder)
    {
        bool insideBase = false;
        string? source;
        // A note from a direction folder always moves. A note already set aside moves only when
        // its fate has changed.
        if (index.Remove(key, out source))
        {
            insideBase = true;
        }
        else if (!aside.TryGetValue(key, out source) || FateOf(source) == fate)
        {
            // Sem nota conhecida, ou já na pasta do fato.
            return false;
        }
        // An entry whose file is gone moves nothing and counts nothing.
        if (source is null || !File.Exists(source))
        {
            return false;
        }

        var targetFolder = Path.Combine(FateFolder(baseFolder, fate), "NOTAS_XML");
        Directory.CreateDirectory(targetFolder);
        // Keeps the current file name; this move does not rename to the canonical form.
        var target = Path.Combine(targetFolder, Path.GetFileName(source));
        var sourcePdf = PairedPdf(source);
        if (!NotePaths.SamePath(source, target))
        {
            if (File.Exists(target))
            {
                // A nota física é a mesma — cópias de layouts diferentes.
                File.Delete(source);
            }
            else
            {
                File.Move(source, target);
            }
        }
        // O PDF volta a ser gerado do XML, com o carimbo do fato.
        if (sourcePdf is not null && File.Exists(sourcePdf))
        {
            // Deleted rather than moved, because RefreshAside renders it again with the watermark
            // of the fate.
            File.Delete(sourcePdf);
        }
        aside[key] = target;
        // True only when the note left a direction folder; a move between CANCELADAS and
        // SUBSTITUIDAS returns false.
        return insideBase;
    }

    /// <summary>
    /// Nota já posta de lado: guarda dentro da própria pasta do fato, e o XML
    /// do ADN substitui um de conteúdo diferente.
    /// </summary>
    private static void StoreAside(Company company, ParsedNfse note, string xml, Fate fate,
        string baseFolder, Dictionary<string, string> aside)
    {
        // An equal content hash leaves everything as it is. A different hash overwrites the file
        // in place under its current name, with no copy kept in Histórico.
        if (aside.TryGetValue(note.AccessKey, out var existing) && File.Exists(existing))
        {
            if (NfseXml.ContentHash(File.ReadAllText(existing, System.Text.Encoding.UTF8)) == note.ContentHash)
            {
                return;
            }
            WriteAtomic(existing, xml);
            // O PDF antigo ficaria para trás com o conteúdo antigo.
            var oldPdf = PairedPdf(existing);
            if (oldPdf is not null && File.Exists(oldPdf))
            {
                File.Delete(oldPdf);
            }
            return;
        }
        // Nome canônico, como nas pastas de direção.
        var folder = Path.Combine(FateFolder(baseFolder, fate), "NOTAS_XML");
        Directory.CreateDirectory(folder);
        // A note new to the aside folders gets the canonical name of its direction.
        var target = NotePaths.CanonicalXmlPath(folder, note, note.DirectionFor(company.Cnpj));
        WriteAtomic(target, xml);
        aside[note.AccessKey] = target;
    }

    /// <summary>Cópias dos eventos na pasta que guarda os XMLs das notas atingidas.</summary>
    private static void WriteEventCopies(Dictionary<string, EventCopy> eventCopies,
        Dictionary<string, string> aside, ConsolidationResult result)
    {
        // Only notes with an aside file get a copy, and an existing key_code file is never
        // rewritten.
        foreach (var (key, eventCopy) in eventCopies)
        {
            if (!aside.TryGetValue(key, out var source))
            {
                continue;
            }
            try
            {
                // Irmão de NOTAS_XML dentro da pasta do fato.
                var folder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source))!, "EVENTOS");
                // One file per note and event code, named <key>_<code>.xml.
                var target = Path.Combine(folder, key + "_" + eventCopy.Code + ".xml");
                if (File.Exists(target))
                {
                    continue;
                }
                Directory.CreateDirectory(folder);
                WriteAtomic(target, eventCopy.Xml);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                result.Warnings.Add("Evento da nota " + key + ": " + exc.Message);
            }
        }
    }

    /// <summary>
    /// Gera ou atualiza, com o carimbo do fato, os PDFs das notas postas de
    /// lado — também das que chegaram por fora do ADN: <see cref="StoreAside"/>
    /// só grava o XML. Conta as notas de cada pasta.
    /// </summary>
    private void RefreshAside(string baseFolder, ConsolidationResult result)
    {
        foreach (var fate in Enum.GetValues<Fate>())
        {
            var source = FateFolder(baseFolder, fate);
            var xmlFolder = Path.Combine(source, "NOTAS_XML");
            if (!Directory.Exists(xmlFolder))
            {
                continue;
            }
            var pdfFolder = Path.Combine(source, "NOTAS_PDF");
            var refreshed = 0;
            foreach (var file in Directory.EnumerateFiles(xmlFolder, "*.xml")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList())
            {
                try
                {
                    var note = NfseXml.Parse(File.ReadAllText(file, System.Text.Encoding.UTF8));
                    Directory.CreateDirectory(pdfFolder);
                    // Rendered with the watermark of the folder the file sits in, whatever the
                    // note's direction.
                    EnsurePdf(note, file, pdfFolder, WatermarkOf(fate), result);
                    // Counts every file that parsed, even when its PDF failed, because EnsurePdf
                    // catches rendering errors.
                    refreshed++;
                }
                catch (Exception exc) when (exc is NfseFormatException or IOException
                    or UnauthorizedAccessException)
                {
                    result.Warnings.Add("Atualização de " + Path.GetFileName(file) + ": " + exc.Message);
                }
            }
            if (fate == Fate.Cancelled)
            {
                // Stays at zero when the folder does not exist.
                result.CancelledInFolder = refreshed;
            }
            else
            {
                result.SubstitutedInFolder = refreshed;
            }
        }
    }

    /// <summary>
    /// Grava o XML num arquivo temporário e o move por <see cref="File.Move(string, string, bool)"/>
    /// sobre o destino: um processo morto no meio da gravação não deixa no
    /// destino um XML sem o fim.
    /// </summary>
    private static void WriteAtomic(string target, string xml)
    {
        // Replaces the extension: x.xml is written through x.tmp, which the *.xml listings never
        // pick up.
        var temp = Path.ChangeExtension(target, ".tmp");
        // UTF-8 without a byte order mark.
        File.WriteAllText(temp, xml, new System.Text.UTF8Encoding(false));
        File.Move(temp, target, overwrite: true);
    }

    private void StoreNote(Company company, ParsedNfse note, string xml, string baseFolder,
        string history, Dictionary<string, string> index, ConsolidationResult result)
    {
        var direction = note.DirectionFor(company.Cnpj);
        var folder = Paths(baseFolder, direction).Xml;
        // Todo XML ganha um nome canônico, próprio da aplicação.
        var target = NotePaths.CanonicalXmlPath(folder, note, direction);

        // A nota pode já estar em outra pasta de direção da competência; não se
        // cria uma segunda cópia dela.
        if (index.TryGetValue(note.AccessKey, out var existing) && File.Exists(existing)
            && NfseXml.ContentHash(File.ReadAllText(existing, System.Text.Encoding.UTF8)) == note.ContentHash)
        {
            if (!NotePaths.SamePath(existing, target))
            {
                // Mesmo conteúdo em outro lugar: vai para o nome canônico,
                // levando o PDF junto.
                var movingPdf = PairedPdf(existing);
                // A canonical file that is already present is kept, and the other copy is deleted.
                if (File.Exists(target))
                {
                    File.Delete(existing);
                }
                else
                {
                    File.Move(existing, target);
                }
                MovePdfAlong(movingPdf, PairedPdf(target));
            }
            else if (!File.Exists(target))
            {
                WriteAtomic(target, xml);
            }
            result.ExistingDocuments++;
        }
        else
        {
            // Já conhecida com outro conteúdo: a anterior vai para o histórico
            // dela, nunca é apagada. O PDF dela sai também, para ser gerado de
            // novo a partir do XML atual.
            if (index.TryGetValue(note.AccessKey, out var previous) && File.Exists(previous))
            {
                // The earlier version is moved to Histórico/<key>/ under a clock stamp and is
                // never deleted.
                var dir = Path.Combine(history, note.AccessKey);
                Directory.CreateDirectory(dir);
                File.Move(previous, Path.Combine(dir, $"{_clock():yyyyMMdd_HHmmss_ffffff}.xml"));
                var previousPdf = PairedPdf(previous);
                if (previousPdf is not null && File.Exists(previousPdf))
                {
                    File.Delete(previousPdf);
                }
                result.ChangedDocuments++;
            }
            else
            {
                result.NewDocuments++;
            }
            WriteAtomic(target, xml);
        }

        // Later copies of the same key in this run compare against the file just written.
        index[note.AccessKey] = target;
        // Unclassified has no PDF folder, so EnsurePdf renders nothing for it.
        EnsurePdf(note, target, Paths(baseFolder, direction).Pdf, DanfseWatermark.None, result);
    }

    private static NfseEvent? TryReadEvent(string xml)
    {
        try
        {
            return NfseXml.ReadEvent(xml);
        }
        catch (NfseFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Um evento que ficou em Rejeitados numa consolidação anterior e agora foi
    /// processado sai da área separada para o histórico de eventos.
    /// </summary>
    private static void MoveStaleRejection(string rejectedFolder, string historyFolder, ArchivedDocument document)
    {
        // Uses the same stem as WriteRejected: NSU 42 with a hash starting abcdef123456 gives
        // 42_abcdef123456. Sha256 must hold at least 12 characters, or the range throws.
        var stem = $"{document.Nsu}_{document.Sha256[..12]}";
        var source = Path.Combine(rejectedFolder, stem + ".xml");
        if (!File.Exists(source))
        {
            return;
        }
        try
        {
            var events = Path.Combine(historyFolder, "Eventos");
            Directory.CreateDirectory(events);
            // Overwrites an event with the same stem already in Histórico/Eventos; the reason file
            // is dropped, not moved.
            File.Move(source, Path.Combine(events, stem + ".xml"), overwrite: true);
            var sidecar = Path.Combine(rejectedFolder, stem + ".erro.txt");
            if (File.Exists(sidecar))
            {
                File.Delete(sidecar);
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Falha auxiliar, e por isso sem aviso.
        }
    }

    /// <summary>
    /// Grava os documentos que não são NFS-e nem evento legível em
    /// <c>Rejeitados</c>, com um arquivo ao lado dizendo o porquê, para
    /// diagnóstico.
    /// </summary>
    private static void WriteRejected(string rejectedFolder, ArchivedDocument document, ConsolidationResult result)
    {
        var stem = $"{document.Nsu}_{document.Sha256[..12]}";
        var target = Path.Combine(rejectedFolder, stem + ".xml");
        // A file with the same stem from an earlier run is left untouched, and so is its reason
        // file.
        if (File.Exists(target))
        {
            return;
        }
        try
        {
            File.WriteAllText(target, document.Xml, new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(rejectedFolder, stem + ".erro.txt"),
                "Documento recebido do ADN que não é uma NFS-e nem um evento legível.",
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            result.Warnings.Add("Rejeitado " + stem + ": " + exc.Message);
        }
    }

    private string? EnsurePdf(ParsedNfse note, string xmlPath, string? pdfFolder,
        DanfseWatermark watermark, ConsolidationResult result)
    {
        if (pdfFolder is null)
        {
            return null;
        }
        var pdf = Path.Combine(pdfFolder, Path.GetFileNameWithoutExtension(xmlPath) + ".pdf");
        var exists = File.Exists(pdf);
        // IsCurrent decides whether an existing PDF can stay; a PDF that is not current is
        // rendered again.
        if (exists && _pdf.IsCurrent(pdf, watermark))
        {
            return pdf;
        }
        try
        {
            _pdf.Render(note, pdf, watermark);
            if (exists)
            {
                // Counts only renders over an existing PDF; first renders are not counted.
                result.PdfsRefreshed++;
            }
            return pdf;
        }
        catch (Exception exc)
        {
            // Uma nota que o renderizador não consegue desenhar é avisada uma
            // vez só por consolidação.
            if (_pdfFailed.Add(note.AccessKey))
            {
                result.PdfErrors++;
                result.Warnings.Add("PDF " + note.AccessKey + ": " + exc.Message);
            }
            // Any rendering exception is caught here. An older PDF is kept and returned, or null
            // when there was none.
            return exists ? pdf : null;
        }
    }

    /// <summary>
    /// Trata uma segunda cópia de nota já presente: igual byte a byte, é
    /// apagada; diferente, vai para o histórico da nota. O PDF que lhe
    /// pertencia sai também.
    /// </summary>
    private void SetAsideDuplicate(string duplicate, string? duplicatePdfFolder, string kept,
        string history, string accessKey, ConsolidationResult result)
    {
        try
        {
            // When the kept file is missing, the duplicate goes to Histórico instead of being
            // deleted.
            if (File.Exists(kept) && File.ReadAllBytes(kept).AsSpan()
                .SequenceEqual(File.ReadAllBytes(duplicate)))
            {
                File.Delete(duplicate);
            }
            else
            {
                var folder = Path.Combine(history, accessKey);
                Directory.CreateDirectory(folder);
                File.Move(duplicate, Path.Combine(folder,
                    $"duplicado_{_clock():yyyyMMdd_HHmmss_ffffff}_{Path.GetFileName(duplicate)}"));
                result.Warnings.Add("Cópia diferente da nota " + accessKey + " guardada em Histórico.");
            }
            var ownPdf = duplicatePdfFolder is null
                ? null
                : Path.Combine(duplicatePdfFolder, Path.GetFileNameWithoutExtension(duplicate) + ".pdf");
            var keptPdf = PairedPdf(kept);
            // The duplicate's own PDF is removed unless it is the same path as the kept note's
            // PDF.
            if (ownPdf is not null && File.Exists(ownPdf) &&
                (keptPdf is null || !NotePaths.SamePath(ownPdf, keptPdf)))
            {
                File.Delete(ownPdf);
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            result.Warnings.Add("Cópia duplicada " + Path.GetFileName(duplicate) + ": " + exc.Message);
        }
    }

    private void RefreshOutputs(Company company, string baseFolder, ConsolidationResult result)
    {
        var byDirection = Enum.GetValues<DocumentDirection>().ToDictionary(d => d, _ => 0);
        // The first file met for a key is the one kept, in enum order of directions and then by
        // name; later files with that key are duplicates.
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var history = Path.Combine(baseFolder, "Histórico");
        var notesWithoutReformGroup = 0;
        foreach (var direction in Enum.GetValues<DocumentDirection>())
        {
            var paths = Paths(baseFolder, direction);
            // ToList takes the listing first, because files are moved and deleted inside the loop.
            foreach (var file in Directory.EnumerateFiles(paths.Xml, "*.xml")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList())
            {
                var xml = file;
                try
                {
                    var parsed = NfseXml.Parse(File.ReadAllText(xml, System.Text.Encoding.UTF8));
                    if (seen.TryGetValue(parsed.AccessKey, out var keptPath))
                    {
                        // A própria nota, já movida ou renomeada para o nome canônico
                        // nesta passada, não é cópia de si mesma.
                        if (!NotePaths.SamePath(keptPath, xml))
                        {
                            // A note moved earlier in this pass into a folder walked later is met
                            // again at its kept path and skipped.
                            SetAsideDuplicate(xml, paths.Pdf, keptPath, history, parsed.AccessKey, result);
                        }
                        continue;
                    }
                    var direcaoDestino = parsed.DirectionFor(company.Cnpj);
                    var caminhosDestino = Paths(baseFolder, direcaoDestino);
                    var canonico = NotePaths.CanonicalXmlPath(
                        caminhosDestino.Xml, parsed, direcaoDestino, xml);
                    var pdfAntigo = paths.Pdf is null
                        ? null
                        : Path.Combine(paths.Pdf, Path.GetFileNameWithoutExtension(xml) + ".pdf");
                    if (!NotePaths.SamePath(canonico, xml))
                    {
                        if (File.Exists(canonico))
                        {
                            SetAsideDuplicate(xml, paths.Pdf, canonico, history, parsed.AccessKey, result);
                        }
                        else
                        {
                            File.Move(xml, canonico);
                        }
                        // From here on, the canonical file stands for the note, whether it was
                        // just moved or already existed.
                        xml = canonico;
                    }
                    var pdfAtual = caminhosDestino.Pdf is null
                        ? null
                        : Path.Combine(caminhosDestino.Pdf, Path.GetFileNameWithoutExtension(xml) + ".pdf");
                    // O arquivo ganhou outra pasta ou outro nome: o PDF vai
                    // junto — sem isto ele fica para trás, sem XML que o acompanhe.
                    if (pdfAntigo is not null && File.Exists(pdfAntigo)
                        && pdfAtual is not null && !NotePaths.SamePath(pdfAntigo, pdfAtual))
                    {
                        if (File.Exists(pdfAtual))
                        {
                            File.Delete(pdfAntigo);
                        }
                        else
                        {
                            File.Move(pdfAntigo, pdfAtual);
                        }
                    }
                    seen[parsed.AccessKey] = xml;
                    EnsurePdf(parsed, xml, caminhosDestino.Pdf, DanfseWatermark.None, result);
                    // Counted by the direction the note now belongs to, not by the folder it was
                    // found in.
                    byDirection[direcaoDestino]++;
                    if (ReportWriter.LacksReformGroup(parsed))
                    {
                        notesWithoutReformGroup++;
                    }
                }
                catch (Exception exc) when (exc is NfseFormatException or IOException or UnauthorizedAccessException)
                {
                    result.Warnings.Add("Atualização de " + Path.GetFileName(xml) + ": " + exc.Message);
                }
            }
        }
        foreach (var direction in new[] { DocumentDirection.Issued, DocumentDirection.Received })
        {
            var paths = Paths(baseFolder, direction);
            try
            {
                // Enumerated after the moves above, so the reports list the corrected folders.
                // Unclassified gets no report.
                ReportWriter.Write(Directory.EnumerateFiles(paths.Xml, "*.xml"), paths.Report,
                    paths.Pdf, direction, Subject(company));
            }
            catch (ReportLockedException exc)
            {
                result.Warnings.Add(exc.Message);
            }
        }
        // Aside PDFs are refreshed after the reports, and those notes are not part of
        // TotalDocuments.
        RefreshAside(baseFolder, result);
        result.IssuedDocuments = byDirection[DocumentDirection.Issued];
        result.ReceivedDocuments = byDirection[DocumentDirection.Received];
        result.UnclassifiedDocuments = byDirection[DocumentDirection.Unclassified];
        result.TotalDocuments = byDirection.Values.Sum();
        // Legado sem o grupo da Reforma Tributária: o documento é mantido, mas o Excel
        // deve sinalizar que faltam a base e as alíquotas atuais da IBS/CBS.
        result.NotesWithoutReformGroup = notesWithoutReformGroup;
    }

    private sealed record DirectionPaths(string Root, string Xml, string? Pdf, string? Report);

    private sealed record EventCopy(string Xml, string Code);

    /// <summary>
    /// BuildAsideIndex relies on this member order, because the first folder that holds a key wins.
    /// </summary>
    private enum Fate
    {
        Cancelled,
        Substituted,
    }
}
