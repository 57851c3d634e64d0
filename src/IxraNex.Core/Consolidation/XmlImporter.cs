namespace IxraNex.Core.Consolidation;

using IxraNex.Core.Nfse;

/// <summary>Importa os XMLs de NFS-e escolhidos pelo usuário: cada lote ganha uma pasta com
/// o PDF de cada nota e um relatório.</summary>
public sealed class XmlImporter
{
    /// <summary>A subpasta da pasta de cada empresa onde cada importação cai, com seu nome.</summary>
    public const string FolderName = "Importados";

    /// <summary>O relatório do lote dentro da pasta da importação.</summary>
    public const string ReportName = "Relatorio_Notas_Importadas.xlsx";

    /// <summary>A subpasta dos PDFs do lote, dentro da pasta da importação.</summary>
    public const string PdfFolderName = "PDF";

    /// <summary>
    /// Teto de um arquivo de entrada: muito acima de qualquer nota real, baixo o bastante para o
    /// programa não engolir um arquivo disparatado por engano.
    /// </summary>
    public const long MaxFileBytes = 20L << 20;

    private readonly IDanfseRenderer _pdf;

    private readonly System.Func<DateTimeOffset> _clock;

    /// <param name="pdf">Renderiza o PDF de cada nota.</param>
    /// <param name="clock">A hora do lote — parte do nome da pasta; o teste a fixa.</param>
    public XmlImporter(IDanfseRenderer pdf, System.Func<DateTimeOffset>? clock = null)
    {
        _pdf             = pdf;
        _clock           = clock ?? (() => DateTimeOffset.Now);
    }

    // Quanto a importação avança antes de avisar a tela: de 20 em 20, nem um aviso por
    // arquivo (com mil, a tela passava o tempo se repintando) nem o silêncio até o fim, em
    // que a tela parece travada.
    private const int ProgressStep = 20;

    // Teto de trabalhos simultâneos em cada fase paralela do lote.
    private const int MaxWorkers = 8;


