namespace SeltaRel.Core.Services;

/// <summary>Opens the native calendar UI with a prepared event.</summary>
public interface ICalendarService
{
    bool IsSupported { get; }

    Task<bool> AddAsync(CalendarEntry entry, CancellationToken cancellationToken = default);
}
