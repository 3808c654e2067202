/*
 * Tests the source-generated SeltaRelJsonContext and the tolerant reading of provider JSON. It
 * covers round trips through the context, the computed display members of MediaItem and
 * WatchProgress, MediaMapper on a provider catalogue payload, and the text and JSON helpers
 * EpgText, TextUtil, ChannelRegionTag and ApiJson. Every test is pure: it builds models or parses
 * inline JSON and compares with fixed expected values, with no network or storage. The shared
 * Episode fixture feeds both the round trip and the display checks.
 */
using System.Text.Json;
using SeltaRel.Core.Json;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;
using SeltaRel.Core.Services;
using SeltaRel.Core.Utilities;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>The generated JSON context and the tolerant provider mapping.</summary>
public sealed class CoreSerializationTests
{
    /// <summary>
    /// Season, episode, year and duration are all set so that DisplayMeta can build its full form.
    /// The audio track, skip times and Extra entry make the round trip cover nested records and a
    /// dictionary.
    /// </summary>
    private static readonly MediaItem Episode = new()
    {
        Id = "ep-7",
        Title = "La llegada",
        Kind = ContentKind.Episode,
        SeriesId = "s-1",
        SeriesTitle = "Órbita",
        SeasonNumber = 2,
        EpisodeNumber = 3,
        Year = 2021,
        Duration = "42 min",
        Rating = "13+",
        AudioTracks = [new MediaTrack(0, "Español", "es", IsDefault: true)],
        SkipTimes = new SkipTimes(IntroStart: 10, IntroEnd: 70),
        Extra = new Dictionary<string, string> { ["versions"] = "2" }
    };

    [Fact]
    public void ContextRoundTripsItsTypes()
    {
        var context = SeltaRelJsonContext.Default;

        var feed = new HomeFeed([Episode], [new CatalogSection("series", "Series", ContentKind.Series, [Episode])]);
        var json = JsonSerializer.Serialize(feed, context.HomeFeed);
        // The computed ratingLabel is written out, while subtitle and displayMeta are not, so the
        // JSON stays free of text that the model rebuilds on reading.
        Assert.Contains("\"ratingLabel\":", json);
        Assert.DoesNotContain("\"subtitle\"", json);
        Assert.DoesNotContain("displayMeta", json);
        var back = JsonSerializer.Deserialize(json, context.HomeFeed)!;
        var item = back.Sections[0].Items[0];
        // The expected value borrows the three collections from the result because record equality
        // compares lists and dictionaries by reference. Their contents are checked one by one on
        // the lines that follow.
        Assert.Equal(Episode with { AudioTracks = item.AudioTracks, SubtitleTracks = item.SubtitleTracks, Extra = item.Extra }, item);
        // Episode never sets SubtitleTracks, and the round trip gives an empty list rather than
        // null.
        Assert.Empty(item.SubtitleTracks);
        Assert.Equal(Episode.AudioTracks, item.AudioTracks);
        Assert.Equal("2", item.Extra["versions"]);

        var progress = new List<WatchProgress>
        {
            new() { Id = "ep-7", Kind = nameof(ContentKind.Episode), Title = "La llegada", SeriesId = "s-1", SeasonNumber = 2, EpisodeNumber = 3,
                PositionSeconds = 600, DurationSeconds = 2400, UpdatedAt = DateTimeOffset.Parse("2026-01-02T03:04:05Z") }
        };
        var progressJson = JsonSerializer.Serialize(progress, context.ListWatchProgress);
        Assert.DoesNotContain("progressLabel", progressJson);
        var entry = Assert.Single(JsonSerializer.Deserialize(progressJson, context.ListWatchProgress)!);
        Assert.Equal(ContentKind.Episode, entry.KindValue);
        // Progress is PositionSeconds over DurationSeconds: 600 / 2400 = 0.25, compared to three
        // decimal places.
        Assert.Equal(0.25, entry.Progress, 3);
        Assert.Equal(progress[0].UpdatedAt, entry.UpdatedAt);

        var hidden = JsonSerializer.Deserialize(
            JsonSerializer.Serialize(new ChannelVisibilitySnapshot(["c1"], ["Deportes"]), context.ChannelVisibilitySnapshot), context.ChannelVisibilitySnapshot)!;
        Assert.Equal(["c1"], hidden.Ids);
        Assert.Equal(["Deportes"], hidden.Groups);

        var account = new SyncAccountDto(Guid.NewGuid(), "ana", "Ana", DateTimeOffset.Parse("2030-01-01T00:00:00Z"), 2,
            [new SyncProfileDto(Guid.NewGuid(), "Perfil", "user", "#fff", false)]);
        var accountBack = JsonSerializer.Deserialize(JsonSerializer.Serialize(account, context.SyncAccountDto), context.SyncAccountDto)!;
        Assert.Equal(account.Username, accountBack.Username);
        Assert.Equal(account.Profiles[0], accountBack.Profiles[0]);

        // Keys are read case-insensitively; a preferences snapshot without optional fields takes their defaults.
        var upper = JsonSerializer.Deserialize("""[{"ID":"m1","TITLE":"Uno","KIND":1}]""", context.ListMediaItem)!;
        Assert.Equal(("m1", "Uno", ContentKind.Movie), (upper[0].Id, upper[0].Title, upper[0].Kind));
        var prefs = JsonSerializer.Deserialize("""{"theme":"dark","languageCode":"es","subtitleSize":"m","subtitleLanguageCode":"es","playerStartQuality":"auto","autoplayNext":true,"dataSaver":false}""", context.ProfilePreferencesSnapshot)!;
        // The snapshot has no subtitleColor key, so the property keeps its default of "#FFFFFF".
        Assert.Equal("#FFFFFF", prefs.SubtitleColor);
    }