    /// <summary>
    /// Importar XMLs de NFS-e.
    /// </summary>
    /// <param name="xmlFiles">Os arquivos que o usuário escolheu. Pode incluir XMLs que não são
    /// de NFS-e, notas repetidas e cancelamentos: o lote segue e
    /// cada caso é reportado.</param>
    /// <param name="outputRoot">A pasta da empresa; a pasta da importação cai dentro de
    /// <see cref="FolderName"/>, numa subpasta com a data e a hora.</param>
    /// <param name="progress">O andamento do lote, por etapa. Opcional.</param>
    /// <param name="cancellation">Interrompe o lote.</param>
    /// <returns>
    /// O resumo do importador. A pasta e o relatório vêm vazios quando não entrou nada.
    /// </returns>
    /// <exception cref="OperationCanceledException">Quando <paramref name="cancellation"/> é
    /// cancelada: não sai resumo de lote nenhum, e a pasta que começou a ser escrita é apagada.</exception>
    public ImportResult Import(IEnumerable<string> xmlFiles,
        string outputRoot,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        // Enumerates the input only once. An input that is already a collection is used as it is;
        // anything else is copied into an array first.
        var paths = xmlFiles is IReadOnlyCollection<string> all ? all : [.. xmlFiles];
        var result = new ImportResult();

        // FASE 1 — a leitura dos arquivos, que com mil ou mais são quase todo o tempo da importação.

        var kept = new Dictionary<string, (string File, ParsedNfse Note)>(StringComparer.Ordinal);   // chaves de acesso das notas consideradas válidas ate este ponto
        // Holds access keys named by cancellation events. They are applied only after every file
        // is read, so an event cancels its note even when it comes before the note in the file
        // order.
        var cancelledKeys = new HashSet<string>(StringComparer.Ordinal);
        // Os caminhos já vistos: o mesmo arquivo escolhido duas vezes é lido uma vez só.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uniquePaths = new List<string>(paths.Count);

        foreach (var raw in paths)
        {
            string full;
            // Normalizing the path makes different spellings of the same file, such as a relative
            // and an absolute one, compare equal below.
            try { full = Path.GetFullPath(raw); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { continue; }                         // um caminho inválido não entra no lote, nem conta
            // The set ignores case, so two paths that differ only in letter case count as one
            // file.
            if (seenPaths.Add(full)) uniquePaths.Add(full);   // uma vez só
        }

        // Invalid paths and repeated paths are not counted.
        result.FilesRead = uniquePaths.Count;   // os arquivos que o lote de fato leu — fora os repetidos

        // There is one slot per file, indexed by its position. Phase 2 then reads results in file
        // order, however the parallel reads finished.
        var outcomes = new ReadOutcome[uniquePaths.Count];
        progress?.Report(new ImportProgress(ImportPhase.Reading, 0, uniquePaths.Count));

        var readDone = 0;
        var reported = 0;
        var gate = new object();
        // A cancellation here throws before any folder exists, so there is nothing to clean up.
        Parallel.For(0, uniquePaths.Count, Options(cancellation), i =>
        {
            // ReadOne turns missing, unreadable, oversized and malformed files into a skip outcome
            // instead of throwing.
            outcomes[i] = ReadOne(uniquePaths[i]);

            var done = Interlocked.Increment(ref readDone);
            // Only every 20th completion reports. With 45 files that is 20 and 40; the final 45 is
            // sent after the loop.
            if (done % ProgressStep != 0 || progress == null) return;

            // Leituras em paralelo acabam fora de ordem: o andamento só avança.
            lock (gate)
            {
                // The thread that got 40 can take the lock before the thread that got 20. The
                // late, smaller count is dropped.
                if (done <= reported) return;
                reported = done;
                progress.Report(new ImportProgress(ImportPhase.Reading, done, uniquePaths.Count));
            }
        });

        // FASE 2 — a conta de sempre, agora sobre o que a fase 1 mediu, na ORDEM DOS ARQUIVOS.
        for (var i = 0; i < uniquePaths.Count; i++)
        {
            var (name, skip, nfseEvent, parsed) = outcomes[i];
            if (skip != null)
            {
                result.Skipped.Add(new ImportSkip(name, skip));
                continue;
            }
            if (nfseEvent != null)
            {
                // O cancelamento e a substituição não são notas, mas o importador os
                // aproveita: o cancelamento tira do lote a nota que ele cancela.
                result.IgnoredEvents++;
                if (nfseEvent.CancelsNote && nfseEvent.AccessKey.Length > 0)
                    cancelledKeys.Add(nfseEvent.AccessKey);
                continue;
            }
            // Parsed is set here because the outcome is neither a skip nor an event. The first
            // file in file order wins, and later copies only count as duplicates.
            if (kept.TryGetValue(parsed!.AccessKey, out var first))
            {
                result.Duplicates++;
                if (first.Note.ContentHash != parsed.ContentHash)
                    result.Warnings.Add($"{name}: mesma chave de acesso de {Path.GetFileName(first.File)}, mas com conteúdo diferente. Valeu o primeiro.");
            }
            else
            {
                kept[parsed.AccessKey] = (uniquePaths[i], parsed);
            }
        }

        // A nota que outra nota do lote substitui (chSubstda) fica de fora: vale a substituta.
        var replaced = kept.Values.Select(n => n.Note.Fields["chSubstda"]).Where(k => k.Length > 0).ToHashSet(StringComparer.Ordinal);
        // Iterates over a snapshot of the keys, since entries are removed along the way.
        foreach (var key in kept.Keys.ToList())
        {
            // A note that is both cancelled and replaced counts only as cancelled.
            if (cancelledKeys.Contains(key)) { kept.Remove(key); result.Cancelled++; continue; }
            if (replaced.Contains(key)) { kept.Remove(key); result.Substituted++; }
        }

        // Always sends the full count, including the remainder that the every-20 reports skipped.
        progress?.Report(new ImportProgress(ImportPhase.Reading, uniquePaths.Count, uniquePaths.Count));
        // Nothing was kept, so no folder is created and Folder and Report stay unset.
        if (kept.Count == 0) return result;
        // FASE 3 — a pasta e o relatório só saem aqui: uma importação que nada acrescentou não
        // deixa pasta na conta da empresa. A pasta do lote é sempre nova.
        var folderPath = NewBatchFolder(outputRoot);
        var pdfFolder = Path.Combine(folderPath, PdfFolderName);
        // CreateDirectory also creates the missing parents: the batch folder and the imports
        // folder.
        Directory.CreateDirectory(pdfFolder);   // cria também a pasta do lote
        result.Folder = folderPath;

        // Everything after the folder exists sits inside this try, so a cancellation removes the
        // partial folder.
        try
        {
            // A fase dos PDFs é a mais cara da tarefa, e cada nota é um desenho inteiro e
            // independente: por isso os PDFs saem em paralelo.
            var ordered = kept.Values.OrderBy(n => n.Note.Competence).ThenBy(n => n.Note.AccessKey, StringComparer.Ordinal).ToList();
            var pdfPaths = new string[ordered.Count];
            var pdfErrors = new string[ordered.Count];
            var rendered = 0;
            var renderedReported = 0;

            progress?.Report(new ImportProgress(ImportPhase.Pdfs, 0, ordered.Count));
            Parallel.For(0, ordered.Count, Options(cancellation), i =>
            {
                var (file, note) = ordered[i];
                // Each note gets its own file name (see PdfPath), so parallel renders never write
                // to the same path.
                var path = PdfPath(pdfFolder, note);
                try
                {
                    _pdf.Render(note, path);
                    // Stays null when rendering fails. The report entry then carries no PDF path.
                    pdfPaths[i] = path;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Uma nota que o renderizador não consegue desenhar NÃO pode derrubar o lote
                    // inteiro: a nota fica na planilha, sem PDF, e o aviso diz qual
                    // nota. Em paralelo, cada nota escreve o seu índice; nada é compartilhado.
                    pdfErrors[i] = $"PDF da nota {note.Fields["nNFSe"]} ({Path.GetFileName(file)}): {ex.Message}";
                }

                // O mesmo aviso de 20 em 20 também aqui: em lote de mil, sem isso a tela não
                // anda do fim da leitura até o fim da gravação.
                var done = Interlocked.Increment(ref rendered);
                if (done % ProgressStep != 0 || progress == null) return;

                lock (gate)
                {
                    if (done <= renderedReported) return;
                    renderedReported = done;
                    progress.Report(new ImportProgress(ImportPhase.Pdfs, done, ordered.Count));
                }
            });

            var entries = new List<(string File, string? PdfPath, ParsedNfse Note)>(ordered.Count);
            // Warnings are collected in sorted order, not in the order renders finished.
            for (var i = 0; i < ordered.Count; i++)
            {
                var pdfError = pdfErrors[i];
                if (pdfError != null) { result.PdfErrors++; result.Warnings.Add(pdfError); }
                entries.Add((ordered[i].File, pdfPaths[i], ordered[i].Note));
            }

            // Parallel.For can finish every iteration after a late cancellation, so the token is
            // checked again before writing the report.
            cancellation.ThrowIfCancellationRequested();

            progress?.Report(new ImportProgress(ImportPhase.Pdfs, kept.Count, kept.Count));
            progress?.Report(new ImportProgress(ImportPhase.Report, 0, 0));

            var reportPath = Path.Combine(folderPath, ReportName);
            try { result.NotesInReport = ReportWriter.Write(entries, reportPath, DocumentDirection.Unclassified, byCompetence: true); }
            catch (ReportLockedException ex)
            {
                result.Warnings.Add(ex.Message);
                // The count comes from the entries, because the writer returned nothing.
                result.NotesInReport = entries.Count;   // as notas saíram da leitura; só a planilha está presa
            }
            result.Report = reportPath;

            return result;
        }
        catch (OperationCanceledException)
        {
            // The folder was created by this call (NewBatchFolder returned a path that did not
            // exist yet), so deleting it recursively removes only this batch.
            try { Directory.Delete(folderPath, recursive: true); }
            catch (IOException) { }     // um arquivo preso fica para trás; o cancelamento segue
            catch (UnauthorizedAccessException) { }
            // A bare throw keeps the original cancellation and its stack.
            throw;
        }
    }

    // O paralelismo das fases do lote: um núcleo fica livre, e no máximo MaxWorkers ao mesmo tempo.
    private static ParallelOptions Options(CancellationToken cancellation) => new()
    {
        CancellationToken = cancellation,

        MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, MaxWorkers)
    };

