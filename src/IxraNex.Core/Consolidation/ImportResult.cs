namespace IxraNex.Core.Consolidation;

using System.Text;
using IxraNex.Core.Nfse;

/// <summary>Um arquivo que o importador deixou de lado, com o porquê.</summary>
public sealed record ImportSkip(string File, string Reason);

/// <summary>
/// Em que fase a leitura está — a barra da tela se move por etapa, não por arquivo, e
/// cada uma tem o seu andamento e a sua pressa.
/// </summary>
public enum ImportPhase
{
    /// <summary>Abrindo os arquivos e lendo as notas — uma etapa com mil arquivos ou mais.</summary>
    Reading,

    /// <summary>Gerando os PDFs — a etapa mais cara da tarefa.</summary>
    Pdfs,

    /// <summary>Gravando a planilha.</summary>
    Report,
}

/// <summary>
/// O andamento de uma importação: em que etapa ela está e quanto da tarefa já foi
/// dado naquela etapa.
/// </summary>
/// <param name="Phase">A etapa.</param>
/// <param name="Done">O que já foi dado nela.</param>
/// <param name="Total">O tamanho total da etapa; quando a etapa não tem fim conhecido (a
/// planilha), vale 0.</param>
public readonly record struct ImportProgress(ImportPhase Phase, int Done, int Total);

/// <summary>
/// O que <see cref="XmlImporter.Import"/> conseguiu. Um arquivo ruim, que não é uma nota, ou
/// uma chave repetida são coisas do dia a dia, não erro: o lote vale pelo que entrar.
/// </summary>
public sealed class ImportResult
{
    /// <summary>A pasta do lote, já com as notas dentro. Vazia
    /// quando não entrou nada.</summary>
    public string Folder { get; set; } = "";

    /// <summary>O relatório do lote. Vazio quando não entrou nada.</summary>
    public string Report { get; set; } = "";

    /// <summary>Quantos arquivos foram lidos.</summary>
    public int FilesRead { get; set; }

    /// <summary>Quantas notas entraram no lote.</summary>
    public int NotesInReport { get; set; }

    /// <summary>Arquivos repetidos (mesma nota) ignorados.</summary>
    public int Duplicates { get; set; }

    /// <summary>Notas canceladas que ficaram de fora: o evento de cancelamento delas veio
    /// no mesmo lote, e o cancelamento fala mais alto.</summary>
    public int Cancelled { get; set; }

    /// <summary>Notas substituídas que ficaram de fora: a NFS-e trazida pela substituição
    /// vale no lugar, e a original não pode entrar de novo.</summary>
    public int Substituted { get; set; }

    /// <summary>Quantos dos arquivos lidos eram eventos — o cancelamento e a substituição —
    /// e não notas: esses a gente aproveita, e não contam como "não era XML".</summary>
    public int IgnoredEvents { get; set; }

    /// <summary>Notas cujo PDF não pôde ser gerado: a nota
    /// permanece no relatório.</summary>
    public int PdfErrors { get; set; }

    /// <summary>Os arquivos ignorados e por quê — para o espanto virar explicação.</summary>
    public List<ImportSkip> Skipped { get; } = [];

    /// <summary>Incidentes que o lote notou mas não é o caso de virar resultado por arquivo:
    /// o relatório do lote aberto no Excel, por exemplo.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>O texto do fim do lote, para a tela e o log.</summary>
    public string Summary()
    {
        var text = new StringBuilder();

        // O QUE ENTROU, na frente: as exclusões são o resto do quadro.
        // "Duplicates" aqui são arquivos que tinham a chave de uma nota já lida —
        // outra leitura dela no mesmo lote.
        if (Folder.Length == 0)
        {
            text.Append(FilesRead == 1
                ? "Nenhuma nota válida encontrada no arquivo escolhido."
                : $"Nenhuma nota válida encontrada nos {FilesRead} arquivos escolhidos.");
        }
        else
        {
            text.Append($"Relatório e PDFs gerados para {NotesInReport} nota(s).");
        }

        void Line(int count, string what)
        {
            if (count > 0) text.Append($"\n• {count} {what}");
        }
        Line(Duplicates, "arquivo(s) repetido(s) (mesma nota) ignorado(s)");
        Line(Cancelled, "nota(s) cancelada(s) deixada(s) de fora");
        Line(Substituted, "nota(s) substituída(s) deixada(s) de fora");
        Line(IgnoredEvents, "evento(s) lido(s) (não são notas)");
        Line(PdfErrors, "PDF(s) não puderam ser gerados (a nota continua na planilha)");

        if (Skipped.Count > 0)
        {
            text.Append($"\n• {Skipped.Count} arquivo(s) ignorado(s):");
            foreach (var s in Skipped.Take(5)) text.Append($"\n    {s.File}: {s.Reason}");
            if (Skipped.Count > 5) text.Append($"\n    … e mais {Skipped.Count - 5}");
        }

        // Só o aviso do relatório preso vai para o resumo; os demais ficam para o log.
        foreach (var w in Warnings.Where(w =>
            w.StartsWith("Feche o relatório", StringComparison.Ordinal)))
            text.Append($"\n• {w}");

        if (Folder.Length > 0) text.Append($"\n\nPasta:\n{Folder}");
        return text.ToString();
    }
}
