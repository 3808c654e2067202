// Stand-in for the MAUI BlazorWebView host: the Windows head's MauiEventNotifier schedules Windows
// toasts; here a reminder fires at its time as a line in the host's log. The schedule is kept in
// memory, so a restart of the host drops it (EventReminderService keeps the reminder list itself).
using SeltaRel.Core.Services;

namespace SeltaRel.Host.Services;

/// <summary><see cref="IEventNotifier"/> as log lines at the scheduled time, found again by notification id.</summary>
public sealed class HostEventNotifier(ILogger<HostEventNotifier> logger, TimeProvider time) : IEventNotifier
{
    private readonly Dictionary<int, CancellationTokenSource> _scheduled = new();

    public bool IsSupported => true;

    public Task<bool> EnsurePermissionAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task ScheduleAsync(int notificationId, string title, string body, DateTimeOffset when, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scheduled = new CancellationTokenSource();
        lock (_scheduled)
        {
            // A second schedule for the same id replaces the first.
            if (_scheduled.Remove(notificationId, out var previous))
                previous.Cancel();
            _scheduled[notificationId] = scheduled;
        }
        _ = FireAsync(notificationId, title, body, when, scheduled);
        return Task.CompletedTask;
    }

    public Task CancelAsync(int notificationId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_scheduled)
        {
            if (_scheduled.Remove(notificationId, out var scheduled))
                scheduled.Cancel();
        }
        return Task.CompletedTask;
    }

    private async Task FireAsync(int notificationId, string title, string body, DateTimeOffset when, CancellationTokenSource scheduled)
    {
        var delay = when - time.GetUtcNow();
        try
        {
            await Task.Delay(delay > TimeSpan.Zero ? delay : TimeSpan.Zero, time, scheduled.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        lock (_scheduled)
        {
            // Replaced or cancelled just as the delay ran out.
            if (!_scheduled.TryGetValue(notificationId, out var current) || current != scheduled)
                return;
            _scheduled.Remove(notificationId);
        }
        logger.LogInformation("Recordatorio: {Title} · {Body}", title, body);
    }
}
