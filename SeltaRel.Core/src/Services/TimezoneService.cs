/*
 * Resolves the time zone used for offsets and conversions. An AsyncLocal override set by
 * UseTimeZone takes precedence over the instance default. Disposing the returned scope restores
 * the previous override, so nested scopes must be disposed in reverse order.
 */
namespace SeltaRel.Core.Services;

public sealed class TimezoneService
{
    /// <summary>
    /// Static, so one override covers every instance in the same async flow; values set inside
    /// awaited child tasks don't flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<TimeZoneInfo?> AmbientZone = new();
    private readonly TimeZoneInfo _defaultTimeZone;

    public TimeZoneInfo TimeZone => AmbientZone.Value ?? _defaultTimeZone;
    /// <summary>
    /// Reads only the override, so it is "local" whenever no scope is active, whatever the instance
    /// default is.
    /// </summary>
    public static string CurrentKey => AmbientZone.Value?.Id ?? "local";

    public TimezoneService() : this(TimeZoneInfo.Local) { }
    public TimezoneService(TimeZoneInfo timeZone) => _defaultTimeZone = timeZone;

    public static IDisposable UseTimeZone(TimeZoneInfo zone)
    {
        var previous = AmbientZone.Value;
        AmbientZone.Value = zone;
        return new AmbientScope(previous);
    }

    public TimeSpan Offset => TimeZone.GetUtcOffset(DateTimeOffset.Now);
    public string OffsetLabel => FormatOffset(Offset);

    public DateTimeOffset ToLocal(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, TimeZone);

    public static string FormatOffset(TimeSpan offset, bool explicitPlusSign = false)
    {
        var sign = offset < TimeSpan.Zero ? "-" : explicitPlusSign ? "+" : string.Empty;
        var absolute = offset.Duration();
        // E.g. an offset of -5:30 gives "UTC-5:30", while +2 gives "UTC2" unless explicitPlusSign
        // is set.
        var label = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"UTC{sign}{(int)absolute.TotalHours}");
        return absolute.Minutes == 0 ? label : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{label}:{absolute.Minutes:00}");
    }

    private sealed class AmbientScope(TimeZoneInfo? previous) : IDisposable
    {
        public void Dispose() => AmbientZone.Value = previous;
    }
}
