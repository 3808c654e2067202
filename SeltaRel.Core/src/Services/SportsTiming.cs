/*
 * Turns sports times and feed statuses into short Spanish display labels. MatchLabel checks for
 * replays and for postponed or cancelled text first, then the feed state. It hands scheduled
 * matches to StatusLabel, and LiveDetail translates the period text of live matches. Every
 * comparison uses the caller's now, so labels follow its offset.
 */
using System.Globalization;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public static class SportsTiming
{
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-MX");

    public static string StatusLabel(bool isLive, DateTimeOffset startsAt, DateTimeOffset now)
    {
        if (isLive)
        {
            return "EN VIVO";
        }

        var difference = startsAt - now;
        // Only starts within the next hour get a countdown; a start at or before now falls through
        // to the day-and-time label. Ceiling rounds up, so 90 seconds gives 'EN 2 MIN' and 30
        // seconds gives 'EMPIEZA YA'.
        if (difference > TimeSpan.Zero && difference <= TimeSpan.FromMinutes(60))
        {
            var minutes = (int)Math.Ceiling(difference.TotalMinutes);
            return minutes <= 1 ? "EMPIEZA YA" : $"EN {minutes} MIN";
        }

        var local = startsAt.ToOffset(now.Offset);
        // The start is moved to now's offset before the dates are compared. Beyond tomorrow, the
        // es-MX short weekday is used, uppercased and without its trailing period.
        var day = local.Date == now.Date
            ? "HOY"
            : local.Date == now.Date.AddDays(1)
                ? "MAÑANA"
                : local.ToString("ddd", Spanish).TrimEnd('.').ToUpper(Spanish);
        return $"{day} {local:HH:mm}";
    }

    public static string MatchLabel(SportsMatch match, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(match);
        var detail = match.Detail ?? string.Empty;

        // Reclasificación por contenido del `detail`: un estado aplazado o
        // cancelado no debe mostrarse como "EN 50 MIN"/"HOY".
        //
        // REPETICIÓN primero, antes del chequeo de strings.
        if (match.IsReplay)
        {
            return "REPETICIÓN";
        }

        if (detail.Contains("Postponed", StringComparison.OrdinalIgnoreCase))
        {
            return "APLAZADO";
        }

        if (detail.Contains("Canceled", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return "CANCELADO";
        }

        // State is compared exactly. Anything other than 'in' or 'post', null included, is treated
        // as scheduled.
        return match.State switch
        {
            "in" => LiveDetail(match.Detail) is { Length: > 0 } live ? $"EN VIVO · {live}" : "EN VIVO",
            "post" => "FINAL",
            _ => StatusLabel(false, match.StartsAt, now)
        };
    }

    public static string? LiveDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        var value = detail.Trim();
        if (value.Equals("Halftime", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("HT", StringComparison.OrdinalIgnoreCase))
        {
            return "Descanso";
        }

        // Replacements run in order on the trimmed text: 'End of 2nd' becomes 'Fin del 2º' and
        // 'Top 3rd' becomes 'Alta 3º'. Only 'End of ' and 'Delayed' are matched ignoring case.
        return value
            .Replace("End of ", "Fin del ", StringComparison.OrdinalIgnoreCase)
            .Replace("1st", "1º", StringComparison.Ordinal)
            .Replace("2nd", "2º", StringComparison.Ordinal)
            .Replace("3rd", "3º", StringComparison.Ordinal)
            .Replace("4th", "4º", StringComparison.Ordinal)
            .Replace("Top ", "Alta ", StringComparison.Ordinal)
            .Replace("Bot ", "Baja ", StringComparison.Ordinal)
            .Replace("Mid ", "Mitad ", StringComparison.Ordinal)
            .Replace("OT", "Prórroga", StringComparison.Ordinal)
            .Replace("Delayed", "Retrasado", StringComparison.OrdinalIgnoreCase);
    }

    public static string UpdatedLabel(DateTimeOffset updatedAt, DateTimeOffset now)
    {
        var age = now - updatedAt;
        // A negative age, from a timestamp later than now, also shows as updated now.
        if (age < TimeSpan.FromMinutes(1))
        {
            return "Actualizado ahora";
        }

        // Values are truncated, not rounded: 59 min 50 s shows 59 min and 2 h 50 min shows 2 h.
        return age < TimeSpan.FromHours(1)
            ? $"Actualizado hace {(int)age.TotalMinutes} min"
            : $"Actualizado hace {(int)age.TotalHours} h";
    }
}
