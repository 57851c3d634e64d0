namespace IxraNex.Core;

/// <summary>Private-key access as the operating system reports it for a listed certificate.</summary>
public enum KeyAccess
{
    /// <summary>The key operation started without any operating system window.</summary>
    Silent,

    /// <summary>A native operating system authorization window is shown at use time.</summary>
    RequiresConfirmation,

    /// <summary>Non-exportable or removed: the certificate cannot be used for transport.</summary>
    Unavailable,
}
