/*
 * Checks that BridgeGuard passes a page message to its host only when the origin, size, action,
 * fields and argument types are all accepted, and otherwise answers with a refusal code. The guard
 * reads its clock through a delegate over the local `now`, so each `Send` moves the instant the
 * guard sees. FakeHost records every host call as a string, so `host.Calls` shows what got
 * through. The refused cases run first and must leave `Calls` empty. Then come an accepted pull,
 * demo mode and the call limit, in that order.
 */
using IxraNex.Core.Bridge;

namespace IxraNex.Core.Tests;

public class BridgeGuardTests
{
    /// <summary>
    /// The guard is built with this origin plus a trailing slash, while messages arrive without
    /// one, so the checks below only pass if the two forms match.
    /// </summary>
    private const string Origin = "https://portal.example";

    /// <summary>
    /// Each host action appends its bridge action name to `Calls`. `StartPull` also keeps the
    /// months it received, so the tests can check what the guard expanded a period into.
    /// </summary>
    private sealed class FakeHost : IBridgeHost
    {
        public List<string> Calls { get; } = [];
        public List<(int year, int month)> Months { get; } = [];
        /// <summary>
        /// Only companies "7" and "8" can be pulled, so a pull for "9" gives
        /// `empresa_desconhecida`.
        /// </summary>
        public IReadOnlySet<string> PullableCompanyIds { get; } = new HashSet<string> { "7", "8" };
        public bool Busy => false;
        /// <summary>
        /// Confirmation always succeeds, so an accepted pull always reaches `StartPull`.
        /// </summary>
        public bool ConfirmPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months) => true;
        public void StartPull(IReadOnlyList<string> companyIds, IReadOnlyList<(int year, int month)> months)
        {
            Calls.Add("baixar " + string.Join(",", companyIds));
            Months.AddRange(months);
        }
        public void Cancel() => Calls.Add("cancelar");
        public void RefreshCertificates() => Calls.Add("atualizarCertificados");
        public bool OpenFolder(string executionId, string companyId) => true;
        public void OpenComputerScreen() => Calls.Add("abrirTelaDoComputador");
        public void ImportXml() => Calls.Add("importarXml");
        public void RenewAccess() => Calls.Add("renovarAcesso");
        public void SetTheme(string theme) => Calls.Add("definirTema " + theme);
        public void SignOut() => Calls.Add("sair");
        public void SchedulesChanged() => Calls.Add("agendamentosAlterados");
    }

    [Fact]
    public void OnlyWellFormedKnownActionsReachTheHost()
    {
        // This is a fixed instant in June 2024. Each `Send` adds 11 seconds, so the clock stays in
        // June, and July 2024 is refused as `competencia_invalida`.
        var now = new DateTimeOffset(2024, 6, 15, 12, 0, 0, TimeSpan.Zero);
        var host = new FakeHost();
        // The lambda captures `now` by reference. Reassigning it in `Send` or in the limit section
        // changes the guard's clock.
        var guard = new BridgeGuard([Origin + "/"], host, () => now);
        // Cada chamada num instante novo, para o limite de chamadas só contar onde é testado.
        string Send(string json, string origin = Origin) { now = now.AddSeconds(11); return guard.Handle(origin, json).Code; }
        static string Pull(string args) => "{\"action\":\"baixar\",\"args\":" + args + "}";

        Assert.Equal("origem_nao_permitida", Send("{\"action\":\"sair\"}", "https://outro.example"));
        // The `args` string alone is `MaxMessageBytes` characters long, so the whole message is
        // larger than the limit.
        Assert.Equal("mensagem_grande_demais", Send("{\"action\":\"sair\",\"args\":\"" + new string('a', BridgeGuard.MaxMessageBytes) + "\"}"));
        Assert.Equal("acao_desconhecida", Send("{\"action\":\"executar\"}"));
        Assert.Equal("campo_desconhecido", Send("{\"action\":\"sair\",\"extra\":1}"));
        // An object given as `args` to an action that takes none is refused, not ignored.
        Assert.Equal("argumentos_invalidos", Send("{\"action\":\"sair\",\"args\":{\"a\":1}}"));
        // Argument types are strict. A string year, a numeric company id, a non-digit id, a
        // repeated id, or `anoFim` without `mesFim` each make the arguments invalid.
        Assert.Equal("argumentos_invalidos", Send(Pull("{\"empresas\":[\"7\"],\"ano\":\"2024\",\"mes\":3}")));
        Assert.Equal("argumentos_invalidos", Send(Pull("{\"empresas\":[7],\"ano\":2024,\"mes\":3}")));
        Assert.Equal("argumentos_invalidos", Send(Pull("{\"empresas\":[\"7a\"],\"ano\":2024,\"mes\":3}")));
        Assert.Equal("argumentos_invalidos", Send(Pull("{\"empresas\":[\"7\",\"7\"],\"ano\":2024,\"mes\":3}")));
        Assert.Equal("argumentos_invalidos", Send(Pull("{\"empresas\":[\"7\"],\"ano\":2024,\"mes\":3,\"anoFim\":2024}")));
        Assert.Equal("empresa_desconhecida", Send(Pull("{\"empresas\":[\"9\"],\"ano\":2024,\"mes\":3}")));
        Assert.Equal("competencia_invalida", Send(Pull("{\"empresas\":[\"7\"],\"ano\":2024,\"mes\":13}")));
        Assert.Equal("competencia_invalida", Send(Pull("{\"empresas\":[\"7\"],\"ano\":2019,\"mes\":12}")));
        Assert.Equal("competencia_invalida", Send(Pull("{\"empresas\":[\"7\"],\"ano\":2024,\"mes\":7}")));
        // The end month, February, comes before the start month, March, in the same year.
        Assert.Equal("periodo_invalido", Send(Pull("{\"empresas\":[\"7\"],\"ano\":2024,\"mes\":3,\"anoFim\":2024,\"mesFim\":2}")));
        // January 2022 through January 2024 counts 25 months, which is more than the guard allows.
        Assert.Equal("periodo_longo_demais", Send(Pull("{\"empresas\":[\"7\"],\"ano\":2022,\"mes\":1,\"anoFim\":2024,\"mesFim\":1}")));
        Assert.Equal("argumentos_invalidos", Send("{\"action\":\"definirTema\",\"args\":{\"tema\":\"roxo\"}}"));
        // None of the refused messages above reached the host.
        Assert.Empty(host.Calls);

        // Aceita: chega ao host com os meses em ordem, virando o ano.
        Assert.Equal("ok", Send(Pull("{\"empresas\":[\"7\",\"8\"],\"ano\":2023,\"mes\":12,\"anoFim\":2024,\"mesFim\":1}")));
        // Both company ids pass to the host in the order they were sent.
        Assert.Equal(["baixar 7,8"], host.Calls);
        // December 2023 to January 2024 expands into two months in calendar order across the year
        // change.
        Assert.Equal([(2023, 12), (2024, 1)], host.Months);

        // Demonstração: só as ações da lista passam.
        guard.DemoMode = true;
        // In demo mode a pull that would otherwise be valid gets `demonstracao`, while
        // `definirTema` with an allowed theme still passes.
        Assert.Equal("demonstracao", Send(Pull("{\"empresas\":[\"7\"],\"ano\":2024,\"mes\":3}")));
        Assert.Equal("ok", Send("{\"action\":\"definirTema\",\"args\":{\"tema\":\"escuro\"}}"));
        Assert.Equal("definirTema escuro", host.Calls[^1]);

        // Limite: dez chamadas na janela, a décima primeira é recusada.
        now = now.AddSeconds(11);
        // These ten calls share one instant, because the loop does not move the clock, so all ten
        // count inside a single window.
        for (var i = 0; i < 10; i++) Assert.Equal("ok", guard.Handle(Origin, "{\"action\":\"importarXml\"}").Code);
        Assert.Equal("limite_de_chamadas", guard.Handle(Origin, "{\"action\":\"importarXml\"}").Code);
        // The refused eleventh call never reached the host.
        Assert.Equal(10, host.Calls.Count(c => c == "importarXml"));
    }
}
