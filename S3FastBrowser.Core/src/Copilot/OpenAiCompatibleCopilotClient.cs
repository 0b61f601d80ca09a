using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace S3FastBrowser.Core.Copilot;

/// <summary>
/// Copilot over any OpenAI-compatible chat-completions endpoint (Ollama, OpenAI).
/// The answer is requested as a JSON object through response_format json_object.
/// </summary>
public sealed class OpenAiCompatibleCopilotClient(HttpClient http, string baseUrl, string model, string apiKey) : ICopilotClient, IDisposable
{
    private readonly HttpClient _http = http;
    private readonly string _baseUrl = baseUrl;
    private readonly string _model = model;
    private readonly string _apiKey = apiKey;

    /// <summary>
    /// Disposes the HttpClient, which the factory hands over to this client.
    /// </summary>
    public void Dispose() => _http.Dispose();

    internal static string BuildBody(string model, CopilotPrompt prompt)
    {
        // The anonymous type's property names are serialized as they stand, so they must match the
        // wire field names exactly.
        var payload = new
        {
            model,
            messages = new object[]
            {
                new { role = "system", content = prompt.System },
                new { role = "user", content = prompt.User },
            },
            response_format = new { type = "json_object" },
            stream = false,
        };
        return JsonSerializer.Serialize(payload);
    }

    public async Task<string> AskJsonAsync(CopilotPrompt prompt, CancellationToken ct)
    {
        // The trailing slash is removed first, so a base URL with or without "/" gives a
        // single-slash path.
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(BuildBody(_model, prompt), Encoding.UTF8, "application/json"),
        };
        // An empty key sends no Authorization header, which lets endpoints that need no key be
        // used.
        if (!string.IsNullOrWhiteSpace(_apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey.Trim());

        HttpStatusCode status;
        string body;
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            status = response.StatusCode;
            // The body is read inside the try, so a transport failure while reading is also
            // reported as Connection.
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new CopilotException(CopilotError.Connection, inner: ex);
        }

        // Any 1xx, 3xx or non-2xx status goes through FromStatus; only 5xx and other non-4xx codes
        // become Api errors.
        if ((int)status is < 200 or > 299)
            throw FromStatus(status, body);

        return ReadAnswer(body);
    }

    /// <summary>
    /// English: Maps a failed status to its category; the 4xx family keeps the API's
    /// own message when the body carries one.
    /// Português: Mapeia um status de falha para sua categoria; a família 4xx mantém
    /// a mensagem da própria API quando o corpo traz uma.
    /// </summary>
    private static CopilotException FromStatus(HttpStatusCode status, string body)
    {
        // 401 and 403 share the Authentication category.
        if ((int)status >= 400 && (int)status <= 499)
        {
            return status switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new CopilotException(CopilotError.Authentication),
                HttpStatusCode.NotFound => new CopilotException(CopilotError.NotFound),
                HttpStatusCode.TooManyRequests => new CopilotException(CopilotError.RateLimit),
                _ => new CopilotException(CopilotError.BadRequest, ErrorMessage(body) ?? ((int)status).ToString()),
            };
        }
        return new CopilotException(CopilotError.Api, ((int)status).ToString());
    }

    /// <summary>
    /// English: The message of the body's <c>error</c> field (a string, or an object
    /// with <c>message</c>), or null when there is none.
    /// Português: A mensagem do campo <c>error</c> do corpo (uma string, ou um objeto
    /// com <c>message</c>), ou null quando não há.
    /// </summary>
    private static string? ErrorMessage(string body)
    {
        // 64 KB comfortably covers an error object while keeping the largest
        // pre-parse allocation bounded.
        // Português: 64 KB cobre com folga um objeto de erro e mantém a maior
        // alocação anterior ao parse limitada.
        if (body.Length > MaxErrorBody) return null;
        // Only JsonException is caught; the bodies reaching here are at most MaxErrorBody
        // characters long.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("error", out var error))
                return null;
            if (error.ValueKind == JsonValueKind.String) return error.GetString();
            return error.ValueKind == JsonValueKind.Object &&
                   error.TryGetProperty("message", out var message) &&
                   message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    private const int MaxErrorBody = 64 * 1024;

    internal static string ReadAnswer(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A missing choices array, an empty one, or a value that is not an array throws and is
            // mapped to InvalidAnswer below.
            var choice = doc.RootElement.GetProperty("choices")[0];
            // English: The finish reason is checked before the content lookup on
            // purpose: a clipped answer usually carries no text, and "ask for less"
            // is the fix for it.
            // Português: O motivo de término é verificado antes da busca do conteúdo
            // de propósito: uma resposta cortada costuma vir sem texto algum, e
            // "peça menos" é o conserto.
            if (choice.TryGetProperty("finish_reason", out var reason) &&
                reason.ValueKind == JsonValueKind.String)
            {
                if (reason.GetString() == "length") throw new CopilotException(CopilotError.MaxTokens);
                if (reason.GetString() == "content_filter") throw new CopilotException(CopilotError.Refusal);
            }
            var message = choice.GetProperty("message");
            // A non-empty refusal string wins over any content present.
            if (message.TryGetProperty("refusal", out var refusal) && refusal.ValueKind == JsonValueKind.String)
            {
                var text = refusal.GetString();
                if (!string.IsNullOrEmpty(text)) throw new CopilotException(CopilotError.Refusal);
            }

            var content = message.GetProperty("content");
            // Content that is null or not a string, as some endpoints send, counts as no answer.
            var answer = content.ValueKind == JsonValueKind.String ? content.GetString() : null;
            return string.IsNullOrWhiteSpace(answer) ? throw new CopilotException(CopilotError.InvalidAnswer) : answer;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            throw new CopilotException(CopilotError.InvalidAnswer, inner: ex);
        }
    }
}
