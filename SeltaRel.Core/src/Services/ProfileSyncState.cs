namespace SeltaRel.Core.Services;

/// <summary>State of profile synchronization.</summary>
public enum ProfileSyncState
{
    /// <summary>
    /// Idle is zero, so a default ProfileSyncState reads as Idle.
    /// </summary>
    Idle,
    Syncing,
    Pending,
    Synchronized,
    Error
}
