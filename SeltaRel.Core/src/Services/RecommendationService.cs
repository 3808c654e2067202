/*
 * Ranks catalog items for a profile. Build collects candidates from a HomeFeed's spotlight and its
 * non-sports sections, Rank takes a list supplied by the caller, and both pass their candidates to
 * RankCore. RankCore turns explicit taste, seeds, favorites, like/dislike feedback, recent history
 * and watched keys into genre and platform weights. It then drops anything already seen, hidden,
 * seeded or finished and gives each remaining item an additive score. The scored list is picked in
 * two passes: first under per-series, per-category and per-platform caps, then without caps to
 * fill any empty slots. The service keeps no state between calls, and every lookup table is
 * rebuilt on each call.
 */
using System.Globalization;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Recomendaciones personalizadas del servidor (estilo Netflix "Para ti"): puntúa los ítems del
/// catálogo con una mezcla del historial de visionado y de un gusto por géneros que la app elige
/// activamente (<see cref="ProfileTaste"/>: semillas de la onda de entrada, ítems marcados con
/// me gusta y géneros apagados, como géneros reportados). Todo funciona off-line sobre el catálogo
/// que ya cargó la app, sin consultas extra al servidor.
/// </summary>
public sealed class RecommendationService
{
    /// <summary>
    /// Fixed id of the section that Build returns.
    /// </summary>
    private const string SectionId = "recommendations:for-you";

    /// <summary>Géneros preferidos según el momento del día local del dispositivo.</summary>
    private static readonly string[] MorningGenres = ["familia", "familiar", "infantil", "animacion", "comedia", "documental"];
    private static readonly string[] AfternoonGenres = ["accion", "aventura", "deportes", "comedia", "drama"];
    private static readonly string[] EveningGenres = ["accion", "suspenso", "terror", "thriller", "drama", "crimen"];
    private static readonly string[] LateNightGenres = ["terror", "suspenso", "thriller", "accion", "ciencia ficcion", "misterio"];

    /// <summary>
    /// Hours 23 through 5 fall to LateNightGenres. RankCore passes the hour of `now` in its own
    /// offset.
    /// </summary>
    private static string[] TimeGenres(int hour) => hour switch
    {
        >= 6 and < 12 => MorningGenres,
        >= 12 and < 18 => AfternoonGenres,
        >= 18 and < 23 => EveningGenres,
        _ => LateNightGenres
    };

    /// <summary>
    /// Construye la sección "Para ti" para la pantalla de inicio, o <c>null</c> cuando no hay
    /// candidatos que recomendar.
    /// </summary>
    public CatalogSection? Build(
        HomeFeed feed,
        IReadOnlyList<WatchProgress> history,
        IReadOnlyList<MediaItem> favorites,
        ProfileTaste taste,
        int limit = 20,
        IReadOnlyDictionary<string, bool>? feedback = null,
        DateTimeOffset? now = null,
        IReadOnlySet<string>? watched = null)
    {
        // A null feed or a non-positive limit gives the caller null instead of an empty section.
        if (feed is null || limit <= 0) return null;

        // Candidates are deduplicated by SameItemKey. Spotlight items are added first, so they win
        // over copies found in sections.
        var candidates = CollectCandidates(feed);
        if (candidates.Count == 0) return null;

        // The spotlight is passed separately so that items also shown there earn the +20 spotlight
        // bonus.
        var ranked = RankCore(candidates, feed.Spotlight, history, favorites, taste, limit, feedback, now, watched);
        if (ranked is null) return null;

        // Personalized is true only when taste genres, favorite genres or history/watched genres
        // exist. Loved genres, seeds or feedback on their own still produce the "Descubre algo
        // nuevo" title.
        var title = ranked.Value.Personalized ? "Recomendado para ti" : "Descubre algo nuevo";
        return new CatalogSection(SectionId, title, ContentKind.Unknown, ranked.Value.Items);
    }

