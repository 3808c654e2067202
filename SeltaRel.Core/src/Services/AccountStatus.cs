namespace SeltaRel.Core.Services;

/// <summary>Lifecycle state of the linked subscriber account.</summary>
public enum AccountStatus
{
    /// <summary>
    /// Missing is zero, so a default AccountStatus means no account. The names and order match
    /// SubscriberCodeStatus, so same-named members share numeric values.
    /// </summary>
    Missing,
    Active,
    Expired,
    Rejected
}
