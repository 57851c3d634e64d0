using System.Text.Json.Serialization;
using IxraNex.Core.Sync;

namespace IxraNex.Core.Client;

/// <summary>
/// Estatisticas do arquivo de uma empresa. Entra no
/// <see cref="CompanyResult.Stats"/> depois de cada sync <c>ok</c> — e o que a UI
/// (Gestao > Fiscal) le. <see cref="From"/> vem do mesmo indice que alimenta a NFS-e
/// (<see cref="ArchiveSummary.Read"/>), assim as duas views falam o mesmo.
/// </summary>
/// <param name="DocsTotal">Todos os xmls do arquivo (emitidas + recebidas).</param>
/// <param name="DocsIssued">Emitidas pelo escritorio.</param>
/// <param name="DocsReceived">Recebidas da Fazenda.</param>
/// <param name="LastNsu">Maior NSU guardado no arquivo.</param>
public sealed record CompanyStats(
    [property: JsonPropertyName("docs_total")] int DocsTotal,
    [property: JsonPropertyName("docs_issued")] int DocsIssued,
    [property: JsonPropertyName("docs_received")] int DocsReceived,
    [property: JsonPropertyName("last_nsu")] long LastNsu)
{
    /// <summary>Monta a partir de <see cref="ArchiveStats"/>.</summary>
    public static CompanyStats From(ArchiveStats stats) =>
        new(stats.Total, stats.Issued, stats.Received, stats.LastNsu);
}

/// <summary>
/// Resultado da sincronizacao de uma empresa, gravado no relatorio.
/// Status: <c>ok</c> | <c>no_data</c> (indisponivel) | <c>access_denied</c> |
/// <c>invalid_request</c> (rejeitado pela SEFAZ) | <c>error</c> (falha de
/// infraestrutura, retentavel).
/// </summary>
/// <param name="Stats">
/// Estatisticas do arquivo apos o sync. So vem preenchido quando o
/// resultado e <c>ok</c> — nos outros status o indice provavelmente nem chegou a ser
/// aberto. A UI mostra isso como "por enquanto", sem falso zero.
/// </param>
public sealed record CompanyResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("error_code")] string? ErrorCode = null,
    [property: JsonPropertyName("new_documents")] int NewDocuments = 0,
    [property: JsonPropertyName("existing_documents")] int ExistingDocuments = 0,
    [property: JsonPropertyName("issued_documents")] int IssuedDocuments = 0,
    [property: JsonPropertyName("received_documents")] int ReceivedDocuments = 0,
    [property: JsonPropertyName("unclassified_documents")] int UnclassifiedDocuments = 0,
    [property: JsonPropertyName("cancelled_documents")] int CancelledDocuments = 0,
    [property: JsonPropertyName("total_documents")] int TotalDocuments = 0,
    [property: JsonPropertyName("without_reform")] int WithoutReform = 0,
    [property: JsonPropertyName("pdf_errors")] int PdfErrors = 0,
    [property: JsonPropertyName("last_nsu")] long? LastNsu = null,
    [property: JsonPropertyName("from_nsu")] long? FromNsu = null,
    [property: JsonPropertyName("batches")] int Batches = 0,
    [property: JsonPropertyName("note_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NoteName = null,
    [property: JsonPropertyName("stats"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CompanyStats? Stats = null);

/// <summary>Solicitacao de verificacao de procuracao de empresas.</summary>
/// <param name="CompanyId">Empresa a ser verificada.</param>
/// <param name="Cnpj">CNPJ da empresa a ser verificada (sem mascara).</param>
/// <param name="Proxies">CNPJs dos procuradores (sem mascara).</param>
public sealed record ProxyCheck(
    long CompanyId,
    string Cnpj,
    IReadOnlyList<string> Proxies);

/// <summary>Resultado da verificacao de procuracao — vai no relatorio.</summary>
/// <param name="CompanyId">Id da empresa verificada.</param>
/// <param name="ProxyCnpj">CNPJ do procurador testado.</param>
/// <param name="Status">ok | sem_procuracao.</param>
/// <param name="NoteName">Nome da empresa lido das notas do acervo.</param>
public sealed record ProxyCheckResult(
    [property: JsonPropertyName("company_id")] long CompanyId,
    [property: JsonPropertyName("proxy_cnpj")] string ProxyCnpj,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("note_name")] string? NoteName);
