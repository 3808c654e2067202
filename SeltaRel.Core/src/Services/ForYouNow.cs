using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;

namespace SeltaRel.Core.Services;

/// <summary>
/// Una recomendación para este momento: de qué tipo es, qué se recomienda y por qué.
/// </summary>
public sealed record NowPick(NowPickKind Kind, MediaItem Item, string Reason)
{
    /// <summary>Presente cuando la recomendación es un canal en directo.</summary>
    public LiveChannel? Channel { get; init; }
}

public static class ForYouNow
{
    /// <summary>
    /// Como mucho tantos canales del mismo grupo: no va bien un mosaico de canales
    /// con la misma cara.
    /// </summary>
    private const int MaxPerGroup = 3;

    /// <summary>
    /// Grupos de los que nunca se recomienda nada.
    /// </summary>
    private static readonly HashSet<string> NeverSuggest = new(StringComparer.OrdinalIgnoreCase)
    {
        "Adultos"
    };

    /// <summary>
    /// Los grupos que pegan con la hora del día: mañana, tarde, noche y madrugada.
    /// </summary>
    private static string[] TimeGroups(int hour)
    {
        if (hour is >= 6 and < 12)
        {
            return ["Infantil", "Noticias", "Estilo de vida", "Documentales"];
        }

        if (hour is >= 12 and < 18)
        {
            return ["Deportes", "Canales Deportivos", "Comedia y concursos", "Series y novelas", "Infantil"];
        }

        if (hour is >= 18 and < 23)
        {
            return ["Cine", "Películas y Series", "Series y novelas", "Deportes", "Canales Deportivos", "Crimen y misterio"];
        }

        // Hours 23 through 5 fall through to here.
        return ["Cine", "Crimen y misterio", "Series y novelas", "Música"];
    }

    /// <summary>Los géneros del gusto, a grupos de los listados (no es un catálogo de temas).</summary>
    private static readonly (string[] Words, string[] Groups)[] GenreGroups =
    [
        (["accion", "aventura", "terror", "suspenso", "thriller", "drama", "ciencia ficcion", "misterio", "cine", "pelicula"], ["Cine"]),
        (["serie", "novela", "telenovela"], ["Series y novelas"]),
        (["crimen", "policiaco", "true crime"], ["Crimen y misterio"]),
        (["comedia", "humor", "concurso"], ["Comedia y concursos"]),
        (["cocina", "estilo", "vida", "reality"], ["Estilo de vida"]),
        (["familia", "familiar", "infantil", "animacion", "anime", "ninos"], ["Infantil", "Anime"]),
        (["documental", "naturaleza", "historia", "cultura"], ["Documentales", "Cultura"]),
        (["musica", "concierto"], ["Música"]),
        (["noticia", "actualidad"], ["Noticias"]),
        (["deporte", "futbol", "beisbol", "basquet", "nba", "nfl", "box", "lucha"],
            ["Deportes", "Eventos", "Canales Deportivos", "Eventos Deportivos"]),
    ];

