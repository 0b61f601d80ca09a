using Anthropic;
using Anthropic.Core;
using Anthropic.Exceptions;
using Anthropic.Models.Beta;
using Anthropic.Models.Beta.Messages;

namespace S3FastBrowser.Core.Copilot;

/// <summary>
/// English: Copilot client over the official Anthropic SDK. Structured output
/// goes through the beta <c>output_config</c>. The client owns the supplied
/// <see cref="HttpClient"/> and disposes it together with the SDK client; the
/// caller's options set the request deadline and the retries.
///
/// Português: Cliente do Copilot sobre o SDK oficial da Anthropic. A saída
/// estruturada passa pelo <c>output_config</c> beta. O cliente é dono da
/// <see cref="HttpClient"/> recebida e a descarta junto com o cliente do SDK;
/// as opções recebidas definem o prazo da requisição e as retentativas.
/// </summary>
public sealed class AnthropicCopilotClient : ICopilotClient, IDisposable
{
    /// <summary>
    /// English: Upper output bound of a consult.
    /// Português: Limite superior de saída de uma consulta.
    /// </summary>
    public const int MaxTokens = 16_000;

    /// <summary>
    /// Owns both this client and the HttpClient; Dispose releases them together.
    /// </summary>
    private readonly AnthropicClient _client;
    private readonly HttpClient _http;
    private readonly string _model;

    public AnthropicCopilotClient(
        HttpClient http,
        string baseUrl,
        string apiKey,
        string model,
        TimeSpan? timeout = null,
        int? maxRetries = null)
    {
        _http = http;
        _model = model;
        // The SDK enforces the deadline and retries; the factory passes an HttpClient with an
        // infinite timeout so its own timeout does not cut in first.
        _client = new AnthropicClient
        {
            ApiKey = apiKey,
            BaseUrl = baseUrl,
            HttpClient = http,
            Timeout = timeout ?? ClientOptions.DefaultTimeout,
            MaxRetries = maxRetries ?? ClientOptions.DefaultMaxRetries,
        };
    }

    internal static MessageCreateParams BuildParams(string model, CopilotPrompt prompt) => new()
    {
        Model = model,
        MaxTokens = MaxTokens,
        System = prompt.System,
        Messages = [new BetaUserMessageParam { Content = prompt.User }],
        OutputConfig = new()
        {
            Effort = Anthropic.Models.Beta.Messages.Effort.Low,
            Format = new BetaJsonOutputFormat { Schema = prompt.Schema },
        },
        // English: Structured output is a beta feature, so the request names it.
        // Português: A saída estruturada é um recurso beta, então o pedido o nomeia.
        Betas = [AnthropicBeta.StructuredOutputs2025_11_13],
        Fallbacks = new Default(),
    };

    internal static string ReadAnswer(BetaMessage message)
    {
        // The stop reason is checked before the text is read, so a clipped or refused answer
        // reports its cause instead of a parse error.
        ThrowIfIncomplete(message.StopReason?.Raw());

        var text = new List<string>();
        foreach (var block in message.Content)
        {
            // Only text blocks are kept; any other block type is skipped.
            if (block.TryPickText(out var piece)) text.Add(piece.Text);
        }

        var answer = string.Concat(text);
        // Whitespace-only text counts as no answer.
        if (string.IsNullOrWhiteSpace(answer)) throw new CopilotException(CopilotError.InvalidAnswer);
        return answer;
    }

    internal static void ThrowIfIncomplete(string? stopReason)
    {
        // Any other stop reason, and a null one, is accepted as complete.
        switch (stopReason)
        {
            case "refusal":
                throw new CopilotException(CopilotError.Refusal);
            case "max_tokens":
            case "model_context_window_exceeded":
                throw new CopilotException(CopilotError.MaxTokens);
        }
    }

    public async Task<string> AskJsonAsync(CopilotPrompt prompt, CancellationToken ct)
    {
        BetaMessage message;
        try
        {
            message = await _client.Beta.Messages.Create(BuildParams(_model, prompt), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (AnthropicUnauthorizedException ex)
        {
            throw new CopilotException(CopilotError.Authentication, inner: ex);
        }
        catch (AnthropicForbiddenException ex)
        {
            throw new CopilotException(CopilotError.Authentication, inner: ex);
        }
        catch (AnthropicNotFoundException ex)
        {
            throw new CopilotException(CopilotError.NotFound, inner: ex);
        }
        catch (AnthropicRateLimitException ex)
        {
            throw new CopilotException(CopilotError.RateLimit, inner: ex);
        }
        // English: A 400 is a request the API rejected (a schema keyword it does
        // not accept, for instance), so its message is passed on rather than a
        // vague API error.
        // Português: Um 400 é um pedido que a API recusou (um keyword de schema
        // que ela não aceita, por exemplo), então sua mensagem é repassada em vez
        // de um erro vago de API.
        catch (AnthropicBadRequestException ex)
        {
            throw new CopilotException(CopilotError.BadRequest, detail: ex.ApiMessage ?? ex.Message, inner: ex);
        }
        catch (Anthropic4xxException ex)
        {
            throw new CopilotException(CopilotError.BadRequest, detail: ex.ApiMessage ?? ex.Message, inner: ex);
        }
        catch (AnthropicApiException ex)
        {
            // The status code becomes the detail that Describe shows.
            throw new CopilotException(CopilotError.Api, ((int)ex.StatusCode).ToString(), ex);
        }
        catch (AnthropicIOException ex)
        {
            throw new CopilotException(CopilotError.Connection, inner: ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new CopilotException(CopilotError.Connection, inner: ex);
        }
        catch (AnthropicException ex)
        {
            throw new CopilotException(CopilotError.InvalidAnswer, inner: ex);
        }

        return ReadAnswer(message);
    }

    /// <summary>
    /// English: Releases the SDK client and the owned <see cref="HttpClient"/>.
    /// Português: Libera o cliente do SDK e a <see cref="HttpClient"/> possuída.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
        _http.Dispose();
    }
}
