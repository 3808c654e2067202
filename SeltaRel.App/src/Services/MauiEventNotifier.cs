using System.Globalization;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;
using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="IEventNotifier"/> as Windows scheduled toasts. Windows keeps the schedule itself, so
/// a reminder still shows after the app was closed or restarted; the toast's tag is the
/// notification id, which is how <see cref="CancelAsync"/> finds it again.
/// </summary>
public sealed class MauiEventNotifier : IEventNotifier
{
	private const string Group = "reminders";

	public bool IsSupported => true;

	/// <summary>True unless the user or a policy turned this app's notifications off.</summary>
	public Task<bool> EnsurePermissionAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		return Task.FromResult(
			ToastNotificationManagerCompat.CreateToastNotifier().Setting == NotificationSetting.Enabled);
	}

	public Task ScheduleAsync(
		int notificationId,
		string title,
		string body,
		DateTimeOffset when,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// A second schedule for the same id replaces the first.
		Unschedule(Tag(notificationId));
		new ToastContentBuilder()
			.AddText(title)
			.AddText(body)
			.Schedule(when, toast =>
			{
				toast.Tag = Tag(notificationId);
				toast.Group = Group;
			});
		return Task.CompletedTask;
	}

	public Task CancelAsync(int notificationId, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		Unschedule(Tag(notificationId));
		return Task.CompletedTask;
	}

	private static void Unschedule(string tag)
	{
		var notifier = ToastNotificationManagerCompat.CreateToastNotifier();
		foreach (var scheduled in notifier.GetScheduledToastNotifications())
		{
			if (scheduled.Tag == tag && scheduled.Group == Group)
			{
				notifier.RemoveFromSchedule(scheduled);
			}
		}
	}

	private static string Tag(int notificationId) => notificationId.ToString(CultureInfo.InvariantCulture);
}