    [Fact]
    public void ComputedMembersReadAsTheirPagesUseThem()
    {
        // "T2 · E3 · 2021 · 42 min" is SeasonNumber 2, EpisodeNumber 3, Year 2021 and the Duration
        // text, joined with " · ". Initial is the first letter of "La llegada".
        Assert.Equal("T2 · E3 · 2021 · 42 min", Episode.DisplayMeta);
        Assert.Equal("L", Episode.Initial);
        // With no Rating, RatingLabel falls back to the starRating entry of Extra.
        Assert.Equal("4.5", new MediaItem { Title = "¡Hola!", Extra = new() { ["starRating"] = "4.5" } }.RatingLabel);
        // The leading "¡" is skipped, so Initial is the first letter, "H".
        Assert.Equal("H", new MediaItem { Title = "¡Hola!" }.Initial);

        var progress = new WatchProgress { Id = "ep 7", Kind = "episode", Title = "La llegada", SeriesId = "s-1", SeasonNumber = 2, EpisodeNumber = 3, PositionSeconds = 1200, DurationSeconds = 2400 };
        // The space in the id "ep 7" is escaped as %20 in the route.
        Assert.StartsWith("/watch/episode/ep%207?series=s-1", progress.Route);
        Assert.Contains("&season=2&episode=3", progress.Route);
        // The remaining time is 2400 − 1200 = 1200 seconds, which is shown as "Quedan 20 min".
        Assert.Equal("T2 · E3 · Quedan 20 min", progress.ProgressLabel);
        // Kind is read without regard to case: "episode" above and "Channel" here both resolve. A
        // channel route goes to /watch/live with its name and an empty logo.
        Assert.Equal("/watch/live/c1?name=Canal&logo=", new WatchProgress { Id = "c1", Kind = "Channel", Title = "Canal" }.Route);
        Assert.Equal(ContentKind.Unknown, new WatchProgress { Kind = "nada" }.KindValue);
        // A completed entry reports full progress even though its duration is zero.
        Assert.Equal(1, new WatchProgress { Completed = true }.Progress);
    }

