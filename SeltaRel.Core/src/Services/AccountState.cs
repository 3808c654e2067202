namespace SeltaRel.Core.Services;

/// <summary>
/// Represents a playback account.
/// </summary>
public sealed record AccountState(
    string Username,
    string DisplayName,
    DateTimeOffset? ExpiresAt,
    int MaxConnections,
    AccountStatus Status)
{
    /// <summary>
    /// Only Active counts. ExpiresAt is not checked, so a past expiry stays usable while Status is
    /// Active.
    /// </summary>
    public bool IsUsable => Status == AccountStatus.Active;
}
