using System.Text;
using System.Text.Json;

namespace S3FastBrowser.Core.Copilot;

/// <summary>
/// A generated query plus a short explanation of what it does and why
/// (<see cref="Copilot.SqlCopilot.AskAsync"/>).
/// </summary>
public sealed record SqlCopilotAnswer(string Sql, string Explanation);

/// <summary>
/// Companion feature: turns a natural-language request (or a failed query) into
/// ready-to-run DuckDB SQL.
/// </summary>
public static class SqlCopilot
{
    /// <summary>
    /// Caps parse attempts at 64 braces so a long reply full of braces cannot cost quadratic work.
    /// </summary>
    private const int MaxCandidates = 64;

    /// <summary>
    /// Asks the copilot for a query that answers the question, or repairs the failed
    /// one when a failure is given, and reads the answer.
    /// </summary>
    public static async Task<SqlCopilotAnswer> AskAsync(
        ICopilotClient client, SqlCopilotContext context, string currentSql, string question,
        string language, SqlCopilotFailure? failure, CancellationToken ct)
    {
        var prompt = SqlCopilotPrompt.Build(context, currentSql, question, language, failure);
        // The raw answer is parsed here, so a malformed reply surfaces as InvalidAnswer to the
        // caller.
        return ParseAnswer(await client.AskJsonAsync(prompt, ct).ConfigureAwait(false));
    }

    /// One minimal request against the endpoint that will serve the consults - a
    /// rejected key and an unreachable endpoint fail here. Any SQL in the answer is discarded.
    public static async Task TestAsync(ICopilotClient client, CancellationToken ct)
        => await client.AskJsonAsync(SqlCopilotPrompt.Test(), ct).ConfigureAwait(false);

    /// <summary>
    /// Reads the consult's answer: a JSON object carrying <c>sql</c> and
    /// <c>explanation</c> fields.
    /// </summary>
    public static SqlCopilotAnswer ParseAnswer(string text)
    {
        // models sometimes wrap the object in prose or a markdown fence - scan
        // from every opening brace (capped), so an object that is rejected is
        // followed by the next candidate instead of ending the attempt.
        // Português: modelos às vezes envolvem o objeto em prosa ou cerca markdown -
        // varre todo brace de abertura (capado), então um objeto rejeitado é
        // seguido pelo próximo candidato em vez de encerrar a tentativa.
        if (!string.IsNullOrWhiteSpace(text))
        {
            var start = 0;
            // start is advanced past each brace tried, so nested or repeated braces are each tried
            // once, in order.
            for (var candidates = 0;
                 (start = text.IndexOf('{', start)) >= 0 && candidates < MaxCandidates;
                 start++, candidates++)
            {
                if (TryRead(text.AsSpan(start), out var answer)) return answer;
            }
        }
        throw new CopilotException(CopilotError.InvalidAnswer);
    }

    private static bool TryRead(ReadOnlySpan<char> text, out SqlCopilotAnswer? answer)
    {
        answer = null;
        try
        {
            // ParseValue reads only the first JSON value, so prose after the
            // object does not fail the parse.
            // Português: O ParseValue lê só o primeiro valor JSON, então prosa
            // depois do objeto não faz o parse falhar.
            var utf8 = Encoding.UTF8.GetBytes(text.ToString());
            // Default reader options reject comments and trailing commas, so such an object counts
            // as a failed candidate.
            var reader = new Utf8JsonReader(utf8, new JsonReaderOptions());
            // Parsing stops after the first value, but a truncated object still throws and moves
            // on to the next brace.
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            // English: A missing explanation is read as empty.
            // Português: Uma explanation ausente é lida como vazia.
            if (!root.TryGetProperty("sql", out var sqlEl) || sqlEl.ValueKind != JsonValueKind.String) return false;
            var sql = StripFence(sqlEl.GetString());
            // An sql that is empty, or holds only a fence, rejects the candidate.
            if (sql.Length == 0) return false;

            string? explanation = root.TryGetProperty("explanation", out var expEl) && expEl.ValueKind == JsonValueKind.String
                ? expEl.GetString()
                : null;

            answer = new SqlCopilotAnswer(sql, (explanation ?? string.Empty).Trim());
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Models sometimes wrap even the JSON sql value in a fence.
    /// </summary>
    private static string StripFence(string? sql)
    {
        var trimmed = (sql ?? string.Empty).Trim();
        // The length check means a bare "```" is not treated as both opening and closing fence.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal) ||
            !trimmed.EndsWith("```", StringComparison.Ordinal) || trimmed.Length < 6)
            return trimmed;
        var firstNewline = trimmed.IndexOf('\n');
        return firstNewline < 0
            ? trimmed.Trim('`').Trim()
            : trimmed[(firstNewline + 1)..^3].Trim();
    }
}
