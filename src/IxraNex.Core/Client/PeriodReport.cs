namespace IxraNex.Core.Client;

/// Per-company outcome within a period run.
public sealed record PeriodReport(long CompanyId, string Name, string Folder, int Issued, int Received, string Problem);
