/*
 * Writes NFS-e XML files into a temporary input folder and runs XmlImporter with DanfseRenderer.
 * The batch folder, PDFs, report keys and summary text must account for each file. A run with no
 * valid notes must create no folder. A full run must drop repeated, cancelled and substituted
 * notes and list events and unreadable files in its summary.
 */
using IxraNex.Core.Consolidation;
using IxraNex.Core.Nfse;
using static IxraNex.Core.Tests.TestNotes;

namespace IxraNex.Core.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ixranex-import-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// Trabalho "Importar XML": o lote como a janela o chama (XmlImporter + DanfseRenderer).
    [Fact]
    public void ImportWritesBatchFolderWithPdfsAndReport()
    {
        var input = Directory.CreateDirectory(Path.Combine(_root, "entrada")).FullName;
        var output = Directory.CreateDirectory(Path.Combine(_root, "saida")).FullName;
        // Writes one input file and returns its full path, which is what `Import` receives.
        string Write(string name, string xml)
        {
            var path = Path.Combine(input, name);
            File.WriteAllText(path, xml);
            return path;
        }
        var march = new DateOnly(2025, 3, 1);
        var issued = Write("nota1.xml", Note(1, march, Firm, FirmName, Customer, CustomerName));
        // This has the same content as note 1 under another name, so it counts as a repeated note
        // rather than a repeated path.
        var copy = Write("nota1-copia.xml", File.ReadAllText(issued));
        var received = Write("nota2.xml", Note(2, new DateOnly(2025, 4, 1), Supplier, SupplierName, Firm, FirmName, 500m));
        var cancelled = Write("nota3.xml", Note(3, march, Firm, FirmName, Customer, CustomerName));
        // This is the cancellation event for note 3, which removes that note from the output.
        var cancellation = Write("cancelamento3.xml", Cancellation(Key(Firm, 3)));
        var original = Write("nota4.xml", Note(4, march, Firm, FirmName, Customer, CustomerName));
        // Note 5 replaces note 4, so note 4 is left out as substituted.
        var substitute = Write("nota5.xml", Note(5, march, Firm, FirmName, Customer, CustomerName, 900m, substitutes: Key(Firm, 4)));
        // This XML has no `infNFSe` group, so it is ignored and listed by name.
        var other = Write("outro.xml", "<pedido><numero>7</numero></pedido>");

        // Nada que valha: nenhuma pasta na conta da empresa.
        var empty = new XmlImporter(new DanfseRenderer()).Import([other], output, null, CancellationToken.None);
        // With no valid note, `Folder` is empty and no batch folder is created under the output.
        Assert.Equal("", empty.Folder);
        Assert.False(Directory.Exists(Path.Combine(output, XmlImporter.FolderName)));
        Assert.Equal("Nenhuma nota válida encontrada no arquivo escolhido." +
            "\n• 1 arquivo(s) ignorado(s):\n    outro.xml: XML sem grupo infNFSe", empty.Summary());

        // `issued` appears twice as the same path, so these 9 entries are read as 8 files.
        var files = new[] { issued, copy, issued, received, cancelled, cancellation, original, substitute, other };
        var result = new XmlImporter(new DanfseRenderer()).Import(files, output, null, CancellationToken.None);

        Assert.Equal(Path.Combine(output, XmlImporter.FolderName), Path.GetDirectoryName(result.Folder));
        // The batch folder is named after a date and time in the form "yyyy-MM-dd HH-mm".
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}-\d{2}$", Path.GetFileName(result.Folder));
        Assert.Equal("", string.Join("\n", result.Warnings));
        Assert.Equal(8, result.FilesRead);   // o mesmo caminho duas vezes é lido uma vez só
        var pdfs = Directory.GetFiles(Path.Combine(result.Folder, XmlImporter.PdfFolderName));
        // Three PDFs remain: notes 1, 5 and 2. Note 2 is from April, so the import is not limited
        // to one month.
        Assert.Equal(3, pdfs.Length);
        Assert.All(pdfs, pdf => Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(pdf)[..4]));

        // O tomador vem só com o cMun (Campinas): o DANFSe dá o nome pela tabela do IBGE.
        var taker = DanfseContent.From(NfseXml.Parse(File.ReadAllText(issued))).Taker!.Rows.SelectMany(row => row);
        Assert.Contains(taker, cell => cell is { Label: "Município / Sigla UF", Value: "Campinas / SP" });

        Assert.Equal(Path.Combine(result.Folder, XmlImporter.ReportName), result.Report);
        // The report lists only the three notes kept, in this order.
        Assert.Equal([Key(Firm, 1), Key(Firm, 5), Key(Supplier, 2)], ConsolidatorTests.ReportKeys(result.Report));

        Assert.Equal(
            "Relatório e PDFs gerados para 3 nota(s)." +
            "\n• 1 arquivo(s) repetido(s) (mesma nota) ignorado(s)" +
            "\n• 1 nota(s) cancelada(s) deixada(s) de fora" +
            "\n• 1 nota(s) substituída(s) deixada(s) de fora" +
            "\n• 1 evento(s) lido(s) (não são notas)" +
            "\n• 1 arquivo(s) ignorado(s):" +
            "\n    outro.xml: XML sem grupo infNFSe" +
            "\n\nPasta:\n" + result.Folder,
            result.Summary());
    }
}
