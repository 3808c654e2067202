/*
 * Answers every ISeltaRelApi call from in-memory data: VOD, search and home results are sliced
 * from the DemoData movie, series and channel lists, while live schedules and series episodes are
 * generated on each call. Most results pass through Delayed, which waits 110 ms before returning a
 * value already built at call time, so callers see cancellable latency. A few operations with no
 * result only delay 90 or 120 ms, and ReleaseStreamAsync returns at once. The only mutable state
 * is the favorites set, guarded by _sync, and license-dependent answers read
 * IAppSettings.DemoLicenseValid on every call, so toggling it affects the next request.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;
using SeltaRel.Core.Services;

namespace SeltaRel.Core.Api;

public sealed class DemoSeltaRelApi : ISeltaRelApi
{
    /// <summary>
    /// Both constants are HLS playlists: live requests always get this first one, while
    /// GetVodStreamAsync chooses between the two by a hash of the content id.
    /// </summary>
    private const string MuxTestStream = "https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8";
    private const string TearsOfSteelStream = "https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8";

    private readonly IAppSettings _settings;
    /// <summary>
    /// Ids that differ only in letter case count as one favorite, so adding "abc" after "ABC"
    /// leaves a single entry.
    /// </summary>
    private readonly HashSet<string> _favorites = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public DemoSeltaRelApi(IAppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// The beta flag is ignored, so both channels report the same fixed version.
    /// </summary>
    public Task<AppVersionInfo> GetVersionAsync(bool beta, CancellationToken cancellationToken = default)
        => Delayed(new AppVersionInfo("1.0.0", null, "Demostración sin conexión", null, false), cancellationToken);

    /// <summary>
    /// The usercode is ignored and only the settings flag decides the status, read when the method
    /// is called rather than after the delay.
    /// </summary>
    public Task<LicenseStatus> GetLicenseAsync(string usercode, CancellationToken cancellationToken = default)
        => Delayed(_settings.DemoLicenseValid
            ? new LicenseStatus(true, "Licencia de demostración activa", "active", null)
            : new LicenseStatus(false, "Licencia de demostración inactiva", "invalid", null), cancellationToken);

    /// <summary>
    /// Expiry is set seven months after the call, with the same date formatted as day/month/year
    /// text; validity and status text follow the settings flag like GetLicenseAsync.
    /// </summary>
    public Task<SubscriberInfo> GetSubscriberInfoAsync(string usercode, CancellationToken cancellationToken = default)
        => Delayed(new SubscriberInfo
        {
            Usercode = usercode,
            IsValid = _settings.DemoLicenseValid,
            StatusText = _settings.DemoLicenseValid ? "Activa" : "Inactiva",
            PlanName = "Plan Premium (demo)",
            ExpiresAt = DateTimeOffset.Now.AddMonths(7),
            ExpiresText = DateTimeOffset.Now.AddMonths(7).ToString("dd/MM/yyyy"),
            DealerName = "Distribuidor SeltaRel Demo",
            DealerPhone = "+52 55 1234 5678",
            DealerWhatsApp = "+52 55 1234 5678",
            DealerEmail = "soporte@distribuidor.example",
            Notices =
            [
                new SystemNotice("Estás viendo el modo demostración. El catálogo es ficticio y no requiere licencia.", "Modo demo", "info")
            ]
        }, cancellationToken);

    /// <summary>
    /// Only waits 120 ms; no device state is kept, so nothing changes afterwards.
    /// </summary>
    public Task UnlinkDeviceAsync(string usercode, CancellationToken cancellationToken = default)
        => Task.Delay(120, cancellationToken);

    /// <summary>
    /// Always 1, matching the version BuildLiveCatalog stamps on the catalog.
    /// </summary>
    public Task<long?> GetLiveVersionAsync(CancellationToken cancellationToken = default)
        => Delayed<long?>(1, cancellationToken);

    public Task<IReadOnlyList<EpgProgram>> GetChannelScheduleAsync(string channelId, CancellationToken cancellationToken = default)
    {
        // The whole live catalog is rebuilt just to find one channel by exact, case-sensitive id;
        // an unknown id yields an empty program list.
        var channel = BuildLiveCatalog().Channels.FirstOrDefault(item => item.Id == channelId);
        return Delayed<IReadOnlyList<EpgProgram>>(channel?.Programs ?? [], cancellationToken);
    }

    public Task<LiveCatalog> GetLiveCatalogAsync(string usercode, string timezoneOffset, long? version, CancellationToken cancellationToken = default)
        => Delayed(BuildLiveCatalog(), cancellationToken);

    /// <summary>
    /// The channel id is ignored, so every channel plays the same stream.
    /// </summary>
    public Task<StreamLink> GetLiveStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default)
        => Delayed(new StreamLink(MuxTestStream, "hls", 200, null, "application/vnd.apple.mpegurl", null), cancellationToken);

    public Task<StreamLink> GetLiveDirectStreamAsync(string usercode, string channelId, CancellationToken cancellationToken = default)
        => Delayed<StreamLink>(null!, cancellationToken);

    public Task<long?> GetVodVersionAsync(CancellationToken cancellationToken = default)
        => Delayed<long?>(1, cancellationToken);

    /// <summary>
    /// Limit is ignored: the result is a single page holding every section, with hasMore false and
    /// the caller's version echoed back.
    /// </summary>
    public Task<CatalogPage> GetVodCatalogAsync(string usercode, long version, int limit, CancellationToken cancellationToken = default)
    {
        var sections = BuildCatalogSections();
        return Delayed(new CatalogPage(version, 1, false, sections, null), cancellationToken);
    }

    public Task<CatalogPage> GetVodCategoryAsync(string usercode, long version, string contentType, int page, int limit, CancellationToken cancellationToken = default)
    {
        // Any content type containing "serie" in any case selects series; every other value,
        // including unknown ones, falls back to movies.
        var kind = contentType.Contains("serie", StringComparison.OrdinalIgnoreCase) ? ContentKind.Series : ContentKind.Movie;
        var source = kind == ContentKind.Series ? DemoData.Series : DemoData.Movies;
        // Pages are 1-based; page 3 with limit 10 gives offset 20 and items 20–29, and hasMore is
        // true only if 30 is below the source count. Page 0 or below clamps to offset 0 but the
        // page number is still echoed.
        var offset = Math.Max(0, (page - 1) * limit);
        var items = source.Skip(offset).Take(limit).ToArray();
        var hasMore = offset + items.Length < source.Count;
        var section = new CatalogSection("demo-" + kind.CatalogType(), kind == ContentKind.Series ? "Series" : "Películas", kind, items);
        return Delayed(new CatalogPage(version, page, hasMore, [section], null), cancellationToken);
    }

    public Task<CatalogPage> GetAllCatalogAsync(string usercode, int page, int limit, ContentKind? kind = null, CancellationToken cancellationToken = default)
    {
        // With no kind, movies come first and series follow in one combined list.
        IReadOnlyList<MediaItem> source = kind switch
        {
            ContentKind.Movie => DemoData.Movies,
            ContentKind.Series => DemoData.Series,
            _ => [.. DemoData.Movies, .. DemoData.Series]
        };
        // Limit is clamped to at least 1 so that a zero or negative limit still advances through
        // pages.
        var pageSize = Math.Max(1, limit);
        var offset = Math.Max(0, (page - 1) * pageSize);
        var items = source.Skip(offset).Take(pageSize).ToArray();
        var hasMore = offset + items.Length < source.Count;
        // A mixed list without a kind is still labelled as Movie.
        var section = new CatalogSection("demo-all", "Todo el catálogo", kind ?? ContentKind.Movie, items);
        return Delayed(new CatalogPage(1, page, hasMore, [section], null), cancellationToken);
    }

    public Task<ContentDetail?> GetContentDetailAsync(string registroId, ContentKind kind, CancellationToken cancellationToken = default)
    {
        // The kind argument is ignored; the id is matched case-insensitively across movies and
        // then series, and a miss returns null after the usual delay.
        var item = DemoData.Movies.Concat(DemoData.Series).FirstOrDefault(candidate => candidate.Id.Equals(registroId, StringComparison.OrdinalIgnoreCase));
        if (item is null) return Delayed<ContentDetail?>(null, cancellationToken);

        // Related items come from the same list as the found item, excluding it by exact id,
        // capped at eight.
        var related = (item.Kind == ContentKind.Series ? DemoData.Series : DemoData.Movies)
            .Where(candidate => candidate.Id != item.Id)
            .Take(8)
            .ToArray();
        return Delayed<ContentDetail?>(new ContentDetail(item, "Una historia que no querrás perderte", "Ana Torres, Luis Medina, Carla Rivas", "Diego Salazar", item.CategoryName, null, related), cancellationToken);
    }

    public Task<IReadOnlyList<MediaItem>> GetRelatedAsync(string registroId, int limit, CancellationToken cancellationToken = default)
        => Delayed<IReadOnlyList<MediaItem>>(
            DemoData.Movies.Where(item => item.Id != registroId).Take(limit).ToArray(),
            cancellationToken);

    public Task<StreamLink> GetVodStreamAsync(string registroId, string usercode, CancellationToken cancellationToken = default)
        => Delayed(new StreamLink(
            registroId.GetHashCode() % 2 == 0 ? MuxTestStream : TearsOfSteelStream,
            "hls",
            200,
            null,
            "application/vnd.apple.mpegurl",
            null), cancellationToken);

    /// <summary>
    /// Completes immediately with no delay, so it cannot observe cancellation.
    /// </summary>
    public Task ReleaseStreamAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<SeriesDetail?> GetSeriesDetailAsync(string registroId, string usercode, CancellationToken cancellationToken = default, int? contentTypeOrder = null, bool forceRefresh = false)
    {
        var series = DemoData.Series.FirstOrDefault(candidate => candidate.Id.Equals(registroId, StringComparison.OrdinalIgnoreCase));
        if (series is null) return Delayed<SeriesDetail?>(null, cancellationToken);

        List<SeasonInfo> seasons = [];
        // Every series gets three seasons of six episodes, 18 in total, with ids like
        // "<series>-s2e5" that are unique per series.
        for (var season = 1; season <= 3; season++)
        {
            var episodes = Enumerable.Range(1, 6).Select(number => new MediaItem
            {
                Id = $"{series.Id}-s{season}e{number}",
                Title = $"T{season} E{number} · {EpisodeTitle(series.Title, season, number)}",
                Kind = ContentKind.Episode,
                SeriesId = series.Id,
                SeriesTitle = series.Title,
                SeasonNumber = season,
                EpisodeNumber = number,
                Description = $"Episodio {number} de la temporada {season} de {series.Title}.",
                PosterUrl = series.PosterUrl,
                BackdropUrl = series.BackdropUrl,
                Duration = "42 min",
                Year = series.Year,
                Rating = series.Rating
            }).ToArray();
            seasons.Add(new SeasonInfo(season, $"Temporada {season}", episodes));
        }
        return Delayed<SeriesDetail?>(new SeriesDetail(series, seasons), cancellationToken);
    }

    public Task<HomeFeed> GetMostViewedAsync(string timezoneOffset, CancellationToken cancellationToken = default)
    {
        // Category sections use exact, case-sensitive names, so items with other spellings appear
        // only in the trending or series sections.
        var sections = new List<CatalogSection>
        {
            new("trending", "Tendencias", ContentKind.Movie, DemoData.Movies.Take(10).ToArray()),
            new("series", "Series imprescindibles", ContentKind.Series, DemoData.Series.Take(8).ToArray()),
            new("action", "Acción y adrenalina", ContentKind.Movie, DemoData.Movies.Where(movie => movie.CategoryName == "Acción").ToArray()),
            new("family", "Para toda la familia", ContentKind.Movie, DemoData.Movies.Where(movie => movie.CategoryName is "Familiar" or "Comedia").ToArray()),
            new("scifi", "Ciencia ficción", ContentKind.Movie, DemoData.Movies.Where(movie => movie.CategoryName == "Sci-Fi").ToArray())
        };
        // The feed's first list is always empty; only sections are filled.
        return Delayed(new HomeFeed([], sections), cancellationToken);
    }

    public Task<IReadOnlyList<MediaItem>> GetSpotlightAsync(CancellationToken cancellationToken = default)
        => Delayed<IReadOnlyList<MediaItem>>(DemoData.Movies.Take(5).ToArray(), cancellationToken);

    public Task SetFavoriteAsync(string registroId, string usercode, bool favorite, CancellationToken cancellationToken = default)
    {
        // The lock keeps overlapping calls from corrupting the HashSet; adding an existing id or
        // removing a missing one changes nothing.
        lock (_sync)
        {
            if (favorite) _favorites.Add(registroId);
            else _favorites.Remove(registroId);
        }
        // The set is updated before the delay, so cancelling the returned task does not undo the
        // change.
        return Task.Delay(90, cancellationToken);
    }

    public Task RemoveContinueWatchingAsync(string registroId, CancellationToken cancellationToken = default)
        => Task.Delay(90, cancellationToken);

    public Task<SearchResponse> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        var normalized = query.Trim();
        // A blank or whitespace-only query short-circuits to SearchResponse.Empty without scanning
        // anything.
        if (normalized.Length == 0) return Delayed(SearchResponse.Empty, cancellationToken);

        var movies = DemoData.Movies.Where(item => Matches(item, normalized)).ToArray();
        var series = DemoData.Series.Where(item => Matches(item, normalized)).ToArray();
        // Channels are matched through the item each LiveChannel wraps, and the live catalog is
        // rebuilt for this.
        var channels = BuildLiveCatalog().Channels.Select(channel => channel.Channel).Where(item => Matches(item, normalized)).ToArray();
        List<CatalogSection> sections = [];
        if (movies.Length > 0) sections.Add(new CatalogSection("movies", "Películas", ContentKind.Movie, movies));
        if (series.Length > 0) sections.Add(new CatalogSection("series", "Series", ContentKind.Series, series));
        if (channels.Length > 0) sections.Add(new CatalogSection("channels", "Canales", ContentKind.Channel, channels));
        // Sections appear only for non-empty groups, and the flat list keeps the order movies,
        // series, channels.
        return Delayed(new SearchResponse([.. movies, .. series, .. channels], sections), cancellationToken);
    }

    public Task<IReadOnlyList<string>> SuggestAsync(string query, CancellationToken cancellationToken = default)
    {
        var normalized = query.Trim();
        // Queries shorter than two characters after trimming return no suggestions.
        if (normalized.Length < 2) return Delayed<IReadOnlyList<string>>([], cancellationToken);
        // Only titles are searched; case-insensitive duplicates keep their first occurrence,
        // movies before series, and at most eight are returned.
        var suggestions = DemoData.Movies.Concat(DemoData.Series)
            .Select(item => item.Title)
            .Where(title => title.ContainsNormalized(normalized))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
        return Delayed<IReadOnlyList<string>>(suggestions, cancellationToken);
    }

    /// <summary>
    /// An item matches when the query occurs in its title, category or description.
    /// </summary>
    private static bool Matches(MediaItem item, string query)
        => item.Title.ContainsNormalized(query) || item.CategoryName.ContainsNormalized(query) || item.Description.ContainsNormalized(query);

    private static IReadOnlyList<CatalogSection> BuildCatalogSections()
    {
        // The two full-list sections always come first, followed by one section per movie
        // category.
        var sections = new List<CatalogSection>
        {
            new("movies", "Películas", ContentKind.Movie, DemoData.Movies),
            new("series", "Series", ContentKind.Series, DemoData.Series)
        };

        // Movies without a category are grouped under "Otros"; groups are sorted by name, and each
        // section id is the slug of that name.
        foreach (var group in DemoData.Movies.GroupBy(movie => movie.CategoryName ?? "Otros").OrderBy(group => group.Key))
            sections.Add(new CatalogSection(group.Key.Slugify(), group.Key, ContentKind.Movie, [.. group]));
        return sections;
    }

    private static LiveCatalog BuildLiveCatalog()
    {
        // Now is read once so that every channel's schedule lines up against the same instant.
        var now = DateTimeOffset.Now;
        var channels = DemoData.Channels.Select((channel, index) =>
        {
            // A channel's position in DemoData.Channels is the seed, so reordering that list
            // changes every schedule and which featured match a sports channel shows.
            var schedule = BuildSchedule(channel.CategoryName, now, index);
            return new LiveChannel(channel, schedule);
        }).ToArray();
        // Blank categories are dropped and duplicates differing only in case keep their first
        // spelling, in channel order.
        var categories = channels.Select(channel => channel.CategoryName)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(category => category!)
            .ToArray();
        return new LiveCatalog(1, channels, categories);
    }

    private static IReadOnlyList<EpgProgram> BuildSchedule(string? category, DateTimeOffset now, int seed)
    {
        // Truncating to the hour makes program start times whole hours plus duration sums; at
        // 14:37 the schedule starts at 12:00.
        var hour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Offset);
        var start = hour.AddHours(-2);
        var schedule = new List<EpgProgram>();
        var titles = category switch
        {
            "Deportes" => new[] { "Previa deportiva", "Partido en vivo", "Análisis táctico", "Resumen de la jornada", "Rueda de prensa" },
            "Noticias" => new[] { "Primera edición", "Noticias de la mañana", "Cobertura especial", "Mesa de análisis", "Noticias de la noche" },
            "Cine" => new[] { "Cine de estreno", "Clásicos del cine", "Noche de suspense", "Grandes éxitos", "Cortometrajes" },
            "Infantil" => new[] { "Aventuras animadas", "Aprende jugando", "Series infantiles", "Película familiar", "Historias para soñar" },
            "Música" => new[] { "Top 20", "Clásicos de siempre", "Sesión acústica", "Videoclips", "Backstage" },
            "Documentales" => new[] { "Planeta Tierra", "Ingeniería extrema", "Historia viva", "Vida salvaje", "Misterios del océano" },
            _ => new[] { "Programa especial", "Actualidad", "Entrevista", "Magazine", "Edición especial" }
        };
        // The duration sequence repeats every five programs; seed 1 starts at 30 minutes, then 90,
        // 60, 45, 60.
        var durations = new[] { 60, 30, 90, 60, 45 };
        var cursor = start;
        var index = 0;
        var isSports = string.Equals(category, "Deportes", StringComparison.OrdinalIgnoreCase);
        // Programs continue until one ends at or after twelve hours ahead of now, so the last
        // program can run past that bound.
        while (cursor < now.AddHours(12))
        {
            var minutes = durations[(index + seed) % durations.Length];
            // Only the third program of a sports channel is featured, and only seeds 0–3 have a
            // match; other seeds fall back to the regular title.
            var featured = isSports && index == 2 ? FeaturedMatch(seed) : null;
            var title = featured?.Title ?? titles[(index + seed) % titles.Length];
            var end = cursor.AddMinutes(minutes);
            // Featured programs use the league instead of the title and category in their
            // description and carry it as their only detail line.
            schedule.Add(new EpgProgram(title, cursor, end, featured is null ? $"{title} · {category ?? "General"} · {cursor:HH:mm} - {end:HH:mm}" : $"{featured.League} · {cursor:HH:mm} - {end:HH:mm}")
            {
                DetailLines = featured is null ? [] : [featured.League],
                HomeTeamLogo = featured?.HomeLogo,
                AwayTeamLogo = featured?.AwayLogo,
                HomeScore = featured?.HomeScore,
                AwayScore = featured?.AwayScore
            });
            cursor = end;
            index++;
        }
        return schedule;
    }

    private sealed record Featured(string Title, string League, int? HomeScore, int? AwayScore, string? HomeLogo, string? AwayLogo);

    /// <summary>
    /// Seed 3 yields an event without scores or logos, so those program fields stay null.
    /// </summary>
    private static Featured? FeaturedMatch(int seed) => seed switch
    {
        0 => new("América vs Guadalajara", "LIGA MX", 2, 1, "https://a.espncdn.com/i/teamlogos/soccer/500/227.png", "https://a.espncdn.com/i/teamlogos/soccer/500/219.png"),
        1 => new("Lakers vs Celtics", "NBA", 98, 102, "https://a.espncdn.com/i/teamlogos/nba/500/lal.png", "https://a.espncdn.com/i/teamlogos/nba/500/bos.png"),
        2 => new("Real Madrid vs Barcelona", "LALIGA", 1, 1, "https://a.espncdn.com/i/teamlogos/soccer/500/86.png", "https://a.espncdn.com/i/teamlogos/soccer/500/83.png"),
        3 => new("Gran Premio de México", "F1", null, null, null, null),
        _ => null
    };

    private static string EpisodeTitle(string series, int season, int episode)
    {
        var names = new[]
        {
            "El comienzo", "Punto de quiebre", "Secretos revelados", "Sin salida", "La alianza",
            "Reencuentro", "Decisiones", "Tormenta", "El final", "Nuevo amanecer"
        };
        // The name index is (season × 3 + episode) mod 10; season 2, episode 5 gives 11 mod 10 =
        // 1, the second name, so names repeat across seasons.
        return $"{series} · {names[(season * 3 + episode) % names.Length]}";
    }

    /// <summary>
    /// The value is computed before this is called, so the delay never changes it; a cancelled
    /// token makes the awaited Task.Delay throw TaskCanceledException instead of returning.
    /// </summary>
    private static async Task<T> Delayed<T>(T value, CancellationToken cancellationToken)
    {
        await Task.Delay(110, cancellationToken);
        return value;
    }
}
