/*
 * Maps technical result codes to Portuguese texts for the user, each mapper being a switch over
 * exact, case-sensitive code strings with a fallback arm, so an unknown code still yields a
 * message. ForLogin, ForInvite and ForRun put the raw code in parentheses in their fallback text,
 * while ForAccessLost and ForPeriodReport fall back to fixed text. CardFor turns an AccountState
 * into a StateCard and reuses ForLogin's texts for three error states, and ClockProblem is shared
 * by the login and run mappers. PeriodText formats a list of months as one month or as a range
 * with its count, reading only the first and last entries.
 */
namespace IxraNex.Core.Client;

/// <summary>A <c>StateCard</c>: the block that explains a state to the user.</summary>
public sealed record StateCard(string Kind, string Title, string Body);

/// <summary>Customer-facing texts of the client, mapped from technical codes.</summary>
public static class UserMessages
{
    /// <summary>The plan expired.</summary>
    public const string PlanExpired =
        "O acesso para puxar notas está suspenso. O titular da conta resolve em portal.example/conta. " +
        "O histórico e as configurações continuam disponíveis.";

    /// <summary>The login's <c>iat</c> fell outside the server's clock window:
    /// the computer's clock is wrong.</summary>
    public const string ClockProblem =
        "O relógio deste computador está com data ou hora errada. Acerte-o nas configurações do Windows e tente de novo.";

    /// <summary>
    /// Texts for a failed login. An unlisted code such as "xyz" falls through to "Não foi possível
    /// entrar (xyz).", so a new server code still shows up on screen. "iat_fora_da_janela" returns
    /// ClockProblem, the same text ForRun gives for that code, and CardFor takes its bodies for
    /// revoked computer, computer of another office and deactivated person from here.
    /// </summary>
    public static string ForLogin(string code) => code switch
    {
        "tempo_esgotado" => "O login não foi concluído a tempo. Tente de novo.",
        "computador_pendente" => "Este computador ainda precisa ser aprovado por um administrador do escritório.",
        "computador_revogado" => "O acesso deste computador foi revogado. Fale com o administrador.",
        "computador_de_outro_escritorio" => "Este computador pertence a outro escritório.",
        "pessoa_desativada" => "Seu acesso foi desativado. Fale com o administrador.",
        "mfa_obrigatorio" => "É obrigatório cadastrar o autenticador (MFA).",
        "mfa_nao_cadastrado" => "Falta cadastrar o autenticador (MFA) na sua conta. Entre de novo e siga o passo a passo na tela de login.",
        "mfa_incorreto" => "O código do autenticador foi digitado errado várias vezes. Clique em Entrar para tentar de novo.",
        "mfa_indisponivel" => "Não foi possível preparar o autenticador agora. Tente de novo em instantes.",
        "email_nao_verificado" => "O e-mail da sua conta ainda não foi verificado. Confirme o e-mail e entre de novo.",
        "login_expirado" => "A tentativa de login venceu. Clique em Entrar para começar de novo.",
        "login_invalido" => "Não foi possível validar o login. Tente de novo.",
        "iat_fora_da_janela" => ClockProblem,
        _ => $"Não foi possível entrar ({code}).",
    };

    /// <summary>
    /// Texts for a session that is lost after login. The arm that lists the four session codes
    /// returns the same sentence as the fallback, so any code other than the first three reads as
    /// "session ended" and, unlike ForLogin, the code itself is never shown.
    /// </summary>
    public static string ForAccessLost(string code) => code switch
    {
        "computador_nao_aprovado" => "Este computador não está mais aprovado. Fale com o administrador do escritório.",
        "pessoa_desativada" => "Seu acesso foi desativado. Fale com o administrador.",
        "mfa_obrigatorio" =>
            "O seu escritório passou a exigir a verificação em duas etapas. Entre de novo e cadastre o autenticador.",
        "sessao_revogada" or "sessao_expirada" or "sessao_invalida" or "token_ausente" =>
            "Sua sessão terminou. Entre de novo.",
        _ => "Sua sessão terminou. Entre de novo.",
    };

