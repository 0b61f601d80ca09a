namespace S3FastBrowser.Core.Copilot;

/// <summary>
/// Provider-neutral copilot client: sends one <see cref="CopilotPrompt"/> and returns the answer's
/// JSON text. Failures are reported as <see cref="CopilotException"/>.
/// </summary>
public interface ICopilotClient : IDisposable
{
    Task<string> AskJsonAsync(CopilotPrompt prompt, CancellationToken ct);
}
