namespace IxraNex.Core.Bridge;

/// <summary>
/// The operations the page may ask the host to stage. This is the whole surface the dashboard can
/// reach through the bridge: there is no generic "run command" on it and validated arguments only
/// reach these members.
/// </summary>
public interface IBridgeHost
{
    /// <summary>
    /// The desktop's own authorization record of downloadable company ids: the authority
    /// "pode baixar" is checked against, never a page-side tick.
    /// </summary>
    IReadOnlySet<string> PullableCompanyIds { get; }

    /// <summary>True while a pull is underway.</summary>
    bool Busy { get; }

    /// <summary>A pull is staged, in memory, until the native dialog confirms it.</summary>
    bool ConfirmPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months);

    /// <summary>Starts the confirmed pull.</summary>
    void StartPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months);

    /// <summary>
    /// The guard only forwards this with empty arguments, and refuses it in demo mode.
    /// </summary>
    void Cancel();

    /// <summary>
    /// The guard forwards this at most once per five seconds, and allows it in demo mode.
    /// </summary>
    void RefreshCertificates();

    /// <summary>Opens an execution folder; false when the id does not resolve to one.</summary>
    bool OpenFolder(string executionId, string companyId);

    /// <summary>
    /// This is one of the actions demo mode allows.
    /// </summary>
    void OpenComputerScreen();

    /// <summary>
    /// This is one of the actions demo mode allows.
    /// </summary>
    void ImportXml();

    /// <summary>Re-read the grant.</summary>
    void RenewAccess();

    /// <summary>Persist and apply the theme.</summary>
    void SetTheme(string theme);

    /// <summary>
    /// The guard refuses this in demo mode.
    /// </summary>
    void SignOut();

    /// <summary>Re-read the shared schedule record and realign the local timers.</summary>
    void SchedulesChanged();
}
