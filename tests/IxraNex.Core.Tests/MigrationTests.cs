/*
 * Builds old-layout folders under a temporary root, each holding a `nota.xml` whose text records
 * where it was created. `FolderMigration.Plan` maps them to "Name - CNPJ digits" company folders
 * and sets aside sources it cannot place as conflicts. `Run` carries out the plan with a journal,
 * so an interrupted run can be resumed and finished by a later call.
 */
using IxraNex.Core.Consolidation;

namespace IxraNex.Core.Tests;

public sealed class MigrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ixranex-migracao-").FullName;
    /// <summary>
    /// Alfa's CNPJ is punctuated while Beta's is bare. Both destinations use digits only.
    /// </summary>
    private static readonly Company Alfa = new("11.222.333/0001-81", "Alfa Serviços");
    private static readonly Company Beta = new("22333444000155", "Beta Ltda");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The file text is the parts joined with "/", so after a move the content shows which source
    /// folder ended up where.
    /// </summary>
    private string Old(params string[] parts)
    {
        var folder = Path.Combine([_root, .. parts]);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "nota.xml"), string.Join("/", parts));
        return folder;
    }

    [Fact]
    public void ReorganizeOldFolders()
    {
        Old("2024", "03 - Março", "Alfa Serviços");
        // The three layouts planned here are year/month/name, year/month/CNPJ, and
        // `Períodos`/name/range.
        Old("2024", "04 - Abril", "22333444000155"); // a versão antiga que nomeava a pasta só pelo CNPJ
        Old("Períodos", "Alfa Serviços", "2024-01 a 2024-03");
        Assert.True(FolderMigration.NeedsAttention(_root));

        var plan = FolderMigration.Plan(_root, [Alfa, Beta]);
        Assert.Empty(plan.Conflicts);
        // The temporary root is a local folder.
        Assert.False(plan.NetworkFolder);
        var alfa = Path.Combine(_root, "Alfa Serviços - 11222333000181");
        var beta = Path.Combine(_root, "Beta Ltda - 22333444000155");
        Assert.Equal(
            new[] { Path.Combine(alfa, "2024", "03 - Março"), Path.Combine(beta, "2024", "04 - Abril"),
                Path.Combine(alfa, "Períodos", "2024-01 a 2024-03") }.Order(),
            plan.Moves.Select(m => m.Destination).Order());

        // Interrompida depois da primeira mudança: o diário fica, e a próxima execução continua dele.
        Assert.Throws<OperationCanceledException>(() => FolderMigration.Run(_root, plan,
            (index, _) => { if (index == 2) throw new OperationCanceledException(); }));
        // The journal stays on disk after the interruption, and the root still needs attention.
        Assert.True(File.Exists(Path.Combine(_root, FolderMigration.JournalName)));
        Assert.True(FolderMigration.NeedsAttention(_root));

        var outcome = FolderMigration.Run(_root, plan);
        // The resumed run moves the two remaining folders and finds the one moved before the
        // interruption already done.
        Assert.Equal((2, 1), (outcome.Moved, outcome.AlreadyDone));
        Assert.Empty(outcome.Problems);
        Assert.Equal("2024/03 - Março/Alfa Serviços", File.ReadAllText(Path.Combine(alfa, "2024", "03 - Março", "nota.xml")));
        Assert.True(File.Exists(Path.Combine(alfa, "Períodos", "2024-01 a 2024-03", "nota.xml")));
        // Once they are emptied by the moves, the old year and `Períodos` roots are removed, so
        // nothing is left that needs attention.
        Assert.False(Directory.Exists(Path.Combine(_root, "2024")));
        Assert.False(Directory.Exists(Path.Combine(_root, "Períodos")));
        Assert.False(FolderMigration.NeedsAttention(_root));
    }

    [Fact]
    public void UnidentifiedCompanyOrOccupiedDestinationIsAConflict()
    {
        // No company is named "Gama SA", so the folder cannot be identified.
        var unknown = Old("2024", "05 - Maio", "Gama SA");
        // Two companies share the name "Homônima", so the name alone does not identify either one.
        var twins = Old("2024", "05 - Maio", "Homônima");
        // Alfa's May destination is created with a file next line, so this source conflicts with
        // `destino_existe`.
        var occupied = Old("2024", "05 - Maio", "Alfa Serviços");
        Old("Alfa Serviços - 11222333000181", "2024", "05 - Maio");
        Old("2024", "06 - Junho", "Alfa Serviços");
        // An existing but empty destination does not block the June move.
        Directory.CreateDirectory(Path.Combine(_root, "Alfa Serviços - 11222333000181", "2024", "06 - Junho")); // casca vazia
        var julyByName = Old("2024", "07 - Julho", "Alfa Serviços");
        // Both sources point to the same July destination, so one is planned as a move and the
        // other becomes a conflict. The test accepts either choice.
        var julyByCnpj = Old("2024", "07 - Julho", "11222333000181"); // a mesma empresa e mês, pelas duas versões antigas

        var plan = FolderMigration.Plan(_root,
            [Alfa, Beta, new("33444555000100", "Homônima"), new("44555666000100", "Homônima")]);

        var july = Assert.Single(plan.Moves, m => m.Destination.EndsWith("07 - Julho"));
        Assert.Equal(
            new[] { (unknown, "empresa_nao_identificada"), (twins, "empresa_nao_identificada"), (occupied, "destino_existe"),
                (july.Source == julyByName ? julyByCnpj : julyByName, "destino_existe") }.Order(),
            plan.Conflicts.Select(c => (c.Source, c.Reason)).Order());
        Assert.Equal(Path.Combine(_root, "Alfa Serviços - 11222333000181", "2024", "06 - Junho"),
            Assert.Single(plan.Moves, m => m.Destination.EndsWith("06 - Junho")).Destination);
    }
}
