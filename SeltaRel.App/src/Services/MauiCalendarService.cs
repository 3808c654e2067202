using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="ICalendarService"/> for Windows: the event is written as an .ics file in the cache
/// folder and opened with the system's handler for calendar files, which offers to add it. False
/// when no application handles .ics files.
/// </summary>
public sealed class MauiCalendarService : ICalendarService
{
	public bool IsSupported => true;

	public async Task<bool> AddAsync(CalendarEntry entry, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		try
		{
			var path = Path.Combine(FileSystem.Current.CacheDirectory, SportsCalendar.FileName(entry));
			await File.WriteAllTextAsync(path, SportsCalendar.ToIcs(entry), cancellationToken);
			return await Launcher.Default.OpenAsync(
				new OpenFileRequest(entry.Title, new ReadOnlyFile(path, "text/calendar")));
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return false;
		}
	}
}
