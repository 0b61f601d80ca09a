using System.Text.Json;

namespace S3FastBrowser.Core.Copilot;

/// <summary>
/// Provider-neutral request: adapters translate it into their own wire format
/// (Anthropic Messages / OpenAI chat) so the UI and the SQL builders never
/// know which protocol is in use.
/// </summary>
public sealed record CopilotPrompt(
    string System,
    string User,
    // JSON schema of the expected answer; the Anthropic adapter sends it as
    // the structured output format.
    IReadOnlyDictionary<string, JsonElement> Schema);