    private readonly record struct ReadOutcome(string Name, string? Skip, NfseEvent? Event, ParsedNfse? Note);

    /// <summary>Lê uma nota do disco: o resultado vira linha no lote — a importação
    /// segue adiante com o que conseguiu, nunca aborta.</summary>
    private static ReadOutcome ReadOne(string full)
    {
        var name = Path.GetFileName(full);
        string xml;
        try
        {
            // 20L << 20 is 20,971,520 bytes (20 MiB). The length is checked so an oversized file
            // is never loaded into memory.
            var info = new FileInfo(full);       // o tamanho é visto antes de ler
            // The file may have been moved or deleted after the user picked it.
            if (!info.Exists)
                return new(name, "o arquivo não foi encontrado", null, null);
            if (info.Length > MaxFileBytes)
                return new(name, "arquivo grande demais para uma nota", null, null);

            xml = File.ReadAllText(full, System.Text.Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(name, "não foi possível ler o arquivo", null, null);
        }

        try
        {
            // Um evento (cancelamento ou substituição) é lido como evento; o resto, como nota.
            var nfseEvent = NfseXml.ReadEvent(xml);
            if (nfseEvent != null) return new(name, null, nfseEvent, null);

            return new(name, null, null, NfseXml.Parse(xml));
        }
        catch (NfseFormatException ex)
        {
            return new(name, ex.Message, null, null);
        }
    }

    /// <summary>
    /// A pasta que o lote ganha, dentro de <see cref="FolderName"/>, com a data e a hora no nome.
    /// </summary>
    /// <returns>O caminho de uma pasta que ainda não existe.</returns>
    private string NewBatchFolder(string outputRoot)
    {
        // Duas importações no mesmo minuto não podem cair na mesma pasta.
        var stamp  = _clock().ToString("yyyy-MM-dd HH-mm");
        var folder = Path.Combine(outputRoot, FolderName);
        var path   = Path.Combine(folder, stamp);

        // The first collision becomes "stamp (2)", the next "stamp (3)", and so on until a free
        // name is found.
        for (var n = 2; Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{stamp} ({n})");

        return path;
    }

    /// <summary>O PDF de cada nota: o prefixo do nome da nota seguido dos primeiros 16 dígitos
    /// hexadecimais do SHA-256 da chave de acesso, para que dois documentos diferentes nunca
    /// batam no mesmo arquivo.</summary>
    private static string PdfPath(string pdfFolder, ParsedNfse note)
    {
        // Sixteen hex digits are the first 8 bytes of the hash. The same access key always gives
        // the same name.
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(note.AccessKey)))
            .ToLowerInvariant()[..16];
        return Path.Combine(pdfFolder, NotePaths.FilenamePrefix(note, DocumentDirection.Received) + digest + ".pdf");
    }
}