    [Fact]
    public void MapperReadsAProviderPayload()
    {
        // The payload is built to hit each edge. The id " 101 " must be trimmed. The second "101"
        // is a duplicate to drop. "102" has no contentType of its own. The "Vacía" category has no
        // items.
        const string payload = """
        {"success":true,"data":{"categories":[
          {"category":"Acción","contentType":"movie","cmData":[
            {"registroId":" 101 ","titulo":"Persecución","year":"2019","durationMinutes":95,"starRating":4,"poster":"/img/p.jpg","categories":"Acción, Drama","isNew":true},
            {"registroId":"101","titulo":"Duplicado"},
            {"registroId":"102","name":"Episodio","seasonNumber":1,"episode":2,"seriesId":"s9"}]},
          {"category":"Vacía","cmData":[]}]}}
        """;
        using var document = JsonDocument.Parse(payload);

        // Unknown is passed as the fallback kind, and the category's contentType "movie" overrides
        // it.
        var sections = MediaMapper.MapSections(document.RootElement, ContentKind.Unknown, new Uri("http://127.0.0.1/api/"));

        // Only one section survives, because the category with an empty cmData is dropped.
        var section = Assert.Single(sections);
        Assert.Equal(("accion", "Acción", ContentKind.Movie), (section.Id, section.Title, section.Kind));
        // Two items remain out of three: the duplicate id 101 is dropped and the first item with
        // that id is kept.
        Assert.Equal(2, section.Items.Count);
        var movie = section.Items[0];
        // The string year "2019" becomes the number 2019, durationMinutes 95 becomes "95 min", and
        // isNew gives the badge "NUEVO".
        Assert.Equal(("101", "Persecución", 2019, "95 min", "NUEVO", "Acción"), (movie.Id, movie.Title, movie.Year, movie.Duration, movie.Badge, movie.CategoryName));
        // The root-relative poster path replaces the /api/ path of the base, as standard Uri
        // resolution does.
        Assert.Equal("http://127.0.0.1/img/p.jpg", movie.PosterUrl);
        Assert.Equal("4", movie.RatingLabel);
        // The section's content type seeds the kind; an item's own kind is only inferred when it has none.
        Assert.Equal(ContentKind.Movie, section.Items[1].Kind);
        Assert.Equal((1, 2), (section.Items[1].SeasonNumber, section.Items[1].EpisodeNumber));
    }

    /// <summary>
    /// The cases cover a date and time before a dash, a bracketed time with a dot, a 12-hour time
    /// with pm, and a number that is not a time and so stays. They also cover a line that is only a
    /// time, which leaves nothing, and a time with no am or pm.
    /// </summary>
    [Theory]
    [InlineData("03/07 20:00 - Final de copa", "Final de copa")]
    [InlineData("[21.30] Noticias", "Noticias")]
    [InlineData("8:05 pm Película", "Película")]
    [InlineData("1.000 maneras de morir", "1.000 maneras de morir")]
    [InlineData("20:00", "")]
    [InlineData("8:05 Amanecer", "Amanecer")]
    public void EpgTextStripsLeadingClockTimes(string line, string expected)
    {
        Assert.Equal(expected, EpgText.StripTimePrefix(line));
    }

    [Fact]
    public void TextHelpersNormaliseAsTheCatalogExpects()
    {
        // The input holds both a literal backslash-n pair and a real CRLF, and both split the
        // lines. The pieces are trimmed and the empty one between the two breaks is dropped.
        Assert.Equal(["Final", "(ENG)"], EpgText.SplitLines(" Final \\n\r\n (ENG) "));
        Assert.Equal("ENG", EpgText.ParenthesizedLabel("(ENG)"));
        // A label is taken only when the whole text is in parentheses, so text before the
        // parentheses gives null.
        Assert.Null(EpgText.ParenthesizedLabel("Final (ENG)"));
        // The leading clock time, the trailing dot and the "(HD)" tag are all removed.
        Assert.Equal("LIGA MX", EpgText.CleanLeague("20:00 LIGA MX. (HD)"));
        // The result is null when the cleaned text matches the second argument apart from case.
        Assert.Null(EpgText.CleanLeague("Final", "final"));
        // Accents are removed and letters lowered. Spaces and the hyphen become single hyphens,
        // and the trailing "!" leaves no hyphen behind.
        Assert.Equal("accion-y-sci-fi", TextUtil.Slugify("Acción y Sci-Fi!"));
        // The match ignores accents and case, so "Cañón" is found by "canon".
        Assert.True("Cañón del Sumidero".ContainsNormalized("canon del"));
        Assert.False(((string?)null).ContainsNormalized("a"));
        // 3723 seconds is 1 h 2 min 3 s, giving "1:02:03". 245 seconds is 4 min 5 s, shown without
        // an hour part as "4:05".
        Assert.Equal("1:02:03", TextUtil.FormatClock(TimeSpan.FromSeconds(3723)));
        Assert.Equal("4:05", TextUtil.FormatClock(TimeSpan.FromSeconds(245)));
        Assert.Equal("Top Movies", TextUtil.ToTitleCase("topMovies"));
        // The region comes from the "MX|" prefix of the channel name when there is no group, and
        // from the country named in the group otherwise. A group and a name that carry neither
        // give null.
        Assert.Equal("MX", ChannelRegionTag.For(null, "MX| Canal 5 HD"));
        Assert.Equal("EC", ChannelRegionTag.For("Canales de Ecuador", "Teleamazonas"));
        Assert.Null(ChannelRegionTag.For("Deportes", "ESPN: Extra"));
    }

