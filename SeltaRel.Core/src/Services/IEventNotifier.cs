/*
 * Reminder contract: a caller can check IsSupported and EnsurePermissionAsync, then schedule or
 * cancel notifications by a caller-chosen integer id.
 */
namespace SeltaRel.Core.Services;

/// <summary>Schedules and cancels event reminder notifications.</summary>
public interface IEventNotifier
{
    bool IsSupported { get; }

    Task<bool> EnsurePermissionAsync(CancellationToken cancellationToken = default);

    Task ScheduleAsync(
        int notificationId,
        string title,
        string body,
        DateTimeOffset when,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes only the id, so callers must keep the id passed to ScheduleAsync.
    /// </summary>
    Task CancelAsync(int notificationId, CancellationToken cancellationToken = default);
}
