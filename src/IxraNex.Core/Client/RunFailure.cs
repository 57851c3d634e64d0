namespace IxraNex.Core.Client;

/// <summary>
/// A run that could not be completed for a reason that names a company or the whole run, so the
/// client closes it on the server as failed rather than leaving it to time out. Carries the
/// stable error code the server stores.
/// </summary>
public sealed class RunFailure : Exception
{
    /// <summary>
    /// The code also becomes the message, so logs show the stored code.
    /// </summary>
    public RunFailure(string errorCode) : base(errorCode) => ErrorCode = errorCode;

    public string ErrorCode { get; }
}
