using S3FastBrowser.Core.Localization;

namespace S3FastBrowser.Core.Copilot;

/// <param name="Error">Category, so the caller can localize the message.</param>
/// <param name="Detail">Technical detail (HTTP status, transport error); null when not applicable.</param>
public sealed class CopilotException(CopilotError error, string? detail = null, Exception? inner = null)
    : Exception(Describe(error, detail), inner)
{
    /// <summary>
    /// The category is kept apart from the message so callers can branch on it without parsing
    /// localized text.
    /// </summary>
    public CopilotError Error { get; } = error;
    public string? Detail { get; } = detail;

    /// <summary>
    /// English: Length cap on echoed detail, so a long API message never fills a
    /// message box.
    /// Português: Teto de tamanho do detalhe repetido, para que uma mensagem longa
    /// da API nunca encha uma caixa de mensagem.
    /// </summary>
    private const int MaxDetail = 300;

    /// <summary>
    /// English: Localized message of the category; the detail (HTTP code or API
    /// message) is appended for bad requests and API errors.
    /// Português: Mensagem localizada da categoria; o detalhe (código HTTP ou
    /// mensagem da API) é acrescentado para pedidos inválidos e erros de API.
    /// </summary>
    public static string Describe(CopilotError error, string? detail = null) => error switch
    {
        CopilotError.NotConfigured => Loc.Get("copilot_err_not_configured"),
        CopilotError.Authentication => Loc.Get("copilot_err_auth"),
        CopilotError.NotFound => Loc.Get("copilot_err_not_found"),
        CopilotError.RateLimit => Loc.Get("copilot_err_rate_limit"),
        CopilotError.BadRequest => Loc.F("copilot_err_bad_request", Short(detail)),
        CopilotError.Api => Loc.F("copilot_err_api", Short(detail)),
        CopilotError.Connection => Loc.Get("copilot_err_connection"),
        CopilotError.Refusal => Loc.Get("copilot_err_refusal"),
        CopilotError.MaxTokens => Loc.Get("copilot_err_max_tokens"),
        _ => Loc.Get("copilot_err_invalid_answer"),
    };

    /// <summary>
    /// Line breaks become spaces so the detail stays on one line; a missing detail shows as "?" and
    /// never as blank.
    /// </summary>
    private static string Short(string? detail)
    {
        var text = (detail ?? string.Empty).ReplaceLineEndings(" ").Trim();
        if (text.Length == 0) return "?";
        // For example, a 500-character message keeps its first 300 characters followed by an
        // ellipsis.
        return text.Length <= MaxDetail ? text : text[..MaxDetail] + "…";
    }
}
