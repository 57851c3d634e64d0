#if WINDOWS
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using IxraNex.Core.Sync;

namespace IxraNex.Core.Client;

public sealed class WindowsTransportProvider : ITransportProvider, IDisposable
{
    private static readonly TimeSpan ReuseFor = TimeSpan.FromMinutes(2);
    // O endereço do ADN; IXRANEX_ADN aponta outro (um ADN de testes nesta máquina).
    private static string AdnBase => Environment.GetEnvironmentVariable("IXRANEX_ADN") is { Length: > 0 } adn
        ? adn : "https://adn.nfse.gov.br/contribuintes/DFe";
    private readonly bool _reuse;
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, Shared> _cache = new(StringComparer.OrdinalIgnoreCase);
    private sealed record Shared(HttpClient Client, IDisposable Resources, DateTimeOffset Created);
    private sealed class Noop : IDisposable { public void Dispose() { } }
    private sealed class KeptLease : IDisposable
    {
        public KeptLease(TransportLease lease, Shared shared) { Shared = shared; }
        public Shared Shared { get; }
        public void Dispose() { }
    }
    public WindowsTransportProvider(bool reuseConnections = false) => _reuse = reuseConnections;

    public TransportLease Open(string thumbprint, string cnpjConsulta)
    {
        var consulted = Cnpj.Normalize(cnpjConsulta);
        if (consulted.Length == 0)
            throw new ArgumentException("CNPJ da empresa não informado.", nameof(cnpjConsulta));
        if (!_reuse) return Create(thumbprint, consulted);

        lock (_cacheLock)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var stale in _cache.Where(e => now - e.Value.Created > ReuseFor).ToList())
            {
                _cache.Remove(stale.Key);
                var old = stale.Value.Resources;
                _ = Task.Delay(TimeSpan.FromSeconds(150)).ContinueWith(_ => old.Dispose(), TaskScheduler.Default);
            }
            if (!_cache.TryGetValue(thumbprint, out var shared))
            {
                using var lease = Create(thumbprint, consulted, keep: true);
                shared = _cache[thumbprint] = lease.Shared;
            }
            return new TransportLease(
                new AdnHttpTransport(shared.Client,
                    AdnBase,
                    consulted),
                new Noop());
        }
    }

    public void Dispose()
    {
        lock (_cacheLock)
        {
            foreach (var value in _cache.Values) value.Resources.Dispose();
            _cache.Clear();
        }
    }

    private TransportLease Create(string thumbprint, string consulted)
        => CreateCore(thumbprint, consulted, out _);

    private KeptLease Create(string thumbprint, string consulted, bool keep)
        => new(CreateCore(thumbprint, consulted, out var shared), shared);

    private TransportLease CreateCore(string thumbprint, string consulted, out Shared shared)
    {
        X509Certificate2? cert = null;
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var entry in store.Certificates)
            {
                if (cert is null &&
                    string.Equals(entry.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256),
                        thumbprint, StringComparison.OrdinalIgnoreCase))
                    cert = entry;
                else
                    entry.Dispose();
            }
        }
        if (cert is null) throw new RunFailure("certificado_indisponivel");
        try
        {
            var probe = SilentKey.Probe(cert);
            if (probe.Access == KeyAccess.RequiresConfirmation)
                throw new RunFailure("certificado_exige_confirmacao");
            if (probe.Access != KeyAccess.Silent)
                throw new RunFailure("certificado_indisponivel");
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                SslOptions = new SslClientAuthenticationOptions
                {
                    ClientCertificates = new X509CertificateCollection { cert },
                },
            };
            handler.PooledConnectionLifetime = ReuseFor;
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120), MaxResponseContentBufferSize = AdnHttpTransport.MaxResponseBytes };
            var disposables = new Disposables(client, handler, cert);
            shared = new Shared(client, disposables, DateTimeOffset.UtcNow);
            return new TransportLease(
                new AdnHttpTransport(client, AdnBase, consulted),
                disposables);
        }
        catch { cert.Dispose(); throw; }
    }

    private sealed class Disposables : IDisposable
    {
        private readonly IDisposable[] _items;
        public Disposables(params IDisposable[] items) => _items = items;
        public void Dispose() { foreach (var item in _items) item.Dispose(); }
    }
}
#endif
