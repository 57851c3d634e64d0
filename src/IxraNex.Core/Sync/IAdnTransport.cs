/*
 * Fetches one batch response for a given nsu value, with cancellation.
 */
namespace IxraNex.Core.Sync;

public interface IAdnTransport
{
    Task<AdnBatchResponse> GetBatchAsync(long nsu, CancellationToken cancellation);
}