    /// <summary>
    /// Ranking para un escaparate dentro de un catálogo ya cargado (pantalla de Series o de
    /// Películas): elige entre los <paramref name="items"/> indicados sin tocar secciones del
    /// servidor. El llamador decide si el ranking se ve como "Para ti" (much historial/gusto) o
    /// como un adelanto de novedades.
    /// </summary>
    public IReadOnlyList<MediaItem> Rank(
        IReadOnlyList<MediaItem> items,
        IReadOnlyList<WatchProgress> history,
        IReadOnlyList<MediaItem> favorites,
        ProfileTaste taste,
        int limit = 5,
        IReadOnlyDictionary<string, bool>? feedback = null,
        DateTimeOffset? now = null,
        IReadOnlySet<string>? watched = null)
    {
        if (items is null || items.Count == 0 || limit <= 0) return [];
        // Unlike Build, duplicates in the input are not collapsed before ranking.
        var candidates = items.Where(IsCandidate).ToList();
        if (candidates.Count == 0) return [];
        // An empty spotlight means no item gets the spotlight bonus, and a null result from
        // RankCore becomes an empty list.
        return RankCore(candidates, [], history, favorites, taste, limit, feedback, now, watched)?.Items ?? [];
    }

    /// <summary>Puntúa y ordena los candidatos. <c>null</c> cuando nada es válido para recomendar.</summary>
    private (List<MediaItem> Items, bool Personalized)? RankCore(
        List<MediaItem> candidates,
        IReadOnlyList<MediaItem> spotlight,
        IReadOnlyList<WatchProgress>? history,
        IReadOnlyList<MediaItem>? favorites,
        ProfileTaste taste,
        int limit,
        IReadOnlyDictionary<string, bool>? feedback,
        DateTimeOffset? now,
        IReadOnlySet<string>? watched = null)
    {
        // Null arguments are swapped for empty collections so that later steps can read them
        // without null checks.
        history ??= [];
        watched ??= new HashSet<string>();
        favorites ??= [];
        taste ??= new ProfileTaste();
        feedback ??= new Dictionary<string, bool>();

        // These lookups map history entries back to catalog items. TryAdd keeps the first
        // candidate when ids or normalized titles collide.
        var byId = new Dictionary<string, MediaItem>(StringComparer.OrdinalIgnoreCase);
        var byTitleKey = new Dictionary<string, MediaItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in candidates)
        {
            byId.TryAdd(item.Id, item);
            byTitleKey.TryAdd(NormalizeTitle(item.Title), item);
        }

