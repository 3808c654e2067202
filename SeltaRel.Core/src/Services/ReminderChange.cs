namespace SeltaRel.Core.Services;

/// <summary>Outcome of adding or removing a reminder.</summary>
public enum ReminderChange
{
    /// <summary>
    /// Added is zero, so a default ReminderChange reads as success. Always set the outcome
    /// explicitly.
    /// </summary>
    Added,
    Removed,
    NotSupported,
    PermissionDenied,
    TooLate,
    Failed
}
