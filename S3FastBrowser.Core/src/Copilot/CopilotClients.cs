using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Copilot;

/// <summary>
/// English: Pairs <see cref="CopilotSettings.Provider"/> with a client. The two
/// wire protocols are different enough to justify separate implementations; the
/// factory keeps that out of the ViewModel. A <see cref="CopilotException"/>
/// with <see cref="CopilotError.NotConfigured"/> is thrown when there is nothing
/// to connect to.
///
/// English: Every client gets its own <see cref="HttpClient"/>, which the client
/// disposes together with itself.
///
/// Português: Conecta <see cref="CopilotSettings.Provider"/> a um cliente.
/// Os dois protocolos de rede são diferentes demais para uma implementação só; a
/// fábrica mantém isso fora do ViewModel. Lança
/// <see cref="CopilotException"/> com <see cref="CopilotError.NotConfigured"/> quando
/// não há nada a que se conectar. Cada cliente recebe sua própria
/// <see cref="HttpClient"/>, que o cliente descarta junto consigo.
/// </summary>
public static class CopilotClients
{
    /// <summary>
    /// English: Deadline of a single consult.
    /// Português: Prazo de uma única consulta.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <exception cref="CopilotException">
    /// Nothing is configured, or the endpoint is not an absolute http(s) URL.
    /// </exception>
    public static ICopilotClient Create(TransferSettings settings, HttpMessageHandler? handler = null)
    {
        // Validation happens before any handler or HttpClient is created, so a failure here leaves
        // nothing to dispose.
        var copilot = settings.Copilot;
        if (!copilot.IsConfigured) throw new CopilotException(CopilotError.NotConfigured);

        var baseUrl = copilot.EffectiveBaseUrl;
        // A relative URL, or a scheme such as file or ftp, is reported as a connection error.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new CopilotException(CopilotError.Connection);
        }

        // English: Copilot resolves its proxy from the settings and keeps no cookies.
        // Português: O Copilot resolve o proxy a partir dos ajustes e não guarda cookies.
        try { handler ??= new SocketsHttpHandler { Proxy = ProxyConfig.Build(settings), UseProxy = true, UseCookies = false }; }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException)
        {
            throw new CopilotException(CopilotError.Connection, inner: ex);
        }

        // The HttpClient passed in is owned by the new client. The Anthropic one has no HttpClient
        // timeout because the SDK applies Timeout per attempt, so retries are not cut short; the
        // other client relies on HttpClient.Timeout.
        return copilot.Provider == CopilotProvider.Anthropic
            ? new AnthropicCopilotClient(
                new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan },
                baseUrl, copilot.ApiKey.Trim(), copilot.EffectiveModel, Timeout)
            : new OpenAiCompatibleCopilotClient(new HttpClient(handler) { Timeout = Timeout },
                baseUrl, copilot.EffectiveModel, copilot.ApiKey);
    }
}
