using System.Text.Json.Serialization;

namespace SeltaRel.Core.Models;

/// <summary>
/// One catalog entry: a movie, series, episode or live channel. The property order is the JSON
/// write order.
/// </summary>
public sealed record MediaItem
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public ContentKind Kind { get; init; }
    public string? Subtitle { get; init; }
    public string? Description { get; init; }
    public string? PosterUrl { get; init; }
    public string? BackdropUrl { get; init; }
    public string? StreamUrl { get; init; }
    public string? CategoryId { get; init; }
    public string? CategoryName { get; init; }
    public string? SeriesId { get; init; }
    public string? SeriesTitle { get; init; }
    public int? SeasonNumber { get; init; }
    public int? EpisodeNumber { get; init; }
    public int? Year { get; init; }
    public string? Rating { get; init; }
    public string? Duration { get; init; }
    public string? ChannelNumber { get; init; }
    public string? Badge { get; init; }
    public bool IsFavorite { get; init; }
    public IReadOnlyList<MediaTrack> AudioTracks { get; init; } = [];
    public IReadOnlyList<MediaTrack> SubtitleTracks { get; init; } = [];
    public SkipTimes? SkipTimes { get; init; }
    public Dictionary<string, string> Extra { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The rating shown on chips: the provider's rating text, else the star score kept in
    /// <see cref="Extra"/> ("starRating"). Null when neither exists.
    /// </summary>
    public string? RatingLabel =>
        !string.IsNullOrWhiteSpace(Rating) ? Rating.Trim()
        : Extra.TryGetValue("starRating", out var stars) && !string.IsNullOrWhiteSpace(stars) ? stars.Trim()
        : null;

    /// <summary>
    /// Short meta line: "T1 · E3" for episodes, "Canal 7" for channels, then year and duration,
    /// joined with " · ". Empty when there is nothing to show.
    /// </summary>
    [JsonIgnore]
    public string DisplayMeta
    {
        get
        {
            var parts = new List<string>(4);
            if (SeasonNumber is { } season && EpisodeNumber is { } episode) parts.Add($"T{season} · E{episode}");
            else if (SeasonNumber is { } onlySeason) parts.Add($"Temporada {onlySeason}");
            else if (EpisodeNumber is { } onlyEpisode) parts.Add($"Episodio {onlyEpisode}");
            if (Kind == ContentKind.Channel && !string.IsNullOrWhiteSpace(ChannelNumber)) parts.Add($"Canal {ChannelNumber.Trim()}");
            if (Year is > 0) parts.Add(Year.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(Duration)) parts.Add(Duration.Trim());
            return string.Join(" · ", parts);
        }
    }

    /// <summary>The first letter or digit of the title, upper-cased; "?" for a title without one.</summary>
    [JsonIgnore]
    public string Initial
    {
        get
        {
            foreach (var c in Title)
            {
                if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            }
            return "?";
        }
    }
}
