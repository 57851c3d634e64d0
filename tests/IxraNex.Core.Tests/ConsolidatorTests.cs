using ClosedXML.Excel;
using IxraNex.Core.Consolidation;
using IxraNex.Core.Sync;
using static IxraNex.Core.Tests.TestNotes;

namespace IxraNex.Core.Tests;

public sealed class ConsolidatorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ixranex-consolida-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// O que RunCoordinator faz por empresa e mês: sincroniza o acervo e consolida a competência.
    [Fact]
    public async Task ConsolidatePlacesNotesByDirectionAndSetsAsideCancelledAndSubstituted()
    {
        var march = new DateOnly(2025, 3, 1);
        string Issued(int number, string? substitutes = null) =>
            Note(number, march, Firm, FirmName, Customer, CustomerName, 1000m + number, substitutes);
        // Note 3 is cancelled by item 7, note 4 is substituted by note 5, and note 6 belongs to
        // April, outside the March run.
        var adn = new FakeAdn(ArchiveSyncTests.Ok(
            Item(1, Issued(1)),
            Item(2, Note(2, march, Supplier, SupplierName, Firm, FirmName, 300m)),
            Item(3, Issued(3)),
            Item(4, Issued(4)),
            Item(5, Issued(5, substitutes: Key(Firm, 4))),
            Item(6, Note(6, new DateOnly(2025, 4, 1), Firm, FirmName, Customer, CustomerName)),
            Item(7, Cancellation(Key(Firm, 3)))));
        using var archive = AdnArchive.OpenOrRecover(Path.Combine(_root, "acervo.sqlite"), out _);
        await new AdnSync(adn, archive, delay: (_, _) => Task.CompletedTask).SyncAsync(Firm, null, CancellationToken.None);
        var output = Path.Combine(_root, "Notas");
        var company = new Company(Firm, "Empresa Teste Ltda");

        var result = new Consolidator(output, new DanfseRenderer()).Consolidate(company, 2025, 3, archive);

        var month = Path.Combine(output, "Empresa Teste Ltda - " + Firm, "2025", "03 - Março");
        Assert.Equal(month, result.Folder);
        Assert.Empty(result.Warnings);
        // Issued 1 and 5, received 2, cancelled 3, substituted 4.
        Assert.Equal((2, 1, 1, 1), (result.IssuedDocuments, result.ReceivedDocuments, result.CancelledInFolder, result.SubstitutedInFolder));
        // Consolidating March creates no folder for April, even though note 6 is in the archive.
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(month)!, "04 - Abril")));

        // Cada nota na sua pasta, com o PDF ao lado do XML; a cancelada e a substituída com o carimbo.
        var renderer = new DanfseRenderer();
        void Holds(string folder, DanfseWatermark watermark, params string[] keys)
        {
            var xmls = Directory.GetFiles(Path.Combine(month, folder, "NOTAS_XML"), "*.xml");
            // Keys come from the files' content and are compared without regard to order.
            Assert.Equal(keys.Order(), xmls.Select(NotePaths.ReadKey).Order());
            foreach (var xml in xmls)
            {
                var pdf = Path.Combine(month, folder, "NOTAS_PDF", Path.GetFileNameWithoutExtension(xml) + ".pdf");
                // Every PDF must start with the "%PDF" header.
                Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(pdf)[..4]);
                Assert.True(renderer.IsCurrent(pdf, watermark));
            }
        }
        Holds("EMITIDAS", DanfseWatermark.None, Key(Firm, 1), Key(Firm, 5));
        Holds("RECEBIDAS", DanfseWatermark.None, Key(Supplier, 2));
        Holds("CANCELADAS", DanfseWatermark.Cancelled, Key(Firm, 3));
        Holds("SUBSTITUIDAS", DanfseWatermark.Substituted, Key(Firm, 4));
        Assert.True(File.Exists(Path.Combine(month, "CANCELADAS", "EVENTOS", Key(Firm, 3) + "_e101101.xml")));

        // O relatório de cada direção lista só as notas que ficaram nela.
        Assert.Equal([Key(Firm, 1), Key(Firm, 5)], ReportKeys(Path.Combine(month, "EMITIDAS", "Relatorio_Notas_Emitidas.xlsx")));
        Assert.Equal([Key(Supplier, 2)], ReportKeys(Path.Combine(month, "RECEBIDAS", "Relatorio_Notas_Recebidas.xlsx")));

        // A consolidação seguinte não traz de volta as notas postas de lado.
        var again = new Consolidator(output, new DanfseRenderer()).Consolidate(company, 2025, 3, archive);
        // On the second run, nothing is new, and the cancelled and substituted notes stay out of
        // the direction folders.
        Assert.Equal((0, 3, 2, 1), (again.NewDocuments, again.ExistingDocuments, again.IssuedDocuments, again.ReceivedDocuments));
        Assert.Equal((1, 1), (again.CancelledInFolder, again.SubstitutedInFolder));
        Assert.Equal([Key(Firm, 1), Key(Firm, 5)], ReportKeys(Path.Combine(month, "EMITIDAS", "Relatorio_Notas_Emitidas.xlsx")));

        // Uma nota recebida posta à mão em EMITIDAS vai para RECEBIDAS, sem se perder no caminho.
        File.WriteAllText(Path.Combine(month, "EMITIDAS", "NOTAS_XML", "nota.xml"),
            Note(8, march, Customer, CustomerName, Firm, FirmName));
        // Note 8 is issued by Customer to Firm, so for Firm it is received even though it was
        // placed in EMITIDAS.
        new Consolidator(output, new DanfseRenderer()).Consolidate(company, 2025, 3, archive);
        Holds("EMITIDAS", DanfseWatermark.None, Key(Firm, 1), Key(Firm, 5));
        Holds("RECEBIDAS", DanfseWatermark.None, Key(Supplier, 2), Key(Customer, 8));

        // Outra cópia dela, de conteúdo diferente e com nome que vem antes do canônico, vai para o histórico.
        File.WriteAllText(Path.Combine(month, "RECEBIDAS", "NOTAS_XML", "1.xml"),
            Note(8, march, Customer, CustomerName, Firm, FirmName, 900m));
        // "1.xml" sorts before the canonical name and has a different value, so it goes to
        // Histórico and does not replace the canonical note.
        new Consolidator(output, new DanfseRenderer()).Consolidate(company, 2025, 3, archive);
        Holds("RECEBIDAS", DanfseWatermark.None, Key(Supplier, 2), Key(Customer, 8));
        Assert.Single(Directory.GetFiles(Path.Combine(month, "Histórico", Key(Customer, 8)), "*_1.xml"));
    }

    /// As chaves de acesso das linhas da aba "Notas", na ordem do relatório.
    internal static List<string> ReportKeys(string report)
    {
        using var workbook = new XLWorkbook(report);
        var sheet = workbook.Worksheet("Notas");
        // The key column is found by its header text, so the test does not depend on column order.
        var column = sheet.Row(ReportWriter.HeaderRow).CellsUsed()
            .Single(c => c.GetString() == ReportWriter.KeyHeader).Address.ColumnNumber;
        var last = sheet.LastRowUsed()!.RowNumber();
        // With no data rows the count would be negative, and Math.Max turns that into an empty
        // list instead of an exception.
        return Enumerable.Range(ReportWriter.FirstDataRow, Math.Max(0, last - ReportWriter.FirstDataRow + 1))
            .Select(row => sheet.Cell(row, column).GetString()).ToList();
    }
}
