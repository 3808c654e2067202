namespace SeltaRel.Core.Services;

/// <summary>State of the stored subscriber code.</summary>
public enum SubscriberCodeStatus
{
    /// <summary>
    /// The names and order match AccountStatus, so same-named members share numeric values.
    /// </summary>
    Missing,
    Active,
    Expired,
    Rejected
}
