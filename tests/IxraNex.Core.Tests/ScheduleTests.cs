/*
 * Checks ScheduleCalculator's slot and month arithmetic in Brasília time, then ScheduleService
 * running a due schedule once and keeping its reports in FileScheduleStore until the server takes
 * them. Plan builds a ScheduleDef with defaults (daily, 08:00, previous month, active), and
 * FakeApi and FakeExecutor record what the service sends and runs. The service test uses two
 * service instances over the same data folder to show that state survives between them.
 */
using IxraNex.Core.Schedules;

namespace IxraNex.Core.Tests;

public class ScheduleTests
{
    /// <summary>
    /// A fixed UTC-3 offset; all expected slots are built with it.
    /// </summary>
    private static readonly TimeSpan Brasilia = TimeSpan.FromHours(-3);

    /// <summary>
    /// Positional arguments of ScheduleDef; the company list is always [1] and updatedAt is in Unix
    /// seconds.
    /// </summary>
    private static ScheduleDef Plan(string id, string recurrence = "diario", string time = "08:00", int[]? weekdays = null,
        int monthDay = 1, string runDate = "", bool active = true, string period = "mes_anterior", int n = 0,
        double updatedAt = 0) =>
        new(id, "Agendamento " + id, active, period, n, null, null, null, null, recurrence, time,
            weekdays ?? [], monthDay, runDate, [1], updatedAt, 0);

    [Fact]
    public void SlotsFollowRecurrenceInBrasiliaTime()
    {
        // Sábado, 15/06/2024, 10:00 em Brasília, dado em UTC.
        var now = new DateTimeOffset(2024, 6, 15, 13, 0, 0, TimeSpan.Zero);
        DateTimeOffset At(int month, int day, int hour = 8) => new(2024, month, day, hour, 0, 0, Brasilia);

        // Now is 10:00 in Brasília, past the 08:00 slot, so the previous run is today and the next
        // is tomorrow.
        Assert.Equal(At(6, 15), ScheduleCalculator.PreviousRun(Plan("d"), now));
        Assert.Equal(At(6, 16), ScheduleCalculator.NextRun(Plan("d"), now));
        Assert.Equal(At(6, 15), ScheduleCalculator.NextRun(Plan("d"), now.AddHours(-6))); // 07:00 em Brasília
        // 15 June 2024 is a Saturday; with weekdays [0] the expected slots are Monday 10 June and
        // Monday 17 June.
        var monday = Plan("s", "semanal", weekdays: [0]);
        Assert.Equal(At(6, 10), ScheduleCalculator.PreviousRun(monday, now));
        Assert.Equal(At(6, 17), ScheduleCalculator.NextRun(monday, now));
        Assert.Equal(At(6, 30), ScheduleCalculator.NextRun(Plan("m", "mensal", monthDay: 0), now)); // último dia
        Assert.Equal(At(7, 31), ScheduleCalculator.NextRun(Plan("m", "mensal", monthDay: 31), now)); // junho não tem 31
        var once = Plan("u", "uma_vez", runDate: "2024-06-20");
        Assert.Equal(At(6, 20), ScheduleCalculator.NextRun(once, now));
        // A one-time schedule has no next run after its date, and no previous run before it.
        Assert.Null(ScheduleCalculator.NextRun(once, At(6, 21)));
        Assert.Null(ScheduleCalculator.PreviousRun(once, now));
        Assert.Null(ScheduleCalculator.NextRun(Plan("d", active: false), now));

        var january = new DateTimeOffset(2024, 1, 1, 2, 0, 0, TimeSpan.Zero); // ainda 31/12/2023 em Brasília
        // 02:00 UTC on 1 January is 23:00 on 31 December in Brasília, so "mes_anterior" gives
        // November 2023.
        Assert.Equal([(2023, 11)], ScheduleCalculator.Months(Plan("a"), january));
        // "ultimos_n" with n 3 gives the three months ending at that previous month: September to
        // November.
        Assert.Equal([(2023, 9), (2023, 10), (2023, 11)], ScheduleCalculator.Months(Plan("a", period: "ultimos_n", n: 3), january));
        // "ate_atual" with n 2 runs up to the current Brasília month: November and December 2023.
        Assert.Equal([(2023, 11), (2023, 12)], ScheduleCalculator.Months(Plan("a", period: "ate_atual", n: 2), january));
    }