        // Sesgo de afinidad explícita (like/dislike): elementos marcados con me gusta y sus
        // géneros suben; elementos marcados con no me gusta y sus géneros principales bajan.
        var feedbackBoost = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in candidates)
        {
            // Only candidates in this catalog contribute, so feedback for ids outside it adds no
            // genres here. A true value marks a like and a false value a hide.
            if (feedback.TryGetValue(item.Id, out var liked) && liked)
                foreach (var genre in GenresOf(item))
                    feedbackBoost.Add(genre);
        }
        var feedbackPenalty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in candidates)
        {
            // For a dislike only the leading genre from GenresOf is penalized, so an item tagged
            // "terror, drama" penalizes terror but not drama.
            if (feedback.TryGetValue(item.Id, out var liked) && !liked)
                foreach (var genre in GenresOf(item).Take(1))
                    feedbackPenalty.Add(genre);
        }

        // Favorite ids make an item boosted, which exempts it from the penalty and disliked-genre
        // filters below.
        var favoriteKeys = favorites.Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Taste genres are normalized like item genres so that membership tests compare canonical
        // keys.
        var tasteGenres = new HashSet<string>(
            taste.Genres.Select(NormalizeGenre).Where(value => value.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var lovedGenres = new HashSet<string>(
            taste.LovedGenres.Select(NormalizeGenre).Where(value => value.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var dislikedGenres = new HashSet<string>(
            taste.DislikedGenres.Select(NormalizeGenre).Where(value => value.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // These values are later compared against "movie" and "series" only.
        var contentKinds = new HashSet<string>(
            taste.ContentKinds.Select(value => value?.Trim().ToLowerInvariant() ?? string.Empty).Where(value => value.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var seedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seedGenres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each seed contributes its id (excluded from results), its genres (split on the same
        // separators as item genres) and its category name (treated as a genre).
        foreach (var seed in taste.Seeds)
        {
            if (!string.IsNullOrWhiteSpace(seed.Id)) seedIds.Add(seed.Id);
            if (!string.IsNullOrWhiteSpace(seed.Genres))
                foreach (var g in seed.Genres.Split(new[] { ',', '|', '/', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var normalized = NormalizeGenre(g);
                    if (normalized.Length > 0) seedGenres.Add(normalized);
                }
            if (!string.IsNullOrWhiteSpace(seed.Category))
            {
                var normalized = NormalizeGenre(seed.Category);
                if (normalized.Length > 0) seedCategories.Add(normalized);
            }
        }

        // Perfil a partir de los favoritos: géneros, plataformas y series con interés activo.
        var genreWeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var platformWeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var interestSeriesIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in favorites)
        {
            // Each favorite adds 1 per genre and per platform, so two favorites tagged comedia
            // give comedia a weight of 2.
            foreach (var genre in GenresOf(item)) genreWeights[genre] = genreWeights.GetValueOrDefault(genre) + 1;
            if (PlatformOf(item) is { } p) platformWeights[p] = platformWeights.GetValueOrDefault(p) + 1;
            // Series of favorites later earn the +55 active-interest bonus.
            if (!string.IsNullOrWhiteSpace(item.SeriesId)) interestSeriesIds.Add(item.SeriesId);
        }

        // Perfil aprendido del historial reciente y de lo ya visto: géneros y plataformas ponderados.
        var ownerGenreWeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var ownerPlatformWeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Channels are skipped and only the 30 most recently updated entries are kept. These
        // entries drive both the learned weights and the already-seen exclusion.
        var recentEntries = history
            .Where(entry => entry.KindValue != ContentKind.Channel)
            .OrderByDescending(entry => entry.UpdatedAt)
            .Take(30)
            .ToArray();
        var allRecentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var allRecentTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recentSeriesKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in recentEntries)
        {
            // Both the entry title and its series title are stored normalized, so any candidate
            // whose title matches either one is excluded later.
            allRecentIds.Add(entry.Id);
            allRecentTitles.Add(NormalizeTitle(entry.Title));
            if (!string.IsNullOrWhiteSpace(entry.SeriesId)) recentSeriesKeys.Add(entry.SeriesId);
            if (!string.IsNullOrWhiteSpace(entry.SeriesTitle)) allRecentTitles.Add(NormalizeTitle(entry.SeriesTitle));
        }
        // Peso por recencia: los 5 más recientes valen 3, hasta el 12.º valen 2 y el resto 1.
        for (var index = 0; index < recentEntries.Length; index++)
        {
            var entry = recentEntries[index];
            var weight = index < 5 ? 3 : index < 12 ? 2 : 1;
            // An entry is matched to a catalog item by id, then by its own title, then by its
            // series title. Entries that match nothing add no weight.
            var item = byId.GetValueOrDefault(entry.Id)
                ?? byTitleKey.GetValueOrDefault(CleanTitle(entry.Title))
                ?? byTitleKey.GetValueOrDefault(CleanTitle(entry.SeriesTitle ?? string.Empty));
            if (item is not null)
            {
                foreach (var genre in GenresOf(item)) ownerGenreWeights[genre] = ownerGenreWeights.GetValueOrDefault(genre) + weight;
                if (PlatformOf(item) is { } platform) ownerPlatformWeights[platform] = ownerPlatformWeights.GetValueOrDefault(platform) + weight;
            }
        }

        // Ya vistos del catálogo actual: cruce con las watched-keys del cliente.
        foreach (var item in candidates)
        {
            // Watched candidates add a flat 2 per genre and platform, on top of any history
            // weight. They are then excluded from the results below.
            if (!WatchedService.Contains(watched, item)) continue;
            foreach (var genre in GenresOf(item)) ownerGenreWeights[genre] = ownerGenreWeights.GetValueOrDefault(genre) + 2;
            if (PlatformOf(item) is { } platform) ownerPlatformWeights[platform] = ownerPlatformWeights.GetValueOrDefault(platform) + 2;
        }

        var hasProfile = tasteGenres.Count > 0 || genreWeights.Count > 0 || ownerGenreWeights.Count > 0;
        var scored = new List<(MediaItem Item, double Score)>(candidates.Count);
        foreach (var item in candidates)
        {
            var candidateTitleKey = NormalizeTitle(item.Title);
            // Ya visto (historial, serie del historial, o watched-keys del cliente): fuera.
            if (allRecentIds.Contains(item.Id) || allRecentTitles.Contains(candidateTitleKey)
                || WatchedService.Contains(watched, item)) continue;
            // A false value on the item's own id hides that item.
            if (feedback.TryGetValue(item.Id, out var itemLiked) && !itemLiked) continue; // ocultados
            // A false value on the series id hides every item of that series.
            if (item.SeriesId is { } seriesKey && feedback.TryGetValue(seriesKey, out var seriesLiked) && !seriesLiked) continue;
            // Boosted items (liked or favorite) bypass the two first-genre filters below but none
            // of the other exclusions.
            var boosted = (feedback.TryGetValue(item.Id, out var liked) && liked) || favoriteKeys.Contains(item.Id);
            if (!boosted && feedbackPenalty.Count > 0
                && GenresOf(item).FirstOrDefault() is { } dominantGenre
                && feedbackPenalty.Contains(dominantGenre)) continue;
            if (seedIds.Contains(item.Id)) continue; // ya elegido como semilla
            // A seed that is a series also excludes every episode or item carrying that series id.
            if (!string.IsNullOrWhiteSpace(item.SeriesId) && seedIds.Contains(item.SeriesId)) continue;
            if (!boosted && dislikedGenres.Count > 0
                && GenresOf(item).FirstOrDefault() is { } firstGenre
                && dislikedGenres.Contains(firstGenre)) continue; // no-me-gusta
            // IsFinished scans the whole history, not just the 30 recent entries, and also matches
            // by series id.
            if (IsFinished(item, history)) continue;

            double score = 0;
            // Points add up per genre. Example: genres "Acción, Drama" with taste genre accion and
            // a learned drama weight of 6 give 45 + (18 + min(42, 36)) = 99 before the other
            // bonuses.
            foreach (var genre in GenresOf(item))
            {
                if (tasteGenres.Contains(genre)) score += 45;
                if (lovedGenres.Contains(genre)) score += 95;
                if (seedGenres.Contains(genre)) score += 40; // semilla de la onda de entrada
                // A favorite weight of 1 gives 40, and a weight of 3 or more reaches the cap of
                // 60.
                if (genreWeights.TryGetValue(genre, out var weight)) score += 30 + Math.Min(30, weight * 10);
                // The owner weight reaches its cap at 7: 18 + 42 = 60.
                if (ownerGenreWeights.TryGetValue(genre, out var ownerWeight)) score += 18 + Math.Min(42, ownerWeight * 6);
                if (feedbackBoost.Contains(genre)) score += 25; // afinidad explícita de los últimos reportes
            }
            // seedCategories never holds an empty key, so an item without a category never earns
            // this bonus.
            if (seedCategories.Contains(NormalizeGenre(item.CategoryName))) score += 30;
            // Only Movie and Series map to a kind key, so episodes and other kinds never earn the
            // kind bonus.
            var kindKey = item.Kind switch { ContentKind.Movie => "movie", ContentKind.Series => "series", _ => null };
            if (kindKey is not null && contentKinds.Contains(kindKey)) score += 25;
            // The 1.2 factor scales only the points gathered so far (genre, category and kind);
            // later bonuses are not scaled. In the example above, an evening hour with accion
            // gives 99 → 118.8. A null `now` skips this step.
            if (now is { } at && GenresOf(item).Any(genre => TimeGenres(at.Hour).Contains(genre))) score *= 1.2;
            // The series like (+40) applies only when the item itself carries no like.
            if (feedback.TryGetValue(item.Id, out var itemLikedForScore) && itemLikedForScore) score += 60;
            else if (item.SeriesId is { } seriesKeyForScore && feedback.TryGetValue(seriesKeyForScore, out var seriesLikedForScore) && seriesLikedForScore) score += 40;
            // Applies when the series comes from a favorite or from the recent history, even
            // though the seen items of that series were already excluded.
            if (!string.IsNullOrWhiteSpace(item.SeriesId) && (interestSeriesIds.Contains(item.SeriesId) || recentSeriesKeys.Contains(item.SeriesId))) score += 55; // interés activo en la serie
            if (PlatformOf(item) is { } itemPlatform)
            {
                // A platform weight of 2 gives 12 + 12 = 24, and the cap of 30 is reached at 3.
                if (platformWeights.TryGetValue(itemPlatform, out var weight)) score += 12 + Math.Min(18, weight * 6);
                // The bonus caps at 20 once the owner platform weight reaches 4.
                if (ownerPlatformWeights.TryGetValue(itemPlatform, out var ownerWeight)) score += 8 + Math.Min(12, ownerWeight * 3);
            }
            // Only the exact string "1" counts.
            if (item.Extra.TryGetValue("vod", out var vod) && vod == "1") score += 8; // preferir contenido bajo demanda
            // Rank passes an empty spotlight, so items ranked there never get this bonus.
            if (spotlight.Any(highlight => SameItem(highlight, item))) score += 20; // empuja novedades de Inicio
            // Covers the current year and the one before, using the device clock when `now` is
            // null.
            if (item.Year is { } year && year >= (now?.Year ?? DateTime.Now.Year) - 1) score += 6;
            // A rating of "7.5" adds 15. Invariant parsing with NumberStyles.Float rejects a comma
            // decimal such as "7,5", which adds 0.
            score += ParseRating(item.Rating) * 2;
            // Adds at most 0.6, so it only reorders items whose scores lie within 0.6 of each
            // other.
            score += Jitter(item.Id); // rompe empates entre candidatos equivalentes

            scored.Add((item, score));
        }

        // Null here means every candidate was excluded.
        if (scored.Count == 0) return null;

        // Orden principal por puntaje; desempate por título.
        var ordered = scored
            .OrderByDescending(entry => entry.Score)
            .ThenBy(entry => entry.Item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(entry => entry.Item);

        // `ordered` is a deferred LINQ query, so it is sorted again each time a pass enumerates
        // it. Exact score ties are ordered by title using the current culture.
        var picked = new List<MediaItem>(limit);
        var usedSeries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var categoryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var genreCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // With limit 20 the caps are 7 per category and 10 per platform; with limit 5 they are 3
        // and 4.
        int maxPerCategory = Math.Max(3, (int)Math.Ceiling(limit / 3d));
        int maxPerGenre = Math.Max(4, (int)Math.Ceiling(limit / 2d));

        // Primera pasada: priorizar variedad (una ficha por serie y no copar un solo género).
        foreach (var item in ordered)
        {
            if (picked.Count >= limit) break;
            // The series is recorded only once one of its items passes the category and platform
            // caps, so a series rejected by a cap stays available for later items.
            if (!string.IsNullOrWhiteSpace(item.SeriesId) && usedSeries.Contains(item.SeriesId)) continue;
            // Items without a category are counted under the name of their kind.
            var category = item.CategoryName ?? item.Kind.ToString();
            if (categoryCounts.GetValueOrDefault(category) >= maxPerCategory) continue;
            // This variable holds PlatformOf, so the maxPerGenre cap counts items per platform
            // key. Items without platforms are never capped here.
            var genre = PlatformOf(item);
            if (genre is not null && genreCounts.GetValueOrDefault(genre) >= maxPerGenre) continue;
            picked.Add(item);
            if (!string.IsNullOrWhiteSpace(item.SeriesId)) usedSeries.Add(item.SeriesId);
            categoryCounts[category] = categoryCounts.GetValueOrDefault(category) + 1;
            if (genre is not null) genreCounts[genre] = genreCounts.GetValueOrDefault(genre) + 1;
        }

        // Segunda pasada: si quedaron huecos, completa sin límites manteniendo el mejor orden.
        if (picked.Count < limit)
        {
            // The second pass walks again from the top score and ignores the category and platform
            // caps.
            foreach (var item in ordered)
            {
                if (picked.Count >= limit) break;
                // Between this check and the duplicate check below, an item whose series is
                // already in the list is never added in this pass.
                if (!string.IsNullOrWhiteSpace(item.SeriesId)
                    && usedSeries.Contains(item.SeriesId)
                    && !picked.Any(existing => existing.SeriesId == item.SeriesId && SameItem(existing, item))) continue;
                // This compares by id or SameItemKey, which skips the items picked in the first
                // pass.
                if (picked.Any(existing => SameItem(existing, item))) continue;
                picked.Add(item);
                if (!string.IsNullOrWhiteSpace(item.SeriesId)) usedSeries.Add(item.SeriesId);
            }
        }

        if (picked.Count == 0) return null;
        // The list may be shorter than limit when too few candidates survive.
        return (picked, hasProfile);
    }

    /// <summary>
    /// Channels, Unknown kinds, blank titles and items that SportsContentFilter flags as sports are
    /// never candidates.
    /// </summary>
    private static bool IsCandidate(MediaItem? item)
        => item is not null && item.Kind is not ContentKind.Channel and not ContentKind.Unknown
           && !string.IsNullOrWhiteSpace(item.Title)
           && !SportsContentFilter.IsSportsItem(item);

    private static List<MediaItem> CollectCandidates(HomeFeed feed)
    {
        var items = new List<MediaItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The local function shares `seen` and `items`, so the first item seen for each key wins.
        void TryAdd(MediaItem? item)
        {
            if (!IsCandidate(item)) return;
            var key = SameItemKey(item!);
            if (seen.Add(key)) items.Add(item!);
        }

        foreach (var item in feed.Spotlight) TryAdd(item);
        foreach (var section in feed.Sections)
        {
            // Whole sections are skipped when their title or id is flagged as sports. Spotlight
            // items are filtered only one by one.
            if (SportsContentFilter.IsSportsSection(section.Title) || SportsContentFilter.IsSportsSection(section.Id)) continue;
            foreach (var item in section.Items) TryAdd(item);
        }
        return items;
    }

    /// <summary>
    /// A completed entry matches by id, by normalized title or by shared series id. So one
    /// completed entry that carries a series id hides every candidate of that series.
    /// </summary>
    private static bool IsFinished(MediaItem item, IReadOnlyList<WatchProgress> history)
    {
        foreach (var entry in history)
            if (entry.Completed && SameItem(item, entry.Id, entry.Title, entry.SeriesId)) return true;
        return false;
    }

    private static bool SameItem(MediaItem item, WatchProgress entry) =>
        SameItem(item, entry.Id, entry.Title, entry.SeriesId);

    /// <summary>
    /// Series ids are compared only when both are non-blank.
    /// </summary>
    private static bool SameItem(MediaItem item, string id, string title, string? seriesId) =>
        item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
        || NormalizeTitle(item.Title) == NormalizeTitle(title)
        || (!string.IsNullOrWhiteSpace(seriesId) && !string.IsNullOrWhiteSpace(item.SeriesId)
            && item.SeriesId.Equals(seriesId, StringComparison.OrdinalIgnoreCase));

    private static bool SameItem(MediaItem left, MediaItem right) =>
        left.Id.Equals(right.Id, StringComparison.OrdinalIgnoreCase)
        || SameItemKey(left) == SameItemKey(right);

    /// <summary>
    /// Public access to the same key that is used to deduplicate candidates.
    /// </summary>
    public static string Key(MediaItem item) => SameItemKey(item);

    /// <summary>
    /// An episode of series "s1", season 2, episode 3 gives "ep:s1:2:3", and a movie titled "El
    /// Padrino" gives "t:elpadrino|Movie". Episodes without a series id fall back to the title key.
    /// </summary>
    private static string SameItemKey(MediaItem item)
    {
        if (item.Kind == ContentKind.Episode && !string.IsNullOrWhiteSpace(item.SeriesId))
        {
            return $"ep:{item.SeriesId}:{item.SeasonNumber}:{item.EpisodeNumber}";
        }
        return $"t:{NormalizeTitle(item.Title)}|{item.Kind}";
    }

    /// <summary>
    /// Lazy sequence: the "genres" extra comes first and the category last. The first value acts as
    /// the dominant genre for the penalty and disliked filters. A category equal to a listed genre
    /// is yielded twice and scores twice.
    /// </summary>
    private static IEnumerable<string> GenresOf(MediaItem item)
    {
        if (item.Extra.TryGetValue("genres", out var genres) && !string.IsNullOrWhiteSpace(genres))
            foreach (var g in genres.Split(new[] { ',', '|', '/', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var normalized = NormalizeGenre(g);
                if (normalized.Length > 0) yield return normalized;
            }
        if (!string.IsNullOrWhiteSpace(item.CategoryName))
        {
            var normalized = NormalizeGenre(item.CategoryName);
            if (normalized.Length > 0) yield return normalized;
        }
    }

    /// <summary>Plataforma del primer valor del campo <c>platforms</c>.</summary>
    private static string? PlatformOf(MediaItem item)
    {
        if (item.Extra.TryGetValue("platforms", out var platforms) && !string.IsNullOrWhiteSpace(platforms))
        {
            // Only the first comma-separated entry is used, passed as it is to
            // PlatformBranding.Key.
            return PlatformBranding.Key(platforms.Split(',')[0]);
        }
        return null;
    }

    /// <summary>
    /// Normaliza género/categoría a una clave canónica: sin acentos (NFD + no-marcas), minúsculas
    /// invariantes, separadores (guión, guión bajo, espacios) colapsados a un único espacio y `Trim`.
    /// Así "Ciencia ficción"/"Ciencia-Ficción"/"ciencia ficcion" caen en la misma clave.
    /// </summary>
    private static string NormalizeGenre(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var decomposed = value.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decomposed.Length);
        // Other punctuation is dropped without adding a separator, so "Acción & Aventura" becomes
        // "accion aventura".
        foreach (var character in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
            else if (character is ' ' or '-' or '_')
            {
                // Colapsa separadores consecutivos en un único espacio.
                if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
            }
        }
        // The final Trim removes the trailing space left when the value ends with a separator.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Keeps only letters and digits, so "Spider-Man: Lejos de casa" becomes
    /// "spidermanlejosdecasa". Titles that differ only in punctuation, spacing, case or accents
    /// compare equal.
    /// </summary>
    private static string NormalizeTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var decomposed = value.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(character)) builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Same result as NormalizeTitle, so byTitleKey lookups use the key it was built with.
    /// </summary>
    private static string CleanTitle(string? value) => NormalizeTitle(value);

    private static double ParseRating(string? value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rating) ? rating : 0;

    /// <summary>Pequeña variación determinista por id: rompe empates sin ser aleatoria.</summary>
    private static double Jitter(string id)
    {
        // Uses a fixed character hash instead of string.GetHashCode, which .NET randomizes per
        // process, so an id gets the same offset on every run. Example: "a" gives 17 * 31 + 97 =
        // 624, and 624 % 7 = 1, so the offset is 0.1.
        var h = 17;
        // Overflow wraps under default unchecked arithmetic. Math.Abs then turns the remainder,
        // between -6 and 6, into 0 to 6.
        foreach (var character in id) h = h * 31 + character;
        return (Math.Abs(h % 7)) / 10d; // 0.0–0.6
    }
}
