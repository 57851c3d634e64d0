namespace IxraNex.Core.Client;

/// Live progress while a period run is in flight.
public sealed record RunProgress(string Phase, long RunId, string Company, int CompanyIndex,
    int CompanyCount, int MonthIndex, int MonthCount);