    /// <summary>
    /// Builds the card for an account state. Kind is one of "info", "wait" or "error". For
    /// "sem_vinculo" the body depends on whether Invites has any entry; with none it embeds the
    /// account Email. For "computador_pendente" the office clause is added only when OfficeName is
    /// not blank: with OfficeName "Alfa" the sentence ends "administrador do escritório Alfa. ",
    /// and with a blank name it ends "administrador. ". Any unlisted state gives an error card that
    /// shows the raw state and asks for an update.
    /// </summary>
    public static StateCard CardFor(AccountState state) => state.State switch
    {
        "sem_vinculo" => new StateCard("info", "Sua conta está pronta",
            state.Invites.Count > 0
                ? "Você tem convite para entrar em um escritório. Aceite para continuar; depois um administrador aprova este computador."
                : $"Falta só entrar no escritório. Peça ao administrador para convidar o e-mail {state.Email}: o convite aparece aqui sozinho. Se ele passou o código do escritório, digite abaixo e peça acesso. Você não precisa contratar nada: o plano é do escritório. Enquanto isso, dá para ver os certificados deste computador."),
        "vinculo_pendente" => new StateCard("wait",
            $"Seu pedido de acesso ao escritório {state.OfficeName} aguarda aprovação",
            "Um administrador do escritório precisa aprovar o pedido. Pode deixar esta janela aberta: o aplicativo confere sozinho e entra assim que for aprovado."),
        "computador_pendente" => new StateCard("wait", "Seu acesso foi autorizado",
            $"Este computador ({state.ComputerName}) ainda precisa de aprovação de um administrador" +
            $"{(string.IsNullOrWhiteSpace(state.OfficeName) ? "" : " do escritório " + state.OfficeName)}. " +
            "Avise o administrador; o aplicativo confere sozinho e entra assim que ele aprovar."),
        "mfa_obrigatorio" => new StateCard("info", "O seu escritório agora exige o MFA",
            "Para continuar, entre de novo e cadastre o aplicativo autenticador no celular. Leva um minuto."),
        "computador_revogado" => new StateCard("error", "Computador revogado", ForLogin("computador_revogado")),
        "computador_de_outro_escritorio" => new StateCard("error", "Computador de outro escritório",
            ForLogin("computador_de_outro_escritorio")),
        "pessoa_desativada" => new StateCard("error", "Acesso desativado", ForLogin("pessoa_desativada")),
        _ => new StateCard("error", "Não foi possível continuar",
            $"Estado desconhecido da conta ({state.State}). Atualize o aplicativo."),
    };

    /// <summary>
    /// Texts for accepting an invite or joining an office by code. The fallback embeds the raw
    /// code, as in "Não foi possível concluir (xyz)."
    /// </summary>
    public static string ForInvite(string code) => code switch
    {
        "convite_nao_encontrado" => "Esse convite não existe mais ou é de outro e-mail.",
        "convite_expirado" => "Esse convite venceu. Peça um novo link ao administrador.",
        "ja_vinculado" => "Sua conta já pertence a um escritório.",
        "codigo_invalido" => "Código do escritório não encontrado. Confira com o administrador.",
        "muitas_requisicoes" => "Muitas tentativas seguidas. Espere um minuto.",
        _ => $"Não foi possível concluir ({code}).",
    };

    /// <summary>
    /// Texts for a run that could not start. "plano_vencido" maps to PlanExpired and
    /// "iat_fora_da_janela" maps to ClockProblem. The 24-month limit is only stated in the text,
    /// not checked here. Unknown codes read "Não foi possível iniciar (code)."
    /// </summary>
    public static string ForRun(string code) => code switch
    {
        "pasta_inacessivel" =>
            "A pasta das notas não existe ou não aceita gravação. " +
            "Escolha outra em Configurações, \"Abrir configurações do computador\".",
        "execucao_em_andamento" => "Já existe uma execução em andamento neste computador.",
        "plano_vencido" => PlanExpired,
        "empresa_desconhecida" => "Alguma empresa não está disponível. Atualize a lista e tente de novo.",
        "competencia_invalida" => "Competência inválida.",
        "periodo_invalido" => "A competência final precisa ser igual ou posterior à inicial.",
        "periodo_longo_demais" => "O período pode ter no máximo 24 competências (2 anos). Divida em dois pedidos.",
        "sessao_revogada" or "sessao_expirada" or "sessao_invalida" => "Sua sessão terminou. Entre de novo.",
        "computador_nao_aprovado" => "Este computador não está mais aprovado. Fale com o administrador do escritório.",
        "pessoa_desativada" => "Seu acesso foi desativado. Fale com o administrador.",
        "iat_fora_da_janela" => ClockProblem,
        _ => $"Não foi possível iniciar ({code}).",
    };

    /// <summary>"07/2025" for a single month, "09/2025 a 02/2026 (6 competências)" for a range.</summary>
    public static string PeriodText(IReadOnlyList<(int Year, int Month)> months)
        => months.Count == 1
            ? $"{months[0].Month:00}/{months[0].Year}"
            : $"{months[0].Month:00}/{months[0].Year} a {months[^1].Month:00}/{months[^1].Year} ({months.Count} competências)";

    /// <summary>
    /// Unlike the other mappers, returns lowercase clauses without a final period. An unknown code
    /// gets a fixed generic clause that does not include the code.
    /// </summary>
    public static string ForPeriodReport(string code) => code switch
    {
        "nem_todos_os_meses" => "não terminou todas as competências",
        "relatorio_aberto_no_excel" => "um relatório está aberto no Excel; feche e puxe de novo",
        "pasta_inacessivel" => "a pasta não aceita gravação",
        _ => "não foi possível gerar",
    };
}
