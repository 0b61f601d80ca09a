/*
 * Shared enumerations for the storage backend kind, the type of a listed item, S3 and Azure
 * authentication modes, proxy modes and assistant providers.
 */
namespace S3FastBrowser.Core.Models;

public enum ProviderKind
{
    Local,
    S3,
    AzureBlob,
}

public enum StorageItemType
{
    Container,
    Directory,
    File,
}

public enum S3AuthMode { AccessKeys, Profile, Environment }

/// <summary>How an Azure Blob profile authenticates.</summary>
public enum AzureAuthMode { ConnectionString, AccountKey, SasUrl, EntraId }

public enum ProxyMode { System, None, Manual }

public enum CopilotProvider { Anthropic, OpenAI, Ollama }
