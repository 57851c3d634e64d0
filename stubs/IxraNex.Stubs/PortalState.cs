// Stand-in for the office's portal server (the product's backend, not in this repository):
// the state it keeps in memory, loaded from seed.json and then changed by what the agent does.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxraNex.Stubs;

/// <summary>
/// O estado do portal em memória: o escritório, a pessoa que entra, os convites, as empresas e
/// os agendamentos vêm da semente; o resto é o que os computadores informaram.
/// </summary>
public sealed class PortalState
{
    public PortalOffice Office { get; set; } = new();
    public PortalPerson Person { get; set; } = new();
    public List<PortalInvite> Invites { get; set; } = [];
    public List<PortalCompany> Companies { get; set; } = [];
    public PortalSchedules Schedules { get; set; } = new();

    /// <summary>Computadores pela impressão digital (jkt) da chave DPoP.</summary>
    [JsonIgnore] public Dictionary<string, PortalComputer> Computers { get; } = [];
    [JsonIgnore] public List<PortalRun> Runs { get; } = [];
    [JsonIgnore] public List<PortalScheduleReport> ScheduleReports { get; } = [];
    [JsonIgnore] public List<PortalProxyResult> ProxyCheckResults { get; } = [];

    internal static PortalState Load(string seedPath) =>
        JsonSerializer.Deserialize<PortalState>(File.ReadAllText(seedPath), PortalStandIn.Wire)
            ?? throw new InvalidDataException("Semente vazia: " + seedPath);
}

public sealed class PortalOffice
{
    public string Name { get; set; } = "";
    /// <summary>O código que o administrador passa para alguém pedir acesso.</summary>
    public string Code { get; set; } = "";
}

public sealed class PortalPerson
{
    public string Email { get; set; } = "";
    public bool Linked { get; set; }
    public bool AccessRequested { get; set; }
}

public sealed class PortalInvite
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "operador";
}

public sealed class PortalCompany
{
    public long Id { get; set; }
    public string Cnpj { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>CNPJs dos certificados do escritório que agem pela empresa com procuração no ADN.</summary>
    public List<string> Proxies { get; set; } = [];
}

public sealed class PortalSchedules
{
    public bool Enabled { get; set; }
    public List<PortalSchedule> Items { get; set; } = [];
}

/// <summary>Um agendamento no formato do fio (GET /v1/schedules).</summary>
public sealed class PortalSchedule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Active { get; set; }
    public string PeriodKind { get; set; } = "mes_anterior";
    public int? PeriodN { get; set; }
    public int? StartYear { get; set; }
    public int? StartMonth { get; set; }
    public int? EndYear { get; set; }
    public int? EndMonth { get; set; }
    public string Recurrence { get; set; } = "mensal";
    public string RunTime { get; set; } = "08:00";
    /// <summary>"0,2,4": segunda = 0 … domingo = 6.</summary>
    public string? Weekdays { get; set; }
    public int? MonthDay { get; set; }
    public string? RunDate { get; set; }
    public List<long> CompanyIds { get; set; } = [];
    public double UpdatedAt { get; set; }
    public double? LastRunAt { get; set; }
}

public sealed class PortalComputer
{
    public string Name { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public List<PortalCertificate> Inventory { get; set; } = [];
}

/// <summary>Um certificado do inventário (PUT /v1/inventory).</summary>
public sealed record PortalCertificate(string Cnpj, string Name, string Thumbprint, double ValidUntil, string Status);

public sealed class PortalRun
{
    public long Id { get; init; }
    public string Computer { get; init; } = "";
    public int Year { get; init; }
    public int Month { get; init; }
    public int? EndYear { get; init; }
    public int? EndMonth { get; init; }
    public string? ScheduleId { get; init; }
    public List<PortalRunItem> Items { get; init; } = [];
    public HashSet<long> Started { get; } = [];
    public List<PortalMonthResult> MonthResults { get; } = [];
    public Dictionary<long, JsonElement> CompanyResults { get; } = [];
    /// <summary>Null enquanto a execução está aberta; o status final depois de /finish.</summary>
    public string? Status { get; set; }
}

/// <summary>Uma empresa da execução como o cliente a lê; Certificates são os CNPJs dos
/// certificados deste computador que leem a empresa, na ordem de preferência.</summary>
public sealed record PortalRunItem(long CompanyId, string Cnpj, string Name, string Status, List<string> Certificates);

public sealed record PortalMonthResult(long CompanyId, int Year, int Month, JsonElement Result);

public sealed record PortalScheduleReport(string ScheduleId, string Status, string Code, long? RunId, long At);

public sealed record PortalProxyResult(long CompanyId, string ProxyCnpj, string Status, string? NoteName);
