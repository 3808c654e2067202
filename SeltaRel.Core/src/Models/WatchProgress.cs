using System.Globalization;
using System.Text.Json.Serialization;

namespace SeltaRel.Core.Models;

/// <summary>
/// One watch-history entry: how far a title, episode or channel was watched. Kind holds the
/// <see cref="ContentKind"/> name.
/// </summary>
public sealed class WatchProgress
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = nameof(ContentKind.Unknown);
    public string? WorkKey { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? PosterUrl { get; set; }
    public string? SeriesId { get; set; }
    public string? SeriesTitle { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public bool Completed { get; set; }
    public double PositionSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Kind parsed (ignoring case); Unknown when it names no kind.</summary>
    [JsonIgnore]
    public ContentKind KindValue =>
        Enum.TryParse<ContentKind>(Kind, ignoreCase: true, out var kind) && Enum.IsDefined(kind) ? kind : ContentKind.Unknown;

    /// <summary>
    /// Fraction of the duration watched, 0 to 1. A completed entry is 1; without a duration it is 0.
    /// </summary>
    [JsonIgnore]
    public double Progress =>
        Completed ? 1d
        : DurationSeconds > 0 && double.IsFinite(PositionSeconds) ? Math.Clamp(PositionSeconds / DurationSeconds, 0d, 1d)
        : 0d;

    /// <summary>
    /// "Visto", "Quedan 12 min" or the season and episode; null for channels and entries without
    /// a duration.
    /// </summary>
    [JsonIgnore]
    public string? ProgressLabel
    {
        get
        {
            if (KindValue == ContentKind.Channel) return null;
            var episode = SeasonNumber is { } s && EpisodeNumber is { } e ? $"T{s} · E{e}" : null;
            string? left = null;
            if (Completed) left = "Visto";
            else if (DurationSeconds > 0)
            {
                var minutes = (int)Math.Ceiling(Math.Max(0, DurationSeconds - PositionSeconds) / 60d);
                left = minutes >= 60 ? $"Quedan {minutes / 60} h {minutes % 60} min" : $"Quedan {Math.Max(1, minutes)} min";
            }
            return episode is null ? left : left is null ? episode : $"{episode} · {left}";
        }
    }

    /// <summary>
    /// The player link that resumes this entry: /watch/live/{id} for channels,
    /// /watch/episode/{id} with its series for episodes, /watch/title/{id} otherwise. The player
    /// itself looks up the stored position.
    /// </summary>
    [JsonIgnore]
    public string Route
    {
        get
        {
            var kind = KindValue;
            var id = Uri.EscapeDataString(Id);
            var title = Uri.EscapeDataString(Title);
            var poster = Uri.EscapeDataString(PosterUrl ?? string.Empty);
            return kind switch
            {
                ContentKind.Channel => $"/watch/live/{id}?name={title}&logo={poster}",
                ContentKind.Episode => $"/watch/episode/{id}?series={Uri.EscapeDataString(SeriesId ?? string.Empty)}" +
                    $"&seriesTitle={Uri.EscapeDataString(SeriesTitle ?? string.Empty)}&title={title}" +
                    $"&season={SeasonNumber?.ToString(CultureInfo.InvariantCulture)}&episode={EpisodeNumber?.ToString(CultureInfo.InvariantCulture)}&poster={poster}",
                _ => $"/watch/title/{id}?kind={kind}&title={title}&poster={poster}"
            };
        }
    }
}
