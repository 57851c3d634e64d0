namespace IxraNex.Core.Consolidation;

public static partial class FolderMigration
{
    /// <summary>
    /// The moves that bring the old YEAR\MM - Month\Company and Períodos\Company\period folders under each
    /// company's folder (CompanyFolder\YEAR\MM - Month, CompanyFolder\Períodos\period). A folder whose company
    /// cannot be told from its name, or whose destination already holds something, stays where it is as a conflict.
    /// </summary>
    public static MigrationPlan Plan(string root, IReadOnlyList<Company> companies)
    {
        // Moves and conflicts are collected only. Nothing on disk changes while the plan is built.
        var moves = new List<MigrationMove>();
        var conflicts = new List<MigrationConflict>();

        void Add(string source, string companyName, Func<string, string> destinationUnder, string what)
        {
            // A company listed twice, under the masked and unmasked forms of one CNPJ, counts
            // once. No match, or more than one, leaves the folder where it is as a conflict.
            var matches = companies.Where(c => NamesCompany(companyName, c))
                .DistinctBy(c => Cnpj.Normalize(c.Cnpj)).ToList();
            if (matches.Count != 1) { conflicts.Add(new MigrationConflict(source, "empresa_nao_identificada")); return; }
            var company = matches[0];
            // CompanyFolder can return a folder already on disk that ends in the company's CNPJ
            // suffix, so a move may land inside an existing company folder.
            var destination = destinationUnder(NotePaths.CompanyFolder(root, company.Name, company.Cnpj));
            // An empty destination is the shell an interrupted run may have left; Run replaces it.
            // One already planned for another folder is taken as well.
            if ((Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
                || moves.Any(m => NotePaths.SamePath(m.Destination, destination)))
                conflicts.Add(new MigrationConflict(source, "destino_existe"));
            else
                moves.Add(new MigrationMove(source, destination, company.Name, what));
        }

        if (Directory.Exists(root))
        {
            foreach (var (year, month, source, name) in OldMonthFolders(root).ToList())
            {
                var number = int.Parse(month[..2]);
                // A month outside 1..12 would index past the month names, so such a folder stays
                // behind as a conflict.
                if (number is < 1 or > 12) { conflicts.Add(new MigrationConflict(source, "mes_invalido")); continue; }
                Add(source, name, folder => NotePaths.CompetenceFolder(folder, int.Parse(year), number),
                    Path.Combine(year, month));
            }
            // Month folders are planned before period folders. When two sources map to one
            // destination, the first one scanned keeps the move.
            foreach (var (source, name, period) in OldPeriodFolders(root).ToList())
                Add(source, name, folder => Path.Combine(folder, "Períodos", period), Path.Combine("Períodos", period));
        }
        return new MigrationPlan(moves, conflicts, IsNetworkPath(root));
    }

    /// <summary>Older versions named the company folder after the company, or after its CNPJ digits alone.</summary>
    private static bool NamesCompany(string folderName, Company company) =>
        string.Equals(folderName, NotePaths.SafeCompanyFolderName(company.Name, company.Cnpj), StringComparison.OrdinalIgnoreCase)
        || (Cnpj.Normalize(company.Cnpj) is { Length: > 0 } cnpj && Cnpj.Normalize(folderName) == cnpj);
}
