/*
 * Turns loosely shaped JSON from a media service into the app's model records: catalog items and
 * sections, series with seasons, live channels with programme guides, subscriber and license
 * status, version info, stream links, search results and suggestions. Most public mappers first
 * unwrap or probe the root, then read fields through ApiJson using lists of alternative key names,
 * so one mapper copes with several payload spellings. MapItem is the shared core, and the list,
 * section, detail, search and live-catalog mappers build on it and deduplicate by a "Kind:Id" key.
 * Kind inference and URL normalization run inside MapItem, so a base URI passed at the top reaches
 * every image and stream link it maps.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;
using System.Text.Json;
namespace SeltaRel.Core.Json;
internal static class MediaMapper
{
    /// <summary>
    /// Candidate keys for a non-channel item's identifier, handed to the lookup in this order; "id"
    /// sits after several more specific keys. ResolveId switches to ChannelIdNames for channels.
    /// </summary>
    private static readonly string[] IdNames = ["registroId", "registro", "cmDataId", "liveid", "id", "codeId", "contentId", "codigo", "code", "uuid", "_id"];
    /// <summary>
    /// Channel identifier keys put codeId first. The resulting Id is also the key used to attach
    /// external EPG entries in MapLiveCatalog, so reordering this list can change which programmes
    /// a channel receives.
    /// </summary>
    private static readonly string[] ChannelIdNames = ["codeId", "channelId", "canalId", "channelCode", "id", "liveid", "codigo", "code", "uuid"];
    private static readonly string[] TitleNames = ["title", "name", "titulo", "nombre", "displayName", "channelName", "programName", "label"];
    private static readonly string[] DescriptionNames = ["description", "synopsis", "overview", "plot", "descripcion", "descripcionEvento", "sinopsis", "resumen", "longDescription"];
    /// <summary>
    /// "imagen", "poster" and "imglink" also appear in LogoNames, so one image field can serve as
    /// either poster or logo depending on the kind.
    /// </summary>
    private static readonly string[] PosterNames = ["HDPosterUrl", "hdPosterUrl", "poster", "posterUrl", "cover", "coverUrl", "image", "imageUrl", "artwork", "portada", "imagen", "thumbnail", "thumb", "imglink", "imgPortrait", "imgLandscape"];
    /// <summary>
    /// Channel logo keys, which MapItem tries first for channels before falling back to
    /// PosterNames.
    /// </summary>
    private static readonly string[] LogoNames = ["logo", "logoUrl", "channelLogo", "icon", "iconUrl", "imagen", "poster", "imglink"];
    /// <summary>
    /// "imgLandscape" is shared with PosterNames, so a single landscape image can fill both the
    /// poster and the backdrop.
    /// </summary>
    private static readonly string[] BackdropNames = ["HdBackgroundImageUrl", "hdBackgroundImageUrl", "backdrop", "backdropUrl", "fanart", "banner", "heroImage", "wideImage", "background", "coverWide", "imgLandscape"];

    /// <summary>
    /// Maps one JSON object to a MediaItem, or returns null for non-objects and for objects with
    /// neither an identifier nor a title. Kind is inferred before Id and Title because channels
    /// resolve both from different keys than other items.
    /// </summary>
    public static MediaItem? MapItem(JsonElement element, ContentKind fallbackKind, Uri? baseUri)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        var kind = InferKind(element, fallbackKind);
        var id = ResolveId(element, kind);
        var title = ResolveTitle(element, kind);
        // The Id falls back to a slug of the title; the object is dropped only when both are
        // blank, which is what lets MapItems skip empty rows.
        if (string.IsNullOrWhiteSpace(id))
        {
            if (string.IsNullOrWhiteSpace(title)) return null;
            id = TextUtil.Slugify(title);
        }

        // The placeholder title appears only when an id exists but ResolveTitle found no title.
        title ??= "Sin título";
        // Channels prefer logo keys and other kinds prefer poster keys. The two fallbacks try the
        // remaining list, so an object with any image key still gets a poster, and the backdrop
        // below falls back to that poster.
        var posterCandidate = ApiJson.GetString(element, kind == ContentKind.Channel ? LogoNames : PosterNames);
        posterCandidate ??= ApiJson.GetString(element, PosterNames);
        posterCandidate ??= ApiJson.GetString(element, LogoNames);
        var backdropCandidate = ApiJson.GetString(element, BackdropNames) ?? posterCandidate;
        // The year comes from an integer field first; otherwise it is the year of a release date
        // read in UTC.
        var year = ApiJson.GetInt(element, "year", "anio", "releaseYear", "release_year", "anno") ?? ApiJson.GetDate(element, TimeZoneInfo.Utc, "releaseDate", "release_date", "premiereDate", "estreno")?.Year;
        var duration = ApiJson.GetString(element, "duration", "runtime", "length", "duracion", "durationText");
        // A numeric minute count is used only when no textual duration exists; for example
        // durationMinutes 95 gives "95 min".
        if (duration is null && ApiJson.GetInt(element, "durationMinutes", "runtimeMinutes") is { } rawMinutes) duration = $"{rawMinutes} min";
        var rating = ApiJson.GetString(element, "rating", "classification", "ageRating", "parentalRating", "clasificacion");
        // Blank ratings become null and the others are trimmed, so whitespace-only text never
        // reaches Rating.
        rating = string.IsNullOrWhiteSpace(rating) ? null : rating.Trim();
        var starRating = ApiJson.GetInt(element, "starRating", "stars", "score");

        // The raw category string is kept whole in Extra, while CategoryName takes only its first
        // entry: "Acción, Drama" gives CategoryName "Acción" and Extra["categories"] "Acción,
        // Drama".
        var rawCategories = ApiJson.GetString(element, "categories", "categoryName", "category", "genre", "genero", "categoria");
        var category = FirstCategory(rawCategories);
        var categoryId = ApiJson.GetString(element, "categoryId", "category_id", "genreId", "categoriaId");
        var seasonNumber = ApiJson.GetInt(element, "seasonNumber", "season", "temporada", "numeroTemporada");
        var episodeNumber = ApiJson.GetInt(element, "episodeNumber", "episode", "episodio", "numeroEpisodio", "chapter");
        var seriesId = ApiJson.GetString(element, "seriesId", "serieId", "parentId", "showId", "idSerie");
        var seriesTitle = ApiJson.GetString(element, "seriesTitle", "seriesName", "showName", "nombreSerie");
        // An item with no kind signal but a season or episode number is promoted to Episode.
        // ResolveId and ResolveTitle have already run with the unpromoted kind.
        if (kind == ContentKind.Unknown && (episodeNumber is not null || seasonNumber is not null)) kind = ContentKind.Episode;

        var badge = ApiJson.GetString(element, "badge", "quality", "label", "tag", "calidad");
        // The "NUEVO" badge is set only when no explicit badge key exists and a new flag is true.
        if (badge is null && ApiJson.GetBool(element, "isNew", "new", "nuevo") == true) badge = "NUEVO";

        var channelNumber = ApiJson.GetString(element, "channelNumber", "number", "channelNo", "numeroCanal", "position");
        // For channels without a number field, the number is taken from a "/digits" suffix of the
        // name by ExtractChannelNumber.
        if (channelNumber is null && kind == ContentKind.Channel)
            channelNumber = ExtractChannelNumber(ApiJson.GetString(element, "name", "titulo"));

        var contentTypeOrder = ApiJson.GetInt(element, "contentType_order", "contentTypeOrder");
        // Extra is keyed case-insensitively by the lookup name, and only values that were actually
        // found are added.
        var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var extraName in new[] { "hd", "quality", "resolution", "language", "idioma", "subtitle", "audio", "streamFormat", "director", "artist", "trailerUrl", "subtitleConfig" })
        {
            var value = ApiJson.GetString(element, extraName);
            if (value is not null) extra[extraName] = value;
        }
        if (rawCategories is not null) extra["categories"] = rawCategories;
        if (contentTypeOrder is not null) extra["contentTypeOrder"] = contentTypeOrder.Value.ToString();
        if (starRating is not null) extra["starRating"] = starRating.Value.ToString();
        var tags = ApiJson.GetString(element, "tags");
        if (tags is not null) extra["tags"] = tags;
        // MapTracks parses the track strings. The label prefix names unlabeled tracks, so an
        // unlabeled second subtitle track becomes "Subtítulos 2".
        var audioTracks = MapTracks(ApiJson.GetString(element, "audioTracks", "audio_tracks", "audio"), "Audio");
        var subtitleTracks = MapTracks(ApiJson.GetString(element, "subtitleConfig", "subtitle_config", "subtitles"), "Subtítulos");

        return new MediaItem
        {
            Id = id.Trim(),
            Title = title.Trim(),
            Kind = kind,
            Subtitle = ApiJson.GetString(element, "subtitle", "originalTitle", "subtitulo", "titleSeason"),
            Description = ApiJson.GetString(element, DescriptionNames),
            PosterUrl = NormalizeUrl(posterCandidate, baseUri),
            BackdropUrl = NormalizeUrl(backdropCandidate, baseUri),
            StreamUrl = NormalizeUrl(ApiJson.GetString(element, "streamUrl", "playbackUrl", "url", "link", "hls", "src"), baseUri),
            CategoryId = categoryId,
            CategoryName = category,
            SeriesId = seriesId,
            SeriesTitle = seriesTitle,
            SeasonNumber = seasonNumber,
            EpisodeNumber = episodeNumber,
            Year = year,
            Rating = rating,
            Duration = duration,
            ChannelNumber = channelNumber,
            Badge = badge,
            AudioTracks = audioTracks,
            SubtitleTracks = subtitleTracks,
            SkipTimes = MapSkipTimes(element),
            Extra = extra
        };
    }

    /// <summary>
    /// Parses a track description string. A single http(s) URL yields one track labelled with the
    /// prefix, and the markers "episode", "embedded" and "true" yield none. Anything else is read
    /// as '|'-separated tracks made of ','-separated "name:value" fields. For example,
    /// "title:Español,language:Spanish,isolang:spa|language:English" yields track 0 "Español ·
    /// Spanish" with language "spa", and track 1 "English" with language "English". Unknown field
    /// names are ignored.
    /// </summary>
    internal static IReadOnlyList<MediaTrack> MapTracks(string? raw, string labelPrefix)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        var trimmed = raw.Trim();
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return [new MediaTrack(0, labelPrefix, null, trimmed)];
        if (trimmed.Equals("episode", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("embedded", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase))
            return [];

        var tracks = new List<MediaTrack>();
        var counter = 0;
        foreach (var segment in trimmed.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string? title = null, language = null, isoLang = null, url = null;
            int? trackIndex = null;
            foreach (var field in segment.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only the first ':' separates name from value, so a url value keeps its own
                // "https:" colon. A sep of 0 means the name is empty, and the field is skipped.
                var sep = field.IndexOf(':');
                if (sep <= 0) continue;
                var name = field[..sep].Trim().ToLowerInvariant();
                var value = field[(sep + 1)..].Trim();
                switch (name)
                {
                    case "url":
                        url = value;
                        // An index found inside the URL is only a default. An explicit index field
                        // overwrites it whatever the field order, while a later url never replaces
                        // an index that is already set.
                        if (trackIndex is null) trackIndex = ExtractTrackIndex(value);
                        break;
                    case "title":
                        title = value;
                        break;
                    case "language":
                        language = value;
                        break;
                    case "isolang":
                        isoLang = value;
                        break;
                    case "index":
                        if (int.TryParse(value, out var parsed)) trackIndex = parsed;
                        break;
                }
            }

            var parts = new List<string>(2);
            if (!string.IsNullOrWhiteSpace(title)) parts.Add(title);
            // The language is appended only when it differs from the title, so
            // "title:English,language:english" gives just "English".
            if (!string.IsNullOrWhiteSpace(language) && !string.Equals(language, title, StringComparison.OrdinalIgnoreCase)) parts.Add(language);
            var label = parts.Count > 0 ? string.Join(" · ", parts) : $"{labelPrefix} {counter + 1}";
            // Without a parsed index, the track's position in the string is used, and isolang wins
            // over language as the language code.
            tracks.Add(new MediaTrack(trackIndex ?? counter, label, isoLang ?? language, url));
            counter++;
        }

        return tracks;
    }

    /// <summary>
    /// Tries the keys in list order and returns the digits after the first key that is present.
    /// Because the audio and subtitle keys come first, they are found before the generic "index=",
    /// which would otherwise also match inside them. For example,
    /// "a.m3u8?x=1&amp;nimble_subtitle_index=3" returns 3, while "index=abc" has no digits and
    /// yields null.
    /// </summary>
    private static int? ExtractTrackIndex(string value)
    {
        // Optional positional parameters such as nimble_audio_index=2 in the track URL help disambiguate
        // multiplexed tracks.
        foreach (var key in new[] { "nimble_audio_index=", "nimble_subtitle_index=", "index=" })
        {
            var start = value.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (start < 0) continue;
            start += key.Length;
            var end = start;
            while (end < value.Length && char.IsDigit(value[end])) end++;
            if (end > start && int.TryParse(value[start..end], out var index)) return index;
        }
        return null;
    }

    /// <summary>
    /// Reads skip markers from a nested object. It returns null unless the built record reports
    /// HasIntro, HasRecap or HasCredits, so items whose object has none of these carry no
    /// SkipTimes.
    /// </summary>
    private static SkipTimes? MapSkipTimes(JsonElement element)
    {
        if (ApiJson.FindObject(element, "skipTimes", "skip_times") is not { ValueKind: JsonValueKind.Object } skip) return null;
        var values = new SkipTimes(
            ApiJson.GetDouble(skip, "introStart", "intro_start"),
            ApiJson.GetDouble(skip, "introEnd", "intro_end"),
            ApiJson.GetDouble(skip, "creditsStart", "credits_start"),
            ApiJson.GetDouble(skip, "recapStart", "recap_start"),
            ApiJson.GetDouble(skip, "recapEnd", "recap_end"));
        return values.HasIntro || values.HasRecap || values.HasCredits ? values : null;
    }

    /// <summary>
    /// Channels and other items read ids from different lists; "codeId" ranks first for channels
    /// but sixth for others.
    /// </summary>
    private static string? ResolveId(JsonElement element, ContentKind kind)
        => kind == ContentKind.Channel ? ApiJson.GetString(element, ChannelIdNames) : ApiJson.GetString(element, IdNames);

    /// <summary>
    /// For channels, the title is the first line of the current programme text, then a line
    /// recovered from the description, and only then the ordinary title keys. Without any title
    /// key, a title is rebuilt from an image file name; if that fails, the blank or null title is
    /// returned unchanged.
    /// </summary>
    private static string? ResolveTitle(JsonElement element, ContentKind kind)
    {
        if (kind == ContentKind.Channel)
        {
            var programLines = EpgText.SplitLines(ApiJson.GetString(element, "descripcionEvento", "channelName"));
            if (programLines.Count == 0) programLines = ChannelTitleFromDescription(EpgText.SplitLines(ApiJson.GetString(element, "description", "descripcion")));
            if (programLines.Count > 0) return programLines[0];
        }

        var title = ApiJson.GetString(element, TitleNames);
        if (!string.IsNullOrWhiteSpace(title)) return title;
        var imageTitle = ApiJson.GetString(element, "imglink", "imgPortrait", "imgLandscape", "poster");
        return TitleFromImage(imageTitle) ?? title;
    }

    /// <summary>
    /// Picks a channel title from description lines. It first looks for a nonblank line that
    /// EpgText.StripTimePrefix actually changed and returns the stripped text; otherwise it takes
    /// the first line without a parenthesized label; otherwise it returns nothing.
    /// </summary>
    private static IReadOnlyList<string> ChannelTitleFromDescription(IReadOnlyList<string> lines)
    {
        foreach (var line in lines)
        {
            var stripped = EpgText.StripTimePrefix(line);
            if (!string.IsNullOrWhiteSpace(stripped) && !stripped.Equals(line, StringComparison.Ordinal)) return [stripped];
        }

        foreach (var line in lines)
        {
            if (EpgText.ParenthesizedLabel(line) is null) return [line];
        }

        return [];
    }

    /// <summary>
    /// Splits on comma, pipe or semicolon and returns the first nonempty trimmed entry, or null for
    /// null or separator-only input.
    /// </summary>
    private static string? FirstCategory(string? value)
        => value?.Split([',', '|', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();

    /// <summary>
    /// Returns the digits after the last '/': "Canal Uno/12" gives "12", while "Canal/HD", a
    /// trailing '/' or no '/' at all give null.
    /// </summary>
    private static string? ExtractChannelNumber(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var separator = name.LastIndexOf('/');
        if (separator < 0 || separator == name.Length - 1) return null;
        var suffix = name[(separator + 1)..].Trim();
        return suffix.Length > 0 && suffix.All(char.IsDigit) ? suffix : null;
    }

    /// <summary>
    /// Derives a title from an image path by dropping the query, keeping the file name, removing
    /// the extension and a trailing "_digits" version, and turning '-' and '_' into spaces before
    /// title-casing. For example, "img/la-casa_de_papel_2.jpg?v=1" is reduced to "la casa de papel"
    /// before TextUtil.ToTitleCase. A result equal to "Sin Titulo" is rejected.
    /// </summary>
    private static string? TitleFromImage(string? image)
    {
        if (string.IsNullOrWhiteSpace(image)) return null;
        // Backslashes become '/' so Windows-style paths split on the same separator as URLs.
        var withoutQuery = image.Split('?')[0].Replace('\\', '/');
        var file = withoutQuery[(withoutQuery.LastIndexOf('/') + 1)..];
        var extension = file.LastIndexOf('.');
        // The check extension > 0 leaves a dot-leading name such as ".png" intact instead of
        // emptying it.
        if (extension > 0) file = file[..extension];
        var version = file.LastIndexOf('_');
        // Only an all-digit suffix is removed, so "poster_hd" keeps "hd".
        if (version > 0 && file[(version + 1)..].All(char.IsDigit)) file = file[..version];
        var words = file.Replace('-', ' ').Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return null;
        var title = TextUtil.ToTitleCase(string.Join(' ', words)).Trim();
        return !string.IsNullOrWhiteSpace(title) && !title.Equals("Sin Titulo", StringComparison.OrdinalIgnoreCase) ? title : null;
    }

    /// <summary>
    /// Maps every object in the array, dropping items MapItem rejects and later duplicates by a
    /// case-insensitive "Kind:Id" key. The first occurrence wins, list order is kept, and a null
    /// array gives an empty list.
    /// </summary>
    public static IReadOnlyList<MediaItem> MapItems(JsonElement? array, ContentKind fallbackKind, Uri? baseUri)
    {
        if (array is null) return [];
        var list = new List<MediaItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in ApiJson.Objects(array))
        {
            var item = MapItem(element, fallbackKind, baseUri);
            if (item is null) continue;
            if (seen.Add($"{item.Kind}:{item.Id}")) list.Add(item);
        }

        return list;
    }

    /// <summary>
    /// Builds catalog sections from several payload shapes, tried in order. An array becomes one
    /// section per category object if any object holds nested items; otherwise it becomes one
    /// section of flat items named after the fallback kind. An object becomes a single section when
    /// it has items, a name and a contentType. Otherwise a groups array is read, then an items
    /// array, then every property holding an array of objects, each section named after its
    /// property. Every path ends in MergeSections.
    /// </summary>
    public static IReadOnlyList<CatalogSection> MapSections(JsonElement root, ContentKind fallbackKind, Uri? baseUri)
    {
        var payload = ApiJson.Unwrap(root);
        var sections = new List<CatalogSection>();

        if (payload.ValueKind == JsonValueKind.Array)
        {
            var arrayObjects = payload.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToArray();
            // One element with nested items is enough to switch to category mode. Elements without
            // a name or items then produce no section.
            if (arrayObjects.Length > 0 && arrayObjects.Any(HasNestedItems))
            {
                foreach (var element in arrayObjects)
                {
                    var section = MapSection(element, fallbackKind, baseUri);
                    if (section is not null) sections.Add(section);
                }
            }
            else
            {
                var items = MapItems(payload, fallbackKind, baseUri);
                if (items.Count > 0) sections.Add(new CatalogSection(TextUtil.Slugify(fallbackKind.DisplayName()), fallbackKind.DisplayName(), fallbackKind, items));
            }

            return MergeSections(sections);
        }

        if (payload.ValueKind != JsonValueKind.Object) return [];
        // All three checks must pass; a wrapper holding only an "items" list and no contentType
        // falls through to the group and item searches below.
        if (FindSectionItems(payload) is not null && ApiJson.GetString(payload, "category", "name", "title", "categoryName") is not null && ApiJson.GetString(payload, "contentType", "content_type") is not null)
        {
            var direct = MapSection(payload, fallbackKind, baseUri);
            if (direct is not null) return [direct];
        }

        if (ApiJson.FindArray(payload, "categories", "sections", "groups", "generos", "collections", "categorias") is { } groupsArray)
        {
            foreach (var element in ApiJson.Objects(groupsArray))
            {
                var section = MapSection(element, fallbackKind, baseUri);
                if (section is not null) sections.Add(section);
            }
        }

        // The item searches run only when no group produced a section, so a payload with both
        // groups and a loose items list shows only the groups.
        if (sections.Count == 0)
        {
            if (ApiJson.FindArray(payload, "items", "contents", "movies", "series", "videos", "elements", "cmData") is { } itemsArray)
            {
                var items = MapItems(itemsArray, fallbackKind, baseUri);
                if (items.Count > 0) sections.Add(new CatalogSection(TextUtil.Slugify(fallbackKind.DisplayName()), fallbackKind.DisplayName(), fallbackKind, items));
            }
            else
            {
                foreach (var property in payload.EnumerateObject())
                {
                    // Properties are skipped unless they are arrays containing at least one
                    // object, so plain string lists never become sections.
                    if (property.Value.ValueKind != JsonValueKind.Array || !property.Value.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.Object)) continue;
                    var items = MapItems(property.Value, fallbackKind, baseUri);
                    if (items.Count > 0) sections.Add(new CatalogSection(TextUtil.Slugify(property.Name), TextUtil.ToTitleCase(property.Name), fallbackKind, items));
                }
            }
        }

        return MergeSections(sections);
    }

    /// <summary>
    /// Maps a category object to a section, or returns null when it has no name or no mappable
    /// items. The kind comes from contentType, then from the name, then from the fallback, and is
    /// passed down as the items' fallback; a section named "Series Top" maps kindless items as
    /// Series.
    /// </summary>
    private static CatalogSection? MapSection(JsonElement element, ContentKind fallbackKind, Uri? baseUri)
    {
        var name = ApiJson.GetString(element, "category", "name", "title", "categoryName", "nombre", "categoria", "label");
        if (string.IsNullOrWhiteSpace(name)) return null;
        var inferred = InferKindFromText(ApiJson.GetString(element, "contentType", "content_type")) ?? InferKindFromText(name) ?? fallbackKind;
        var items = MapItems(FindSectionItems(element), inferred, baseUri);
        return items.Count > 0 ? new CatalogSection(TextUtil.Slugify(name), name.Trim(), inferred, items) : null;
    }

    /// <summary>
    /// Finds a section's items array. The keys are checked in order: a direct array is returned,
    /// and an object value is searched one level deeper for a list. The first hit wins, so "cmData"
    /// beats "items".
    /// </summary>
    private static JsonElement? FindSectionItems(JsonElement element)
    {
        foreach (var name in new[] { "cmData", "contents", "items", "movies", "series", "content", "list", "videos", "elements", "data" })
        {
            if (!ApiJson.TryGetProperty(element, name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Array) return value;
            if (value.ValueKind == JsonValueKind.Object && ApiJson.FindArray(value, "cmData", "contents", "items", "movies", "series", "list", "data") is { } nested) return nested;
        }

        return null;
    }

    /// <summary>
    /// Used by MapSections to decide whether an array payload is a list of categories rather than a
    /// list of items.
    /// </summary>
    private static bool HasNestedItems(JsonElement element) => FindSectionItems(element) is { ValueKind: JsonValueKind.Array };

    /// <summary>
    /// Combines sections whose Ids (slugs) match case-insensitively. The first section's name and
    /// kind are kept, and the items are concatenated and deduplicated by "Kind:Id" with the earlier
    /// copy winning. Two "Acción" groups holding {A,B} and {B,C} become one "Acción" section with
    /// A, B and C. Zero or one section is returned as is.
    /// </summary>
    private static IReadOnlyList<CatalogSection> MergeSections(List<CatalogSection> sections)
    {
        if (sections.Count <= 1) return sections;
        var byName = new Dictionary<string, CatalogSection>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in sections)
        {
            if (byName.TryGetValue(section.Id, out var existing))
            {
                var merged = existing.Items.Concat(section.Items)
                    .GroupBy(item => $"{item.Kind}:{item.Id}", StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToArray();
                byName[section.Id] = existing with { Items = merged };
            }
            else byName[section.Id] = section;
        }

        return byName.Values.ToArray();
    }

    /// <summary>
    /// Spotlight items are mapped with the Unknown kind, so each item's own fields decide its kind.
    /// When none of the keys is present, the result is empty.
    /// </summary>
    public static IReadOnlyList<MediaItem> MapSpotlight(JsonElement root, Uri? baseUri)
    {
        var spotlight = ApiJson.FindArray(root, "spotlight", "featured", "banners", "home_spotlight", "items", "content");
        return spotlight is null ? [] : MapItems(spotlight, ContentKind.Unknown, baseUri);
    }

    /// <summary>
    /// Maps a detail payload. The item comes from a nested content object when one exists and
    /// otherwise from the payload itself, while related items are read from the payload. The extra
    /// text fields use deep lookups on the item node, and the trailer URL is normalized against the
    /// base URI. Null is returned only when the item cannot be mapped.
    /// </summary>
    public static ContentDetail? MapContentDetail(JsonElement root, Uri? baseUri, ContentKind fallbackKind)
    {
        var payload = ApiJson.Unwrap(root);
        var node = ApiJson.FindObject(payload, "content", "item", "detail", "movie", "serie") ?? payload;
        var item = MapItem(node, fallbackKind, baseUri);
        if (item is null) return null;
        var related = MapItems(ApiJson.FindArray(payload, "related", "recommendations", "similares", "relatedContent"), ContentKind.Unknown, baseUri);
        return new ContentDetail(
            item,
            ApiJson.GetStringDeep(node, "tagline", "slogan"),
            ApiJson.GetStringDeep(node, "cast", "actors", "artist", "reparto"),
            ApiJson.GetStringDeep(node, "director", "directores"),
            ApiJson.GetStringDeep(node, "genres", "generos", "genre", "categories"),
            NormalizeUrl(ApiJson.GetStringDeep(node, "trailer", "trailerUrl", "youtubeUrl"), baseUri),
            related);
    }

    /// <summary>
    /// Builds a series with its seasons. With a seasons array, each season object supplies its
    /// episodes and a number, which defaults to its 1-based position: the third object without a
    /// number becomes season 3. Without such an array, a flat episode list is grouped by
    /// SeasonNumber (missing means 1) and sorted by EpisodeNumber, with missing numbers first as 0.
    /// Either way, episodes are enriched from the series, empty seasons are dropped and the seasons
    /// are ordered by number.
    /// </summary>
    public static SeriesDetail? MapSeriesDetail(JsonElement root, Uri? baseUri)
    {
        var payload = ApiJson.Unwrap(root);
        var node = ApiJson.FindObject(payload, "series", "serie", "detail", "content") ?? payload;
        var series = MapItem(node, ContentKind.Series, baseUri);
        if (series is null) return null;
        var seasons = new List<SeasonInfo>();
        if (ApiJson.FindArray(payload, "seasons", "temporadas", "seasonList") is { } seasonsArray)
        {
            var fallbackIndex = 0;
            foreach (var seasonNode in ApiJson.Objects(seasonsArray))
            {
                // The counter advances for every season object, including ones that later turn out
                // empty, so default numbers match array positions.
                fallbackIndex++;
                var episodesArray = ApiJson.FindArray(seasonNode, "episodes", "episodios", "items", "content", "list");
                var seasonNumber = ApiJson.GetInt(seasonNode, "seasonNumber", "season", "temporada", "number", "numero") ?? fallbackIndex;
                var title = ApiJson.GetString(seasonNode, "title", "name", "nombre") ?? $"Temporada {seasonNumber}";
                // In this branch, episodes keep their array order.
                var episodes = MapItems(episodesArray, ContentKind.Episode, baseUri).Select(episode => EnrichEpisode(episode, series, seasonNumber)).ToArray();
                seasons.Add(new SeasonInfo(seasonNumber, title, episodes));
            }
        }
        else
        {
            var episodes = MapItems(ApiJson.FindArray(payload, "episodes", "episodios", "episodeList"), ContentKind.Episode, baseUri);
            seasons.AddRange(episodes.GroupBy(episode => episode.SeasonNumber ?? 1).OrderBy(group => group.Key).Select(group => new SeasonInfo(group.Key, $"Temporada {group.Key}", group.OrderBy(e => e.EpisodeNumber ?? 0).Select(e => EnrichEpisode(e, series, group.Key)).ToArray())));
        }

        return new SeriesDetail(series, seasons.Where(season => season.Episodes.Count > 0).OrderBy(season => season.Number).ToArray());
    }

    /// <summary>
    /// Stream URLs containing this marker count as placeholders; AddLiveChannel clears them so the
    /// channel has no stream URL.
    /// </summary>
    private static bool IsPlaceholderStreamUrl(string? url)
        => !string.IsNullOrWhiteSpace(url) && url.Contains("proxevents", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fills gaps in an episode from its series without overriding values the episode already has;
    /// only Kind is forced to Episode.
    /// </summary>
    private static MediaItem EnrichEpisode(MediaItem episode, MediaItem series, int seasonNumber)
        => episode with
        {
            Kind = ContentKind.Episode,
            SeriesId = episode.SeriesId ?? series.Id,
            SeriesTitle = episode.SeriesTitle ?? series.Title,
            SeasonNumber = episode.SeasonNumber ?? seasonNumber,
            PosterUrl = episode.PosterUrl ?? series.PosterUrl,
            BackdropUrl = episode.BackdropUrl ?? series.BackdropUrl
        };

    /// <summary>
    /// Builds the live catalog. A non-empty array whose elements all carry a category name and a
    /// channel list is treated as a category tree. Otherwise, channels are found by key or, failing
    /// that, by a recursive search. Their programmes come from the channel itself, then from
    /// external EPG arrays keyed by channel Id, then from a single current event on the channel.
    /// Channels are deduplicated by Id through the shared seen set, and programmes are ordered by
    /// start with undated ones last.
    /// </summary>
    public static LiveCatalog MapLiveCatalog(JsonElement root, Uri? baseUri, TimeZoneInfo timeZone)
    {
        var payload = ApiJson.Unwrap(root);
        var version = ApiJson.GetLongDeep(payload, "version", "livetvversion", "epgVersion");

        // When the payload is the account category tree — a JSON array whose category nodes carry their
        // channels in items/contents/cmData — pair every channel with the exact category it came from.
        // Guessing the association afterwards would let sibling categories steal each other's channels.
        var channels = new List<LiveChannel>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty array fails this pattern and falls through to the general path.
        if (payload.ValueKind == JsonValueKind.Array && payload.EnumerateArray().ToArray() is { Length: > 0 } categoryNodes && categoryNodes.All(node => ApiJson.GetString(node, "category", "name", "title", "categoryName") is not null && ApiJson.FindArray(node, "cmData", "contents", "items", "movies", "series", "list") is not null))
        {
            foreach (var categoryNode in categoryNodes)
            {
                var category = ApiJson.GetString(categoryNode, "category", "categoryName", "name", "title");
                foreach (var channelNode in ApiJson.Objects(FindSectionItems(categoryNode)))
                    AddLiveChannel(channelNode, category);
            }

            return BuildLiveCatalog(version, channels);
        }

        // The key search covers the payload's own channel lists; if none yields objects,
        // FindChannelLikeObjects walks the whole tree.
        var channelNodes = ApiJson.Objects(ApiJson.FindArray(payload, "channels", "canales", "livetv", "channelList", "liveChannels", "items", "content", "cmData")).ToArray();
        if (channelNodes.Length == 0) channelNodes = FindChannelLikeObjects(payload).ToArray();

        // Best-effort: pair external EPG programmes onto any channels that don't already carry
        // their own. Codes are matched case-insensitively.
        var epgByChannel = new Dictionary<string, List<EpgProgram>>(StringComparer.OrdinalIgnoreCase);
        foreach (var epgNode in ApiJson.FindArrays(payload, "epg", "programs", "programacion", "guide", "schedule", "events"))
        foreach (var programNode in ApiJson.Objects(epgNode))
        {
            var channelId = ApiJson.GetString(programNode, "channelId", "canalId", "channelCode", "codeId", "idChannel");
            var program = MapProgram(programNode, timeZone);
            if (channelId is null || program is null) continue;
            // Programmes are grouped per channel code; entries without a code, or that MapProgram
            // rejects, are dropped.
            if (!epgByChannel.TryGetValue(channelId, out var list)) { list = []; epgByChannel[channelId] = list; }
            list.Add(program);
        }

        foreach (var element in channelNodes)
        {
            var baseItem = MapItem(element, ContentKind.Channel, baseUri);
            // A later channel with an Id that was already seen is skipped, so the first copy keeps
            // its programmes.
            if (baseItem is null || !seen.Add(baseItem.Id)) continue;
            var channelItem = baseItem with
            {
                Kind = ContentKind.Channel
            };
            var programs = MapProgramsFromChannel(element, timeZone);
            // External EPG is consulted only when the channel carries no programmes of its own,
            // and it is matched on the mapped Id taken from ChannelIdNames.
            if (programs.Count == 0 && epgByChannel.TryGetValue(channelItem.Id, out var programMatches)) programs = programMatches;
            if (programs.Count == 0)
            {
                var eventProgram = MapEventProgram(element, timeZone, baseUri);
                if (eventProgram is not null) programs = [eventProgram];
            }
            // Using DateTimeOffset.MaxValue as the sort key puts programmes without a start after
            // all dated ones.
            channels.Add(new LiveChannel(channelItem, programs.OrderBy(program => program.StartsAt ?? DateTimeOffset.MaxValue).ToArray()));
        }

        return BuildLiveCatalog(version, channels);

        // This local function shares channels, seen, baseUri and timeZone with the enclosing
        // method. It differs from the general path by taking the category from the tree node,
        // clearing placeholder stream URLs and not using external EPG.
        void AddLiveChannel(JsonElement element, string? category)
        {
            if (MapItem(element, ContentKind.Channel, baseUri) is not { } baseItem || !seen.Add(baseItem.Id)) return;
            category = CleanCategoryLabel(category);
            var channelItem = baseItem with
            {
                Kind = ContentKind.Channel,
                CategoryName = string.IsNullOrWhiteSpace(category) ? baseItem.CategoryName : category,
                StreamUrl = IsPlaceholderStreamUrl(baseItem.StreamUrl) ? null : baseItem.StreamUrl
            };
            var programs = MapProgramsFromChannel(element, timeZone);
            if (programs.Count == 0)
            {
                var eventProgram = MapEventProgram(element, timeZone, baseUri);
                if (eventProgram is not null) programs = [eventProgram];
            }

            channels.Add(new LiveChannel(channelItem, programs.OrderBy(program => program.StartsAt ?? DateTimeOffset.MaxValue).ToArray()));
        }
    }

    /// <summary>Strips the operator's trailing "Section:Number" decoration from a category
    /// label so the drawer shows the bare canal name (e.g. "Canales NBA Live 1:4" → "Canales
    /// NBA Live 1"). Leading prefixes like "ING^" stay intact because they belong to the
    /// label itself.</summary>
    private static string? CleanCategoryLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        // Only the last ':' is considered, and only an all-digit suffix is removed, so "Liga:
        // Final" and "Canal:" stay as they are, and a label starting with ':' is left alone.
        var separator = text.LastIndexOf(':');
        if (separator > 0)
        {
            var suffix = text[(separator + 1)..].Trim();
            if (suffix.Length > 0 && suffix.All(char.IsDigit))
                text = text[..separator].Trim();
        }

        return text;
    }

    /// <summary>
    /// Categories are the distinct nonblank channel category names, compared case-insensitively
    /// with the first spelling kept, then sorted.
    /// </summary>
    private static LiveCatalog BuildLiveCatalog(long? version, List<LiveChannel> channels)
    {
        var categories = channels
            .Select(channel => channel.CategoryName)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category)
            .ToArray();

        return new LiveCatalog(version, channels, categories);
    }

    /// <summary>
    /// Builds one programme from the event fields on a channel row. Both start and end are
    /// required, the start year must be 2000 or later, the end must follow the start, and the span
    /// may be at most 30 days, which filters out default timestamps and malformed ranges. The title
    /// is the first usable line of the event text, otherwise of the description, and the remaining
    /// lines become deduplicated detail lines.
    /// </summary>
    private static EpgProgram? MapEventProgram(JsonElement element, TimeZoneInfo timeZone, Uri? baseUri)
    {
        var start = ApiJson.GetDate(element, timeZone, "inicio", "start", "startTime", "startsAt", "iniciowOffset");
        var end = ApiJson.GetDate(element, timeZone, "fin", "end", "endTime", "endsAt", "finwOffset");
        if (start is null || end is null || start.Value.Year < 2000 || end <= start || end - start > TimeSpan.FromDays(30)) return null;

        var descriptionLines = EpgText.SplitLines(ApiJson.GetString(element, "descripcionEvento", "programName", "titulo"));
        var rawDescription = ApiJson.GetString(element, "description", "descripcion");
        var rawDescriptionLines = EpgText.SplitLines(rawDescription);
        var league = EpgText.CleanLeague(ApiJson.GetString(element, "ligaEvento"));
        var titleIndex = -1;
        string? title = null;
        for (var index = 0; index < descriptionLines.Count; index++)
        {
            var candidate = EpgText.StripTimePrefix(descriptionLines[index]);
            // Lines that are empty after removing a time prefix, or that are parenthesized labels,
            // are skipped. titleIndex remembers the chosen line so it is not repeated as a detail.
            if (candidate.Length == 0 || EpgText.ParenthesizedLabel(candidate) is not null) continue;
            title = candidate;
            titleIndex = index;
            break;
        }
        if (title is null)
        {
            foreach (var descriptionLine in rawDescriptionLines)
            {
                var candidate = EpgText.StripTimePrefix(descriptionLine);
                // In the description fallback, the league line is also skipped, so a description
                // starting with the league name uses the next line as the title.
                if (candidate.Length == 0 || EpgText.ParenthesizedLabel(candidate) is not null || league is not null && candidate.Equals(league, StringComparison.OrdinalIgnoreCase)) continue;
                title = candidate;
                break;
            }
        }
        if (string.IsNullOrWhiteSpace(title)) return null;
        // Once the title is known, the league is computed again with the title passed to
        // CleanLeague, and it falls back to the first description line through InferLeague.
        league = EpgText.CleanLeague(ApiJson.GetString(element, "ligaEvento"), title) ?? InferLeague(rawDescriptionLines, title);

        var details = new List<string>(2);
        // Detail lines skip blanks, the league, and lines that equal the title after removing a
        // time prefix. Duplicates are compared on the original line, case-insensitively.
        void AddDetail(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            if (league is not null && line.Equals(league, StringComparison.OrdinalIgnoreCase)) return;
            var stripped = EpgText.StripTimePrefix(line);
            if (stripped.Length == 0 || stripped.Equals(title, StringComparison.OrdinalIgnoreCase)) return;
            if (!details.Any(existing => existing.Equals(line, StringComparison.OrdinalIgnoreCase))) details.Add(line);
        }
        for (var index = 0; index < descriptionLines.Count; index++)
            if (index != titleIndex) AddDetail(descriptionLines[index]);
        foreach (var line in rawDescriptionLines) AddDetail(line);

        // The summary falls back to the league field when no description exists.
        var summary = EpgText.Normalize(ApiJson.GetString(element, "description", "descripcion", "ligaEvento"));
        return new EpgProgram(title, start, end, summary)
        {
            DetailLines = details,
            PosterUrl = NormalizeUrl(ApiJson.GetString(element, "posterOficial", "officialPoster", "imagenOficial", "eventPosterOfficial", "posterEvento"), baseUri),
            BackdropUrl = NormalizeUrl(ApiJson.GetString(element, "backdropOficial", "officialBackdrop", "fondoOficial", "eventBackdropOfficial"), baseUri),
            HomeTeamLogo = NormalizeUrl(ApiJson.GetString(element, "escudoLocal", "logoLocal", "homeTeamLogo", "homeLogo", "localLogo", "teamHomeLogo", "escudoEquipoLocal"), baseUri),
            AwayTeamLogo = NormalizeUrl(ApiJson.GetString(element, "escudoVisitante", "logoVisitante", "awayTeamLogo", "awayLogo", "visitanteLogo", "teamAwayLogo", "escudoEquipoVisitante"), baseUri),
            // Official live score (goals) from the channel-events API — drives the score chip and hides the
            // bracketed "[1-0]: " prefix that providers bake into the description text.
            HomeScore = ApiJson.GetInt(element, "homeScore", "scoreLocal", "localScore", "golesLocal", "marcadorLocal", "homeGoals", "scoreHome"),
            AwayScore = ApiJson.GetInt(element, "awayScore", "scoreVisitante", "visitanteScore", "golesVisitante", "marcadorVisitante", "awayGoals", "scoreAway")
        };
    }

    /// <summary>
    /// Treats the first description line as the league only when there are at least two lines and
    /// that line has no parenthesized label, has no time prefix (StripTimePrefix leaves it
    /// unchanged) and differs from the title.
    /// </summary>
    private static string? InferLeague(IReadOnlyList<string> descriptionLines, string title)
    {
        if (descriptionLines.Count < 2) return null;
        var first = descriptionLines[0];
        if (EpgText.ParenthesizedLabel(first) is not null || !first.Equals(EpgText.StripTimePrefix(first), StringComparison.Ordinal) || first.Equals(title, StringComparison.OrdinalIgnoreCase)) return null;
        return EpgText.CleanLeague(first, title);
    }

    /// <summary>
    /// Recursively searches for channel-like rows. An array yields its direct object children that
    /// have an id or logo key plus a title key, without descending further. An object recurses into
    /// each of its object or array properties.
    /// </summary>
    private static IEnumerable<JsonElement> FindChannelLikeObjects(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                if (child.ValueKind == JsonValueKind.Object && ApiJson.GetString(child, "codeId", "channelId", "canalId", "channelCode", "logo", "logoUrl") is not null && ApiJson.GetString(child, TitleNames) is not null) yield return child;
            }
            yield break;
        }
        if (element.ValueKind != JsonValueKind.Object) yield break;
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                foreach (var item in FindChannelLikeObjects(property.Value)) yield return item;
        }
    }

    /// <summary>
    /// Maps the channel's own programme array and drops entries MapProgram rejects; a channel
    /// without such an array yields an empty list.
    /// </summary>
    private static IReadOnlyList<EpgProgram> MapProgramsFromChannel(JsonElement channel, TimeZoneInfo timeZone)
    {
        var array = ApiJson.FindArray(channel, "programs", "epg", "schedule", "programacion", "guide", "events");
        if (array is null) return [];
        return ApiJson.Objects(array).Select(element => MapProgram(element, timeZone)).Where(program => program is not null).Select(program => program!).ToArray();
    }

    /// <summary>
    /// A programme needs a title and a start. A missing end is derived from a duration in minutes,
    /// so a start at 20:00 with duration 90 ends at 21:30; without a duration, the end stays null.
    /// </summary>
    private static EpgProgram? MapProgram(JsonElement element, TimeZoneInfo timeZone)
    {
        var title = ApiJson.GetString(element, "title", "name", "programName", "titulo", "nombre");
        if (string.IsNullOrWhiteSpace(title)) return null;
        var start = ApiJson.GetDate(element, timeZone, "start", "startTime", "startsAt", "begin", "fechaInicio", "startDate", "start_timestamp");
        var end = ApiJson.GetDate(element, timeZone, "end", "endTime", "endsAt", "finish", "fechaFin", "endDate", "end_timestamp");
        if (start is null) return null;
        if (end is null && ApiJson.GetDouble(element, "duration", "durationMinutes", "duracion") is { } duration)
            end = start.Value.AddMinutes(duration);
        var summary = ApiJson.GetString(element, "description", "synopsis", "plot", "descripcion");
        return new EpgProgram(title.Trim(), start, end, EpgText.Normalize(summary))
        {
            HomeScore = ApiJson.GetInt(element, "homeScore", "scoreLocal", "localScore", "golesLocal", "marcadorLocal", "homeGoals", "scoreHome"),
            AwayScore = ApiJson.GetInt(element, "awayScore", "scoreVisitante", "visitanteScore", "golesVisitante", "marcadorVisitante", "awayGoals", "scoreAway")
        };
    }

    /// <summary>
    /// Collects subscriber data with deep lookups. Dealer fields are read from a dealer-like object
    /// when one exists and otherwise from the whole payload. Notices come from every matching
    /// array, skipping messages without text. Usercode becomes an empty string when absent,
    /// ExpiresText is the expiry formatted as day/month/four-digit year in invariant culture, and
    /// RawJson keeps the root text only for objects and arrays.
    /// </summary>
    public static SubscriberInfo MapSubscriberInfo(JsonElement root, TimeZoneInfo timeZone)
    {
        var payload = ApiJson.Unwrap(root);
        var dealerNode = ApiJson.FindObjectDeep(payload, "dealer", "distributor", "reseller", "support", "dealerInfo", "distribuidor");
        var notices = new List<SystemNotice>();
        foreach (var noticeArray in ApiJson.FindArrays(payload, "notices", "messages", "announcements", "alerts", "notificaciones", "avisos", "systemMessages"))
        foreach (var notice in ApiJson.Objects(noticeArray))
        {
            var text = ApiJson.GetString(notice, "message", "text", "body", "mensaje", "description");
            if (string.IsNullOrWhiteSpace(text)) continue;
            notices.Add(new SystemNotice(text, ApiJson.GetString(notice, "title", "titulo", "subject"), ApiJson.GetString(notice, "severity", "type", "level", "tipo")));
        }

        var expiresAt = ApiJson.GetDateDeep(payload, timeZone, "expiraWOffset", "expira", "expires", "expiresAt", "expiration", "expirationDate", "expireDate", "vencimiento", "endDate", "validUntil");
        return new SubscriberInfo
        {
            Usercode = ApiJson.GetStringDeep(payload, "subscriberCode", "usercode", "userCode", "codigo", "code") ?? string.Empty,
            IsValid = ApiJson.GetBoolDeep(payload, "isValid", "valid", "active", "isActive", "enabled"),
            StatusText = ApiJson.GetStringDeep(payload, "status", "statusText", "estado", "licenseStatus"),
            PlanName = ApiJson.GetStringDeep(payload, "planName", "plan", "package", "packageName", "subscriptionName"),
            ExpiresText = expiresAt?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            ExpiresAt = expiresAt,
            DealerName = ApiJson.GetStringDeep(dealerNode ?? payload, "dealerName", "name", "nombre", "distributorName", "resellerName", "businessName"),
            DealerPhone = ApiJson.GetStringDeep(dealerNode ?? payload, "phone", "telefono", "cellphone", "celular", "phoneNumber", "contactPhone"),
            DealerWhatsApp = ApiJson.GetStringDeep(dealerNode ?? payload, "whatsApp", "whatsapp", "whatsAppNumber", "whatsappNumber", "wa"),
            DealerEmail = ApiJson.GetStringDeep(dealerNode ?? payload, "email", "mail", "correo", "emailAddress", "contactEmail"),
            Notices = notices,
            RawJson = root.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? root.GetRawText() : null
        };
    }

    /// <summary>
    /// Accepts a bare boolean, a bare string or an object. A string goes through ApiJson.BoolFrom
    /// and also becomes both the message and the status text; if parsing fails, the license is
    /// invalid. For an object, an explicit validity flag wins, otherwise ParseStatus decides from
    /// the status text, and the expiry is read in UTC.
    /// </summary>
    public static LicenseStatus MapLicense(JsonElement root)
    {
        if (root.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return new LicenseStatus(root.GetBoolean());
        if (root.ValueKind == JsonValueKind.String)
        {
            var text = root.GetString();
            var parsedBool = ApiJson.BoolFrom(root);
            return new LicenseStatus(parsedBool ?? false, text, text);
        }

        var payload = ApiJson.Unwrap(root);
        var isValid = ApiJson.GetBoolDeep(payload, "isValid", "valid", "active", "isActive", "enabled", "licenseValid");
        var statusText = ApiJson.GetStringDeep(payload, "status", "statusText", "estado", "message", "msg");
        return new LicenseStatus(
            isValid ?? ParseStatus(statusText),
            ApiJson.GetStringDeep(payload, "message", "msg", "detail", "error", "reason"),
            statusText,
            ApiJson.GetDateDeep(payload, TimeZoneInfo.Utc, "expiresAt", "expiraWOffset", "expira", "expires", "expirationDate", "validUntil"));
    }

    /// <summary>
    /// Requires a whole-word match after TextUtil.RemoveDiacritics, trimming and lowercasing: "
    /// Activo " counts as valid, while "inactivo" or "expired" do not; a blank status is invalid.
    /// </summary>
    private static bool ParseStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        var normalized = TextUtil.RemoveDiacritics(status).Trim().ToLowerInvariant();
        return normalized is "active" or "activo" or "valido" or "activa" or "valid" or "ok" or "1" or "true" or "enabled" or "vigente" or "habilitado";
    }

    /// <summary>
    /// A bare string is taken as the version alone. The download URL is normalized without a base,
    /// so a relative path comes back only trimmed and unescaped.
    /// </summary>
    public static AppVersionInfo MapVersion(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.String)
            return new AppVersionInfo(root.GetString());
        var payload = ApiJson.Unwrap(root);
        return new AppVersionInfo(
            ApiJson.GetStringDeep(payload, "currentVersion", "currentversion", "latestVersion", "version", "versionName", "appVersion"),
            NormalizeUrl(ApiJson.GetStringDeep(payload, "downloadUrl", "apkUrl", "updateUrl", "url", "link"), null),
            ApiJson.GetStringDeep(payload, "message", "msg", "description", "notes"),
            ApiJson.GetStringDeep(payload, "releaseNotes", "changelog", "notes", "whatsNew"));
    }

    /// <summary>
    /// A bare string is taken as the URL with status 200. For objects, the MIME type is guessed
    /// from the URL's extension only when no type field exists.
    /// </summary>
    public static StreamLink MapStreamLink(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.String)
            return new StreamLink(root.GetString(), StatusCode: 200);
        var payload = ApiJson.Unwrap(root);
        var url = ApiJson.GetStringDeep(payload, "url", "streamUrl", "playbackUrl", "link", "hls", "src", "playUrl", "source", "stream");
        var status = ApiJson.GetIntDeep(payload, "statusCode", "status", "code");
        var message = ApiJson.GetStringDeep(payload, "message", "msg", "error", "detail");
        var format = ApiJson.GetStringDeep(payload, "format", "type", "protocol", "extension");
        var mime = ApiJson.GetStringDeep(payload, "mimeType", "contentType");
        if (mime is null && url is not null) mime = GuessMime(url);
        return new StreamLink(url, format, status, message, mime);
    }

    /// <summary>
    /// Gathers search results both as sections and as a flat list, then combines them, deduplicated
    /// by "Kind:Id" with section items first. Both paths can read the same array, and the
    /// deduplication removes the doubles. When no sections were found, all results are wrapped in a
    /// single "Resultados" section.
    /// </summary>
    public static SearchResponse MapSearch(JsonElement root, Uri? baseUri)
    {
        var payload = ApiJson.Unwrap(root);
        var sections = MapSections(payload, ContentKind.Unknown, baseUri);
        IReadOnlyList<MediaItem> flat = [];

        var flatResults = ApiJson.FindArray(payload, "results", "items", "content", "contents", "data");
        if (flatResults is not null) flat = MapItems(flatResults, ContentKind.Unknown, baseUri);

        var all = sections.SelectMany(section => section.Items)
            .Concat(flat)
            .GroupBy(item => $"{item.Kind}:{item.Id}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        if (sections.Count == 0 && all.Length > 0)
            sections = [new CatalogSection("resultados", "Resultados", ContentKind.Unknown, all)];
        return new SearchResponse(all, sections);
    }

    /// <summary>
    /// Accepts strings, or objects with a text-like key. Blanks and case-insensitive duplicates are
    /// dropped, keeping the first spelling, and at most 10 suggestions are returned.
    /// </summary>
    public static IReadOnlyList<string> MapSuggestions(JsonElement root)
    {
        var payload = ApiJson.Unwrap(root);
        var results = new List<string>();
        if (ApiJson.FindArray(payload, "suggestions", "suggest", "items", "results", "data") is { } array)
        {
            foreach (var element in array.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    var text = element.GetString();
                    if (!string.IsNullOrWhiteSpace(text)) results.Add(text);
                    continue;
                }
                if (element.ValueKind != JsonValueKind.Object) continue;
                var value = ApiJson.GetString(element, "text", "query", "suggestion", "title", "name", "value");
                if (!string.IsNullOrWhiteSpace(value)) results.Add(value);
            }
        }

        return results.Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToArray();
    }

    /// <summary>
    /// Guesses a kind from free text by substring. Series is checked first, then movie words and a
    /// few exact category names, then live words. "Películas y Series" gives Series, "Deportes"
    /// gives Channel through its exact match, and "Kids" gives null.
    /// </summary>
    public static ContentKind? InferKindFromText(string? value)
    {
        var normalized = TextUtil.RemoveDiacritics(value ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length == 0) return null;
        if (normalized.Contains("serie") || normalized.Contains("series")) return ContentKind.Series;
        if (normalized.Contains("pelicula") || normalized.Contains("movie") || normalized.Contains("vod") || normalized.Contains("film")
            || normalized is "packs" or "topmovies" or "infantil" or "4k")
            return ContentKind.Movie;
        if (normalized.Contains("canal") || normalized.Contains("channel") || normalized.Contains("vivo") || normalized.Contains("live") || normalized.Contains("entr")
            || normalized is "audio" or "evento" or "deportes" or "entretenimiento" or "noticias")
            return ContentKind.Channel;
        return null;
    }

    /// <summary>
    /// Uses exact-match live markers, stricter than the substring checks in InferKindFromText, so
    /// that the type field can override the category text.
    /// </summary>
    private static bool IsLiveType(string? value)
    {
        var normalized = TextUtil.RemoveDiacritics(value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "entr" or "audio" or "live" or "channel" or "canal" or "evento";
    }

    /// <summary>
    /// Decides the kind in a fixed order: an explicit series flag, then a live type marker, then
    /// the contentType text, then the type text, then the fallback.
    /// </summary>
    private static ContentKind InferKind(JsonElement element, ContentKind fallback)
    {
        if (ApiJson.GetBool(element, "isSeries", "serie", "isSerie", "tvShow", "isTvShow") == true) return ContentKind.Series;
        var typeText = ApiJson.GetString(element, "type", "tipo", "kind", "mediaType", "clase");

        // /api_samsung/api/live/info tags playable channel rows with `type: "entr"` but
        // carries the category name in `contentType` ("Adulto", "Fútbol", etc.). Honour
        // a live type such as "entr" as an unambiguous Channel signal before letting the category
        // text fool us into Movie.
        if (IsLiveType(typeText)) return ContentKind.Channel;

        var categoryText = ApiJson.GetString(element, "contentType", "content_type");
        if (InferKindFromText(categoryText) is { } fromCategory) return fromCategory;
        if (InferKindFromText(typeText) is { } fromType) return fromType;
        return fallback == ContentKind.Unknown ? ContentKind.Unknown : fallback;
    }

    public static string? NormalizeUrl(string? raw, Uri? baseUri)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var candidate = raw.Trim().Replace("\\/", "/");
        if (candidate.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || candidate.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) return candidate;
        if (candidate.StartsWith("//", StringComparison.Ordinal)) return "https:" + candidate;
        // The scheme test makes values that parse as absolute with another scheme fall through to
        // resolution against the base; on Unix-like systems, "/img/a.png" parses as a file URI.
        if (Uri.TryCreate(candidate, UriKind.Absolute, out var absolute) && (absolute.Scheme is "http" or "https" or "data"))
            return absolute.ToString();
        if (baseUri is not null && Uri.TryCreate(baseUri, candidate, out var combined)) return combined.ToString();
        return candidate;
    }

    private static string? GuessMime(string url)
    {
        // Strip URL query string before extension matching so CDN-signed HLS playlists like
        // "https://cdn.example.com/hls/master.m3u8?token=..." still register as .m3u8.
        var path = url.Split('?')[0].ToLowerInvariant();
        // Comparisons run on the lowercased path, so ".M3U8" matches; an unknown extension leaves
        // the MIME type null.
        if (path.EndsWith(".m3u8")) return "application/vnd.apple.mpegurl";
        if (path.EndsWith(".mpd")) return "application/dash+xml";
        if (path.EndsWith(".mp4")) return "video/mp4";
        if (path.EndsWith(".ts")) return "video/mp2t";
        return null;
    }
}
