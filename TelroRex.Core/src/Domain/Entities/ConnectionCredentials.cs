namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// Credentials the connect API hands out for one session; it mirrors the API's connection reply,
/// with one block per protocol that stays null when the reply omits it.
/// </summary>
public sealed record ConnectionCredentials
{
    /// <summary>
    /// When the credentials stop being accepted (UTC).
    /// </summary>
    public required DateTime ExpiresAt { get; init; }

    /// <summary>
    /// Legacy VLESS block, used when no SRSP block is given.
    /// </summary>
    public VlessCredentials? Vless { get; init; }

    /// <summary>
    /// Native SRSP block.
    /// </summary>
    public SrspCredentials? Srsp { get; init; }

    /// <summary>
    /// Checks that the credentials have not expired.
    /// </summary>
    public bool IsValid() => DateTime.UtcNow < ExpiresAt;
}
