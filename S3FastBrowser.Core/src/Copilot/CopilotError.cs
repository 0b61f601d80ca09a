namespace S3FastBrowser.Core.Copilot;

/// <summary>Category of a <see cref="CopilotException"/>; the caller localizes it.</summary>
public enum CopilotError
{
    NotConfigured,
    Authentication,
    NotFound,
    RateLimit,
    BadRequest,
    Api,
    Connection,
    Refusal,
    MaxTokens,
    InvalidAnswer,
}
