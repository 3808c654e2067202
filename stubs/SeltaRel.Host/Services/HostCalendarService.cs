// Stand-in for the MAUI BlazorWebView host: the Windows head's MauiCalendarService writes the event
// as an .ics file in the cache folder and opens it with the system's calendar app; here the file is
// written to the host's cache folder and its path goes to the host's log.
using SeltaRel.Core.Services;

namespace SeltaRel.Host.Services;

/// <summary><see cref="ICalendarService"/> as an .ics file made by <see cref="SportsCalendar"/>.</summary>
public sealed class HostCalendarService(string cacheDirectory, ILogger<HostCalendarService> logger) : ICalendarService
{
    public bool IsSupported => true;

    public async Task<bool> AddAsync(CalendarEntry entry, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(cacheDirectory, SportsCalendar.FileName(entry));
        Directory.CreateDirectory(cacheDirectory);
        await File.WriteAllTextAsync(path, SportsCalendar.ToIcs(entry), cancellationToken);
        logger.LogInformation("Evento de calendario: {Path}", path);
        return true;
    }
}
