/*
 * Gets proxy checks and reports their results asynchronously, each call taking a cancellation
 * token.
 */
namespace IxraNex.Core.Client;

public interface IProxyCheckApi
{
    Task<IReadOnlyList<ProxyCheck>> GetProxyChecksAsync(CancellationToken cancellation);

    Task ReportProxyChecksAsync(IReadOnlyList<ProxyCheckResult> results, CancellationToken cancellation);
}
