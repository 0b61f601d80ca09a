using System.Text.Json.Serialization;

namespace S3FastBrowser.Core.Models;

/// <summary>SQL copilot settings: the provider, its model and endpoint, and what may be sent.</summary>
public sealed class CopilotSettings
{
    public CopilotProvider Provider { get; set; } = CopilotProvider.Anthropic;
    /// <summary>Model name; null means <see cref="DefaultModel"/> of the provider.</summary>
    public string? Model { get; set; }
    /// <summary>API base URL; null means <see cref="DefaultBaseUrl"/> of the provider.</summary>
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public bool SendSampleRows { get; set; }
    /// <summary>The <see cref="DisclosureSignature"/> the user last accepted, or null.</summary>
    public string? AcceptedDisclosure { get; set; }

    /// <summary>Changes whenever the provider, the base URL or the sample-row setting changes.</summary>
    [JsonIgnore]
    public string DisclosureSignature => $"{Provider}|{EffectiveBaseUrl}|{SendSampleRows}";

    [JsonIgnore]
    public string EffectiveModel => string.IsNullOrWhiteSpace(Model) ? DefaultModel(Provider) : Model.Trim();

    [JsonIgnore]
    public string EffectiveBaseUrl => string.IsNullOrWhiteSpace(BaseUrl) ? DefaultBaseUrl(Provider) : BaseUrl.Trim();

    /// <summary>A model and endpoint are set, and a key where the provider needs one (Ollama does not).</summary>
    [JsonIgnore]
    public bool IsConfigured =>
        EffectiveModel.Length > 0 && EffectiveBaseUrl.Length > 0 &&
        (Provider == CopilotProvider.Ollama || !string.IsNullOrWhiteSpace(ApiKey));

    public CopilotSettings Clone() => (CopilotSettings)MemberwiseClone();

    /// <summary>The provider's display name; the enum members are named after the products.</summary>
    public static string ProviderName(CopilotProvider provider) => provider.ToString();

    public static string DefaultModel(CopilotProvider provider) => provider switch
    {
        CopilotProvider.Anthropic => "claude-sonnet-4-5",
        CopilotProvider.OpenAI => "gpt-4.1",
        CopilotProvider.Ollama => "llama3.1",
        _ => string.Empty,
    };

    public static string DefaultBaseUrl(CopilotProvider provider) => provider switch
    {
        CopilotProvider.Anthropic => "https://api.anthropic.com",
        CopilotProvider.OpenAI => "https://api.openai.com/v1",
        CopilotProvider.Ollama => "http://localhost:11434/v1",
        _ => string.Empty,
    };
}
