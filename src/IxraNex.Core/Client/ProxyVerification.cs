using System.Collections.Generic;

namespace IxraNex.Core.Client;

/// <summary>
/// Position of one check within a batch of Total checks; it carries no result, only progress.
/// </summary>
public sealed record ProxyCheckProgress(int Index, int Total);

/// <summary>
/// The outcome of re-checking a batch, and why it ended early when it did.
/// The two reasons are genuinely different - "no session" is an expected
/// state any service over a weekend can be in, while "rejected" points at a
/// real problem worth reporting - so the caller must be able to tell them
/// apart, not just see a short list.
/// </summary>
public sealed record ProxyVerification(
    IReadOnlyList<ProxyCheckResult> Results,
    string? Stopped);
