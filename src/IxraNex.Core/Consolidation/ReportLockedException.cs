namespace IxraNex.Core.Consolidation;

/// <summary>
/// A report file is locked by another program.
/// </summary>
public sealed class ReportLockedException : IOException
{
    /// <summary>
    /// Deriving from IOException keeps existing IOException handlers catching it.
    /// </summary>
    public ReportLockedException(string message) : base(message) { }
}