    /// <summary>
    /// Los canales en directo que mejor le cuadran ahora: con programa en emisión al que
    /// le queden al menos seis minutos, ordenados por afinidad con su grupo y, a igualdad,
    /// por nombre; como mucho <see cref="MaxPerGroup"/> por grupo.
    /// </summary>
    public static IReadOnlyList<LiveChannel> LiveNow(
        LiveCatalog live,
        IReadOnlyList<WatchProgress> history,
        ProfileTaste? taste,
        DateTimeOffset now,
        int limit = 12,
        IReadOnlySet<string>? exclude = null)
    {
        if (live is null || live.Channels.Count == 0 || limit <= 0)
        {
            return Array.Empty<LiveChannel>();
        }

        var affinity = GroupAffinity(live, history, taste, now);
        var scored = new List<(LiveChannel Channel, double Score)>();
        foreach (var channel in live.Channels)
        {
            var group = channel.CategoryName ?? string.Empty;
            if (NeverSuggest.Contains(group) || exclude is not null && exclude.Contains(channel.Id))
            {
                continue;
            }

            var nowPlaying = channel.NowPlaying(now);
            // A program with no end time counts as 30 minutes left, so it passes the six-minute
            // check.
            if (!nowPlaying.HasProgram || (nowPlaying.Program?.EndsAt ?? now.AddMinutes(30)) - now < TimeSpan.FromMinutes(6))
            {
                continue;
            }

            // The base of 1 lets channels with no affinity still rank. Disliked groups can go
            // negative (1 - 4 = -3), but they are only pushed down, not removed.
            var score = 1d + (affinity.TryGetValue(group, out var points) ? points : 0);
            if (nowPlaying.Progress < 0.6)
            {
                score += 0.5; // empezando es donde cabe enterarse de qué van
            }

            scored.Add((channel, score));
        }

        var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var picks = new List<LiveChannel>(limit);
        // Breaking ties by name keeps the order stable between calls.
        foreach (var (channel, _) in scored.OrderByDescending(item => item.Score).ThenBy(item => item.Channel.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Channels with no group share the empty-string group, so they are also capped at
            // MaxPerGroup.
            var group = channel.CategoryName ?? string.Empty;
            used.TryGetValue(group, out var taken);
            // The cap is applied in score order, so each group keeps its best-scoring channels.
            if (taken >= MaxPerGroup)
            {
                continue;
            }

            used[group] = taken + 1;
            picks.Add(channel);
            if (picks.Count >= limit)
            {
                break;
            }
        }

        return picks;
    }

    /// <summary>
    /// Qué recomendarle a este usuario ahora mismo. Primero lo que dejó a medias; luego
    /// un canal en directo que acierte con su gusto; después lo recomendado; si no, el
    /// primer canal en directo; y, a falta de todo, un canal al azar del catálogo.
    /// <paramref name="recommended"/> ha de venir ya cargado: aquí no se espera a la red.
    /// </summary>
    public static NowPick? Pick(
        LiveCatalog live,
        IReadOnlyList<WatchProgress> history,
        ProfileTaste? taste,
        IReadOnlyList<MediaItem> recommended,
        DateTimeOffset now,
        IReadOnlySet<string>? exclude = null,
        Random? random = null)
    {
        // Null history or recommendations are treated as empty.
        history ??= Array.Empty<WatchProgress>();
        recommended ??= Array.Empty<MediaItem>();
        var resume = history
            .Where(entry => !entry.Completed && entry.KindValue != ContentKind.Channel)
            .Where(entry =>
            {
                var position = entry.Progress;
                // Titles under 3% or over 92% watched are not offered for resuming, and neither is
                // anything untouched for more than 45 days. A null `exclude` excludes nothing,
                // because null != true.
                return position >= 0.03 && position <= 0.92
                    && now - entry.UpdatedAt <= TimeSpan.FromDays(45)
                    && !string.IsNullOrWhiteSpace(entry.Id)
                    && exclude?.Contains(entry.Id) != true;
            })
            .OrderByDescending(entry => entry.UpdatedAt)
            .FirstOrDefault();
        if (resume is not null)
        {
            return new NowPick(NowPickKind.Resume, ToMediaItem(resume), "Sigue donde lo dejaste");
        }

        // Only the top six live channels get the taste check.
        var onAir = LiveNow(live, history, taste, now, limit: 6, exclude);
        var affinity = GroupAffinity(live, history, taste, now);
        // A threshold of 2 needs a real signal. Time of day alone gives 0.8 and one recent view
        // gives 1.2. A liked genre (2.0) is enough, and so are two recent views (2.4). Loved plus
        // disliked on the same group gives -1 and fails.
        var onAirForThem = onAir.FirstOrDefault(channel => affinity.TryGetValue(channel.CategoryName ?? string.Empty, out var points) && points >= 2);
        if (onAirForThem is not null)
        {
            return LivePick(onAirForThem, now, "En directo ahora");
        }

        var offer = recommended.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Id) && exclude?.Contains(item.Id) != true);
        if (offer is not null)
        {
            return new NowPick(NowPickKind.Recommended, offer, "Elegido para ti");
        }

        // Past the taste check and with no recommendation, the best live channel is used even
        // without any affinity.
        if (onAir.Count > 0)
        {
            return LivePick(onAir[0], now, "En directo ahora");
        }

        // A falta de todo lo demás: una cadena al azar del catálogo.
        var anyChannels = (live?.Channels ?? Array.Empty<LiveChannel>())
            .Where(channel => !NeverSuggest.Contains(channel.CategoryName ?? string.Empty) && exclude?.Contains(channel.Id) != true)
            .ToArray();
        if (anyChannels.Length == 0)
        {
            return null;
        }

