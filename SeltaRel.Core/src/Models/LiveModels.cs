/*
 * Describes guide programs and live channels built from them. A LiveChannel wraps a MediaItem and
 * its program list, and answers "now playing" and "next" for a given instant by wrapping the
 * chosen EpgProgram in an EPG, or returning EPG.Empty when none matches. The current program also
 * carries a 0–1 progress share.
 */
using SeltaRel.Core.Services;

namespace SeltaRel.Core.Models;

public sealed record EpgProgram(
    string Title,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    string? Description = null)
{
    public IReadOnlyList<string> DetailLines { get; init; } = Array.Empty<string>();
    public string? PosterUrl { get; init; }
    public string? BackdropUrl { get; init; }
    public string? HomeTeamLogo { get; init; }
    public string? AwayTeamLogo { get; init; }
    public int? HomeScore { get; init; }
    public int? AwayScore { get; init; }

    /// <summary>
    /// Both ends must be known; the interval is half-open, so a program ending exactly at now is
    /// not live.
    /// </summary>
    public bool IsLiveAt(DateTimeOffset now) => StartsAt is { } start
        && EndsAt is { } end
        && start <= now
        && end > now;

    public string TimeRange(string format = "")
    {
        if (StartsAt is null && EndsAt is null) return string.Empty;
        // The 12/24-hour choice is read from TimeDisplay on every call when no format is passed.
        if (string.IsNullOrWhiteSpace(format)) format = TimeDisplay.Use24Hour ? "HH:mm" : "h:mm tt";
        // Times are shown in the local zone, and a missing end shows "--:--", e.g. "8:00 PM -
        // --:--".
        var start = StartsAt?.ToLocalTime().ToString(format) ?? "--:--";
        var end = EndsAt?.ToLocalTime().ToString(format) ?? "--:--";
        return $"{start} - {end}";
    }
}

public sealed record LiveChannel(MediaItem Channel, IReadOnlyList<EpgProgram> Programs)
{
    public string Id => Channel.Id;
    public string Name => Channel.Title;
    public string? CategoryName => Channel.CategoryName;
    public EPG NowPlaying(DateTimeOffset now) => BuildCurrent(now);
    public EPG Next(DateTimeOffset now) => BuildNext(now);

    private EPG BuildCurrent(DateTimeOffset now)
    {
        // If programs overlap, the first live one in list order wins.
        var program = Programs.FirstOrDefault(p => p.IsLiveAt(now));
        return program is null ? EPG.Empty : new EPG(program, Share(program, now));
    }

    private EPG BuildNext(DateTimeOffset now)
    {
        // Programs without a start are skipped, and the strict comparison excludes one starting
        // exactly at now, which counts as current instead.
        var program = Programs
            .Where(p => p.StartsAt is { } start && start > now)
            .OrderBy(p => p.StartsAt)
            .FirstOrDefault();
        return program is null ? EPG.Empty : new EPG(program, 0);
    }

    private static double Share(EpgProgram program, DateTimeOffset now)
    {
        // A missing end or a zero or negative span yields 0, which also avoids dividing by zero.
        if (program.StartsAt is not { } start || program.EndsAt is not { } end || end <= start) return 0;
        // Example: start 20:00, end 21:00, now 20:15 gives 15/60 = 0.25. The clamp bounds the
        // result to 0–1.
        return Math.Clamp((now - start).TotalMinutes / (end - start).TotalMinutes, 0, 1);
    }
}

public sealed record EPG(EpgProgram? Program, double Progress)
{
    public static EPG Empty { get; } = new(null, 0);
    public bool HasProgram => Program is not null;
    /// <summary>
    /// Placeholder text is used when no program is set.
    /// </summary>
    public string Title => Program?.Title ?? "Sin información";
}