    private sealed class FakeApi(ScheduleList list) : IScheduleApi
    {
        /// <summary>
        /// When Down is set, every report throws, as a server that cannot be reached.
        /// </summary>
        public bool Down { get; set; }
        public List<(string Id, string Status, string Code, long? RunId)> Reports { get; } = [];
        public List<DateTimeOffset> Times { get; } = [];

        public Task<ScheduleList> GetSchedulesAsync(CancellationToken cancellation) => Task.FromResult(list);

        public Task ReportScheduleAsync(string scheduleId, string status, string code, long? runId, DateTimeOffset at,
            CancellationToken cancellation)
        {
            if (Down) throw new HttpRequestException("fora do ar");
            Reports.Add((scheduleId, status, code, runId));
            Times.Add(at);
            return Task.CompletedTask;
        }
    }

    private sealed class FakeExecutor : IScheduleExecutor
    {
        public List<string> Ran { get; } = [];
        public bool Busy => false;

        public Task<ScheduleRunResult> RunAsync(ScheduleDef schedule, DateTimeOffset when, CancellationToken cancellation)
        {
            Ran.Add(schedule.Id);
            // Every run reports status "ok" with run id 7, which shows up in the recorded reports.
            return Task.FromResult(new ScheduleRunResult("ok", null!, 7));
        }
    }

    [Fact]
    public async Task DueSlotRunsOnceAndItsReportWaitsForTheServer()
    {
        var data = Directory.CreateTempSubdirectory("ixranex-agenda-").FullName;
        try
        {
            // 08:30 in Brasília, half an hour after the default 08:00 slot.
            var now = new DateTimeOffset(2024, 6, 15, 8, 30, 0, Brasilia);
            // The server clock is 08:10, twenty minutes behind this machine.
            var server = now.AddMinutes(-20); // o relógio deste computador está 20 min adiantado
            var api = new FakeApi(new ScheduleList(true, server.ToUnixTimeSeconds(), 0,
            [
                Plan("a"),                                                                           // devido às 08:00
                Plan("b", updatedAt: new DateTimeOffset(2024, 6, 15, 8, 10, 0, Brasilia).ToUnixTimeSeconds()), // editado depois
                Plan("c", time: "01:00"),                                                            // 7h10 de atraso: perdida
            ]));
            var executor = new FakeExecutor();
            var first = new ScheduleService(api, executor, new FileScheduleStore(data), () => true, () => now);
            // SyncAsync fetches the list while the API is still up; later ticks work from it.
            await first.SyncAsync(CancellationToken.None);

            api.Down = true;
            // Two ticks with reports failing: "a" must run only once, and nothing is delivered.
            await first.TickAsync(CancellationToken.None);
            await first.TickAsync(CancellationToken.None);
            // "b" was edited at 08:10, after its 08:00 slot, and does not run; "c" is too late and
            // is only marked missed.
            Assert.Equal(["a"], executor.Ran);
            Assert.Empty(api.Reports);

            // Outra instância, lendo o arquivo: não roda de novo e manda os relatos guardados.
            api.Down = false;
            // A new service over the same folder, five minutes later, with the API back up.
            var second = new ScheduleService(api, executor, new FileScheduleStore(data), () => true, () => now.AddMinutes(5));
            await second.TickAsync(CancellationToken.None);
            Assert.Equal(["a"], executor.Ran);
            // The stored reports go out in order: "c" as "perdida", then "a" as "ok" with run id
            // 7; "b" sends nothing.
            Assert.Equal([("c", "perdida", null!, null), ("a", "ok", null!, 7)], api.Reports);
            Assert.Equal(server, api.Times[1]); // o sucesso vai com a hora do servidor
            // After delivery, the store on disk keeps no pending reports.
            Assert.Empty(new FileScheduleStore(data).Load().Pending);
        }
        finally { Directory.Delete(data, true); }
    }
}
