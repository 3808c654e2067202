using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// The Windows app's side of <see cref="CrashReportOutbox"/>: failures are kept in the app data
/// folder and sent to the sync server on a later start. Static, because the WinUI application
/// attaches it before the MAUI app and its services exist.
/// </summary>
public static class AppCrashReporting
{
	private const string Platform = "windows";

	/// <summary>Records the process's unhandled exceptions and unobserved task failures.</summary>
	public static void Attach()
	{
		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
		{
			if (args.ExceptionObject is Exception exception)
			{
				Record(exception, "AppDomain.UnhandledException");
			}
		};
		TaskScheduler.UnobservedTaskException += (_, args) =>
			Record(args.Exception, "TaskScheduler.UnobservedTaskException");
	}

	/// <summary>Never throws: a failure while recording a failure is dropped.</summary>
	public static void Record(Exception exception, string context)
	{
		try
		{
			CrashReportOutbox.Record(
				FileSystem.Current.AppDataDirectory, Platform, AppInfo.Current.VersionString, exception, context);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Sends what earlier runs recorded, off the calling thread. Without a server address the
	/// reports stay where they are.
	/// </summary>
	public static void UploadPendingInBackground(string? syncApiBaseUrl)
	{
		if (string.IsNullOrWhiteSpace(syncApiBaseUrl))
		{
			return;
		}
		_ = Task.Run(async () =>
		{
			try
			{
				using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
				await CrashReportOutbox.UploadPendingAsync(FileSystem.Current.AppDataDirectory, syncApiBaseUrl, http);
			}
			catch
			{
			}
		});
	}
}