    [Fact]
    public void ApiJsonReadsLooseValuesDatesAndNesting()
    {
        using var document = JsonDocument.Parse("""
            {"Total":"12","ratio":"7,5","flag":"sí","when":"2026-03-01 20:00","at":"2026-03-01T20:00:00+02:00","unix":1767225600000,
             "meta":{"inner":{"version":44,"Code":"X1"}},"list":[{"a":1},2,{"b":2}],"empty":"  "}
            """);
        var root = document.RootElement;
        var mexico = TimeZoneInfo.CreateCustomTimeZone("UTC-6", TimeSpan.FromHours(-6), "UTC-6", "UTC-6");

        // "Total" is found by "total" and its string value "12" is read as a number. Likewise
        // "7,5" is read with a decimal comma, and "sí" counts as true.
        Assert.Equal(12, ApiJson.GetInt(root, "total"));
        Assert.Equal(7.5, ApiJson.GetDouble(root, "ratio"));
        Assert.True(ApiJson.GetBool(root, "flag"));
        // A value that is only spaces counts as absent, so the lookup moves on to "missing", which
        // is absent too, and the result is null.
        Assert.Null(ApiJson.GetString(root, "empty", "missing"));
        // A date with no offset is read in the given zone, here UTC-6. The "at" value keeps its
        // own +02:00 offset, and the 13-digit number is taken as milliseconds.
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 20, 0, 0, TimeSpan.FromHours(-6)), ApiJson.GetDate(root, mexico, "when"));
        Assert.Equal(TimeSpan.FromHours(2), ApiJson.GetDate(root, mexico, "at")!.Value.Offset);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1767225600000), ApiJson.GetDate(root, TimeZoneInfo.Utc, "unix"));
        // The Deep lookups search nested objects, meta then inner, and find "Code" by "code".
        Assert.Equal(44L, ApiJson.GetLongDeep(root, "version"));
        Assert.Equal("X1", ApiJson.GetStringDeep(root, "code"));
        // Objects keeps only the object elements of the array, so two of its three entries remain.
        Assert.Equal(2, ApiJson.Objects(ApiJson.FindArray(root, "list")).Count());
        Assert.Equal(JsonValueKind.Object, ApiJson.Unwrap(JsonDocument.Parse("""{"ok":true,"result":{"x":1}}""").RootElement).ValueKind);
        // When data is an array with sibling fields, Unwrap returns the enclosing object rather
        // than the array. A lone result wrapper, as on the line above, is unwrapped to its object.
        Assert.Equal(JsonValueKind.Object, ApiJson.Unwrap(JsonDocument.Parse("""{"data":[1],"total":5}""").RootElement).ValueKind);

        // The licence is read from the Spanish keys estado and expira inside a response wrapper.
        var licence = MediaMapper.MapLicense(JsonDocument.Parse("""{"response":{"estado":"Válido","expira":"2030-01-01T00:00:00Z"}}""").RootElement);
        Assert.True(licence.IsValid);
        Assert.Equal(2030, licence.ExpiresAt?.Year);
    }
}
