using IxraNex.Core.Sync;

namespace IxraNex.Core.Client;

/// <summary>
/// The transport a company runs on together with the resources it holds; disposing the lease
/// releases those resources.
/// </summary>
public sealed class TransportLease : IDisposable
{
    private readonly IDisposable _resources;

    public TransportLease(IAdnTransport transport, IDisposable resources)
    {
        _resources = resources;
        Transport = transport;
    }

    public IAdnTransport Transport { get; }

    /// <summary>
    /// Only the given resources are disposed, not the transport; repeated calls pass straight
    /// through to them.
    /// </summary>
    public void Dispose() => _resources.Dispose();
}
