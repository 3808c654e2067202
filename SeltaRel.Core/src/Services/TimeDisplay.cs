using System.Globalization;

namespace SeltaRel.Core.Services;

/// <summary>
/// Centrally owns how the app displays times, honouring the 12- or 24-hour preference.
/// </summary>
public static class TimeDisplay
{
    /// <summary>True when times should be shown in the 24-hour format. The default.</summary>
    public static bool Use24Hour { get; set; } = true;

    /// <summary>
    /// A fixed culture makes the tt designator follow es-MX whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-MX");

    public static string Clock(DateTimeOffset value)
    {
        // Converts to the machine's local time zone before formatting.
        var local = value.ToLocalTime();
        return local.ToString(Use24Hour ? "HH:mm" : "h:mm tt", Spanish);
    }

    public static string Clock(DateTimeOffset? value) => value is { } time ? Clock(time) : string.Empty;
    /// <summary>
    /// A DateTime of Local or Unspecified kind takes the local offset, and a UTC one takes offset
    /// zero.
    /// </summary>
    public static string Clock(DateTime? value) => value is { } time ? Clock(new DateTimeOffset(time)) : string.Empty;

    public static string DateAndClock(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        return local.ToString(Use24Hour ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy h:mm tt", Spanish);
    }

    /// <summary>A clock with seconds, for live progress displays such as the player timer.</summary>
    public static string ClockWithSeconds(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        return local.ToString(Use24Hour ? "HH:mm:ss" : "h:mm:ss tt", Spanish);
    }
}
