/*
 * Builds calendar entries for sports matches and channel events, then exports them as iCalendar
 * text with a reminder, as a Google Calendar link or as an .ics file name. FromMatch and FromEvent
 * fill in an end time when the source has none and derive a UID from a slug. The exporters then
 * format the entry through private helpers for UTC stamps, escaping, line folding and slugs.
 */
using System.Globalization;
using System.Text;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public static class SportsCalendar
{
    /// <summary>
    /// Reminder lead time that ToIcs writes as whole minutes, so ten minutes becomes
    /// TRIGGER:-PT10M.
    /// </summary>
    public static readonly TimeSpan Alarm = TimeSpan.FromMinutes(10);

    /// <summary>Entrada para un partido enriquecido (selector dentro del reproductor).</summary>
    public static CalendarEntry FromMatch(SportsMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);

        var title = string.IsNullOrWhiteSpace(match.League)
            ? match.Title
            : $"{match.Title} · {match.League}";

        var lines = new List<string>();
        // One channel, several channels or none each give a different first description line; only
        // the single-channel case also fills Location below.
        if (match.Channels.Count == 1)
        {
            lines.Add("Canal: " + match.Channels[0].ChannelName);
        }
        else if (match.Channels.Count > 1)
        {
            lines.Add("Canales: " + string.Join(", ", match.Channels.Select(channel => channel.ChannelName)));
        }
        else
        {
            lines.Add("Aún sin canal en RaltaTec: revisa la agenda antes del partido.");
        }

        lines.Add("Míralo en RaltaTec.");

        // Si el proveedor no da la hora de fin, se estima la duración según el deporte.
        var endsAt = match.EndsAt > match.StartsAt
            ? match.EndsAt
            : match.StartsAt + SportsMatchBuilder.DefaultDuration(match.SportKind);

        // The UID depends only on the match id, so exporting the same match twice reuses it.
        return new CalendarEntry(
            $"{Slug(match.Id)}@raltatec",
            title,
            string.Join("\n", lines),
            match.Channels.Count == 1 ? match.Channels[0].ChannelName : null,
            match.StartsAt,
            endsAt);
    }

    public static CalendarEntry FromEvent(SportsEventInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        var title = SportsPoster.DisplayTitle(info.Title, info.HomeTeam, info.AwayTeam);
        if (!string.IsNullOrWhiteSpace(info.League))
        {
            title += $" · {info.League}";
        }

        var channel = string.IsNullOrWhiteSpace(info.ChannelName) ? null : info.ChannelName.Trim();
        var lines = new List<string>();
        if (channel is not null)
        {
            lines.Add("Canal: " + channel);
        }
        // The description is skipped when it only repeats the league already in the title,
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(info.Description) &&
            !string.Equals(info.Description, info.League, StringComparison.OrdinalIgnoreCase))
        {
            lines.Add(info.Description.Trim());
        }
        lines.Add("Míralo en RaltaTec.");

        // Events fall back to a fixed two-hour span rather than a per-sport duration.
        var endsAt = info.EndsAt > info.StartsAt ? info.EndsAt : info.StartsAt.AddHours(2);
        // The UID joins the channel slug with the start in Unix seconds; for example, channel id
        // "Canal 5" at 1700000000 gives canal-5-1700000000 before the suffix.
        return new CalendarEntry(
            $"{Slug(info.ChannelId)}-{info.StartsAt.ToUnixTimeSeconds()}@raltatec",
            title,
            string.Join("\n", lines),
            channel,
            info.StartsAt,
            endsAt);
    }

    public static string ToIcs(CalendarEntry entry, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var stamp = (now ?? DateTimeOffset.UtcNow).UtcDateTime;
        var builder = new StringBuilder();
        // Every line is folded and ended with CRLF, as iCalendar requires.
        void Line(string value) => builder.Append(Fold(value)).Append("\r\n");

        Line("BEGIN:VCALENDAR");
        Line("VERSION:2.0");
        Line("PRODID:-//RaltaTec//Deportes//ES");
        Line("CALSCALE:GREGORIAN");
        Line("METHOD:PUBLISH");
        Line("BEGIN:VEVENT");
        Line("UID:" + Escape(entry.Uid));
        Line("DTSTAMP:" + Utc(stamp));
        Line("DTSTART:" + Utc(entry.StartsAt.UtcDateTime));
        Line("DTEND:" + Utc(entry.EndsAt.UtcDateTime));
        Line("SUMMARY:" + Escape(entry.Title));
        Line("DESCRIPTION:" + Escape(entry.Description));
        if (!string.IsNullOrWhiteSpace(entry.Location))
        {
            Line("LOCATION:" + Escape(entry.Location));
        }

        // Sin alarma el calendario se limita a anotar la hora y el partido se
        // juega sin aviso.
        Line("BEGIN:VALARM");
        Line("ACTION:DISPLAY");
        Line("DESCRIPTION:" + Escape(entry.Title));
        Line($"TRIGGER:-PT{(int)Alarm.TotalMinutes}M");
        Line("END:VALARM");

        Line("END:VEVENT");
        Line("END:VCALENDAR");
        return builder.ToString();
    }

    public static string GoogleCalendarUrl(CalendarEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The dates value reuses the compact UTC form, with start and end joined by an unescaped
        // slash, while the text fields are percent-encoded.
        var parts = new List<string>
        {
            "action=TEMPLATE",
            "text=" + Uri.EscapeDataString(entry.Title),
            $"dates={Utc(entry.StartsAt.UtcDateTime)}/{Utc(entry.EndsAt.UtcDateTime)}",
            "details=" + Uri.EscapeDataString(entry.Description),
        };
        if (!string.IsNullOrWhiteSpace(entry.Location))
        {
            parts.Add("location=" + Uri.EscapeDataString(entry.Location));
        }

        return "https://calendar.google.com/calendar/render?" + string.Join('&', parts);
    }

    public static string FileName(CalendarEntry entry)
    {
        // Only the part before the first '·' is used, so "Real Madrid · Liga" gives
        // real-madrid.ics. A title that slugs to nothing becomes partido.ics.
        var slug = Slug(entry.Title.Split('·')[0]);
        return (slug.Length == 0 ? "partido" : slug) + ".ics";
    }

    /// <summary>
    /// Expects a UTC value, because the format appends a literal Z without converting.
    /// </summary>
    private static string Utc(DateTime value) =>
        value.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslash is escaped first so the backslashes added for ';', ',' and newlines are not
    /// doubled. CRLF becomes a single \n before lone LF is handled, and a stray CR is dropped.
    /// </summary>
    private static string Escape(string value) => value
        .Replace(@"\", @"\\", StringComparison.Ordinal)
        .Replace(";", @"\;", StringComparison.Ordinal)
        .Replace(",", @"\,", StringComparison.Ordinal)
        .Replace("\r\n", @"\n", StringComparison.Ordinal)
        .Replace("\n", @"\n", StringComparison.Ordinal)
        .Replace("\r", string.Empty, StringComparison.Ordinal);

    private static string Fold(string line)
    {
        if (Encoding.UTF8.GetByteCount(line) <= 75)
        {
            return line;
        }

        // Counts whole runes so that no multi-byte character is split; a 100-byte ASCII line
        // becomes 75 bytes, then CRLF, a space and 25 bytes.
        var builder = new StringBuilder();
        var length = 0;
        var limit = 75;

        foreach (var rune in line.EnumerateRunes())
        {
            var size = rune.Utf8SequenceLength;
            if (length + size > limit)
            {
                builder.Append("\r\n ");
                length = 0;
                // The leading space of each continuation counts toward its 75 bytes.
                limit = 74;
            }

            builder.Append(rune.ToString());
            length += size;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Decomposes accented letters and drops the marks, keeps ASCII letters and digits in
    /// lowercase, and collapses every other run into one dash, with none at either end. For
    /// example, "Real Madrid · Liga" gives real-madrid-liga, and text with no ASCII letters or
    /// digits gives an empty slug.
    /// </summary>
    private static string Slug(string value)
    {
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        var dash = false;

        foreach (var character in normalized)
        {
            if (char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                dash = false;
            }
            else if (!dash && builder.Length > 0)
            {
                builder.Append('-');
                dash = true;
            }
        }

        return builder.ToString().TrimEnd('-');
    }
}