        // Passing a seeded Random makes the surprise repeatable.
        var surprise = anyChannels[(random ?? Random.Shared).Next(anyChannels.Length)];
        return new NowPick(NowPickKind.Surprise, surprise.Channel, "Una sorpresa para ti") { Channel = surprise };
    }

    private static NowPick LivePick(LiveChannel channel, DateTimeOffset now, string prefix)
    {
        var group = channel.CategoryName;
        var title = channel.NowPlaying(now).Program?.Title;
        // The reason uses the program title if there is one, then the group, then the bare prefix.
        var reason = !string.IsNullOrWhiteSpace(title)
            ? prefix + ": " + title
            : string.IsNullOrWhiteSpace(group) ? prefix : prefix + " · " + group;
        return new NowPick(NowPickKind.Live, channel.Channel, reason) { Channel = channel };
    }

    /// <summary>
    /// Cuánto se le debe a cada grupo de la parrilla: lo que ha mirado últimamente, los
    /// géneros que le encantan, le gustan o no le gustan, y lo que pega a estas horas.
    /// </summary>
    private static Dictionary<string, double> GroupAffinity(
        LiveCatalog live,
        IReadOnlyList<WatchProgress>? history,
        ProfileTaste? taste,
        DateTimeOffset now)
    {
        var points = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        void Add(string group, double value)
            => points[group] = (points.TryGetValue(group, out var existing) ? existing : 0) + value;

        // If a channel id repeats, the first copy that has a group decides; channels with no group
        // add nothing.
        if (live is not null && history is not null && history.Count > 0)
        {
            // Los canales vistos últimamente suman al grupo de cada canal.
            var groupByChannel = live.Channels
                .Where(channel => channel.CategoryName is not null)
                .GroupBy(channel => channel.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().CategoryName!, StringComparer.OrdinalIgnoreCase);
            // Only the 40 most recent channel entries count. Each one adds 1.2, so repeat views of
            // one channel add up.
            foreach (var entry in history.Where(entry => entry.KindValue == ContentKind.Channel).OrderByDescending(entry => entry.UpdatedAt).Take(40))
            {
                if (groupByChannel.TryGetValue(entry.Id, out var group))
                {
                    Add(group, 1.2);
                }
            }
        }

        if (taste is not null)
        {
            // Los géneros vuelven a la parrilla por palabras.
            foreach (var genre in taste.LovedGenres.Select(Normalize).Where(value => value.Length > 0))
            {
                foreach (var group in GroupsFor(genre))
                {
                    Add(group, 3.0);
                }
            }

            foreach (var genre in taste.Genres.Select(Normalize).Where(value => value.Length > 0))
            {
                foreach (var group in GroupsFor(genre))
                {
                    Add(group, 2.0);
                }
            }

            // A disliked genre (-4) outweighs a loved one (+3) that lands on the same group.
            foreach (var genre in taste.DislikedGenres.Select(Normalize).Where(value => value.Length > 0))
            {
                foreach (var group in GroupsFor(genre))
                {
                    Add(group, -4.0);
                }
            }
        }

        // The hour is taken in the machine's local time zone, not in `now`'s offset.
        foreach (var group in TimeGroups(now.ToLocalTime().Hour))
        {
            Add(group, 0.8);
        }

        return points;
    }

    /// <summary>Las secciones de televisión que apuntan a un género.</summary>
    private static IEnumerable<string> GroupsFor(string genre)
    {
        // A genre gives each group at most one share. Any stops at the first matching word, and no
        // group appears in two rows. A genre can still match several rows; for example, "drama
        // familiar" feeds Cine, Infantil and Anime.
        foreach (var (words, groups) in GenreGroups)
        {
            if (words.Any(word => genre.Contains(word, StringComparison.Ordinal)))
            {
                foreach (var group in groups)
                {
                    yield return group;
                }
            }
        }
    }

    /// <summary>
    /// The words in GenreGroups are lowercase and unaccented, so "Acción" has to become "accion" to
    /// match.
    /// </summary>
    private static string Normalize(string? value)
        => TextUtil.RemoveDiacritics(value ?? string.Empty).Trim().ToLowerInvariant();

    private static MediaItem ToMediaItem(WatchProgress entry)
        => new()
        {
            Id = entry.Id,
            Title = entry.Title,
            Kind = entry.KindValue,
            Subtitle = entry.Subtitle,
            PosterUrl = entry.PosterUrl,
            SeriesId = entry.SeriesId,
            SeriesTitle = entry.SeriesTitle,
            SeasonNumber = entry.SeasonNumber,
            EpisodeNumber = entry.EpisodeNumber
        };
}
