// Stand-in do ADN nacional (Ambiente de Dados Nacional da NFS-e, a distribuição por NSU:
// GET {base}/{nsu}?cnpjConsulta=). Serve os XMLs de uma pasta em HTTP simples, em 127.0.0.1,
// para os testes e para rodar o programa fora de produção; não confere certificado de cliente.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace IxraNex.Stubs;

/// <summary>
/// Cada CNPJ recebe, numerados por NSU a partir de 1 na ordem dos nomes dos arquivos, as notas
/// em que é prestador ou tomador e os eventos dessas notas. Um CNPJ sem nenhum arquivo é um
/// CNPJ sem procuração: 400 com o erro E2245.
/// </summary>
public sealed class AdnStandIn : IAsyncDisposable
{
    private const string BasePath = "/contribuintes/DFe";
    private const int MaxPerBatch = 50;
    private static readonly JsonSerializerOptions Json = new();

    private readonly WebApplication _app;

    private AdnStandIn(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    /// <summary>O endereço a pôr em IXRANEX_ADN.</summary>
    public string BaseUrl { get; }

    public static async Task<AdnStandIn> StartAsync(string notesFolder, int port = 0)
    {
        var documents = Load(notesFolder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        app.MapGet(BasePath + "/{nsu:long}", (long nsu, string? cnpjConsulta) =>
        {
            var cnpj = Digits(cnpjConsulta);
            if (!documents.TryGetValue(cnpj, out var own))
            {
                return Results.Json(new { Erros = new[] { new
                {
                    Codigo = "E2245",
                    Descricao = "Não há procuração do contribuinte para o CNPJ consultado.",
                } } }, Json, statusCode: 400);
            }
            var batch = own.Select((xml, index) => (Nsu: index + 1L, Xml: xml))
                .Where(d => d.Nsu > nsu)
                .Take(MaxPerBatch)
                .Select(d => new { NSU = d.Nsu, ArquivoXml = Convert.ToBase64String(Gzip(d.Xml)) })
                .ToList();
            return batch.Count == 0
                ? Results.NoContent()
                : Results.Json(new { LoteDFe = batch }, Json);
        });

        await app.StartAsync();
        return new AdnStandIn(app, app.Urls.First().TrimEnd('/') + BasePath);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // Os documentos de cada CNPJ, na ordem dos nomes dos arquivos.
    private static Dictionary<string, List<string>> Load(string folder)
    {
        var files = Directory.GetFiles(folder, "*.xml").Order(StringComparer.Ordinal)
            .Select(path => (Xml: File.ReadAllText(path), Root: XDocument.Load(path).Root!))
            .ToList();
        var parties = new Dictionary<string, string[]>();
        foreach (var (_, root) in files)
        {
            var note = Find(root, "infNFSe");
            if (note is null) continue;
            var key = (note.Attribute("Id")?.Value ?? "").Replace("NFS", "");
            parties[key] = new[] { Find(root, "prest") ?? Find(root, "emit"), Find(root, "toma") }
                .Select(party => Digits((string?)Find(party, "CNPJ")))
                .Where(cnpj => cnpj.Length > 0)
                .Distinct()
                .ToArray();
        }

        var byCnpj = new Dictionary<string, List<string>>();
        foreach (var (xml, root) in files)
        {
            var key = Find(root, "infNFSe")?.Attribute("Id")?.Value.Replace("NFS", "")
                ?? (string?)Find(root, "chNFSe") ?? "";
            foreach (var cnpj in parties.GetValueOrDefault(key, []))
            {
                if (!byCnpj.TryGetValue(cnpj, out var list)) byCnpj[cnpj] = list = [];
                list.Add(xml);
            }
        }
        return byCnpj;
    }

    private static XElement? Find(XElement? root, string name) =>
        root?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == name);

    private static string Digits(string? value) =>
        new((value ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static byte[] Gzip(string xml)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            gzip.Write(Encoding.UTF8.GetBytes(xml));
        return output.ToArray();
    }
}
