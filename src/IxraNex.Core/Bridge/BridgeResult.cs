namespace IxraNex.Core.Bridge;

/// <summary>Result of a bridge action: it travels with a code, never with free text.</summary>
public sealed record BridgeResult(bool Ok, string Code)
{
    /// <summary>
    /// One shared instance; record equality still matches any new(true, "ok").
    /// </summary>
    public static BridgeResult Success { get; } = new(true, "ok");
    public static BridgeResult Fail(string code) => new(false, code);
}
