namespace IxraNex.Core.Client;

/// <summary>
/// Opens mutual TLS sessions with the upstream transport from the local certificate store.
/// </summary>
public interface ITransportProvider
{
    /// <summary>
    /// Opens a mutual TLS session presenting the certificate identified by thumbprint.
    /// </summary>
    TransportLease Open(string thumbprint, string cnpjConsulta);
}
