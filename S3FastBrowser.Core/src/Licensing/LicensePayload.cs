namespace S3FastBrowser.Core.Licensing;

/// <summary>
/// Payload da chave assinada: identificador, produto, titular, e-mail, se é de produção e as datas de emissão e expiração.
/// </summary>
public sealed record LicensePayload(
    string Id,
    string Product,
    string Holder,
    string Email,
    bool Live,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>A chave é de trial (id com prefixo <c>TRIAL-</c>).</summary>
    public bool IsTrial => Id.StartsWith("TRIAL-", StringComparison.Ordinal);

    /// <summary>A chave foi emitida para a Suite.</summary>
    public bool IsSuite => Product == LicenseKey.SuiteProduct;
}
