/*
 * Shows a strip of up to eight live matches, each a link with team crests, a score or "VS", and a
 * league label. It reads all match data from string entries in each item's `Extra` dictionary. It
 * renders nothing when no item is marked live.
 */
using SeltaRel.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Ticker con lo que está pasando AHORA (solo cuando hay partidos
/// en directo).
/// </summary>
public class SportsTicker : ComponentBase
{
    [Parameter] public IReadOnlyList<MediaItem>? Items { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // `Visible` filters and copies on every read, so it is read once per render.
        var visible = Visible;
        if (visible.Count == 0)
        {
            return;
        }
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sports-ticker");
        builder.AddAttribute(2, "aria-label", "Marcadores en vivo");
        builder.AddMarkupContent(3, "<span class=\"sports-ticker__label\">AHORA</span>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sports-ticker__rail");
        foreach (var item in visible)
        {
            builder.OpenElement(6, "a");
            builder.AddAttribute(7, "class", "sports-ticker__item");
            builder.AddAttribute(8, "href", Href(item));
            builder.AddMarkupContent(9, "<span class=\"sports-ticker__live\" aria-hidden=\"true\"></span>");
            var home = Team(item, "homeTeam");
            if (home is not null)
            {
                // The home crest uses sequences 10–15 and the away crest 20–25, because `AddCrest`
                // takes six consecutive numbers from its start.
                AddCrest(builder, 10, Logo(item, "homeTeamLogo"), home);
            }
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "sports-ticker__text");
            builder.AddContent(18, Label(item));
            builder.CloseElement();
            var away = Team(item, "awayTeam");
            if (away is not null)
            {
                AddCrest(builder, 20, Logo(item, "awayTeamLogo"), away);
            }
            var league = League(item);
            if (league is not null)
            {
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "sports-ticker__meta");
                builder.AddContent(28, league);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void AddCrest(RenderTreeBuilder builder, int sequence, string? logo, string team)
    {
        // The team's initials are passed as fallback text, for when the logo is null or cannot be
        // shown.
        builder.OpenComponent<CachedImage>(sequence);
        builder.AddComponentParameter(sequence + 1, "Src", logo);
        builder.AddComponentParameter(sequence + 2, "Alt", "");
        builder.AddComponentParameter(sequence + 3, "FallbackText", Initials(team));
        builder.AddComponentParameter(sequence + 4, "Class", "sports-ticker__crest");
        builder.AddComponentParameter(sequence + 5, "Loading", "eager");
        builder.CloseComponent();
    }

    /// <summary>
    /// Only an exact "true" under "live" counts, so "True" or a missing key excludes the item. At
    /// most the first eight matches are kept, in input order.
    /// </summary>
    private List<MediaItem> Visible
        => (Items ?? Array.Empty<MediaItem>())
            .Where(item => item.Extra.TryGetValue("live", out var live) && live == "true")
            .Take(8)
            .ToList();

    private static string? Team(MediaItem item, string key)
        => item.Extra.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    // URL del escudo. Ausente/vacía ⇒ CachedImage pinta las iniciales.
    private static string? Logo(MediaItem item, string key)
        => item.Extra.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Falls back to the item's category name when "league" is missing or blank, and that may
    /// itself be null, which skips the meta span.
    /// </summary>
    private static string? League(MediaItem item)
        => item.Extra.TryGetValue("league", out var league) && !string.IsNullOrWhiteSpace(league) ? league : item.CategoryName;

    /// <summary>
    /// Example: teams "Lions" and "Tigers" with scores "2" and "1" give "Lions 2 – 1 Tigers". If
    /// either score does not parse as an integer, it gives "Lions VS Tigers". If either team is
    /// missing, it gives the title.
    /// </summary>
    private static string Label(MediaItem item)
    {
        var home = Team(item, "homeTeam");
        var away = Team(item, "awayTeam");
        if (home is null || away is null)
        {
            return item.Title;
        }
        var score = int.TryParse(item.Extra.GetValueOrDefault("homeScore"), out var homeGoals)
            && int.TryParse(item.Extra.GetValueOrDefault("awayScore"), out var awayGoals)
                ? $"{homeGoals} – {awayGoals}"
                : "VS";
        return $"{home} {score} {away}";
    }

    /// <summary>
    /// Example: id "a b" with startsAt "x" gives "/sports/match/a%20b?t=x". Without a start value
    /// the query is left off.
    /// </summary>
    private static string Href(MediaItem item)
    {
        var start = item.Extra.GetValueOrDefault("startsAt");
        var id = "/sports/match/" + Uri.EscapeDataString(item.Id);
        return string.IsNullOrWhiteSpace(start) ? id : $"{id}?t={Uri.EscapeDataString(start)}";
    }

    /// <summary>
    /// Keeps up to two words that are longer than two letters or start with a capital, and joins
    /// their first letters in upper case. "FC Barcelona" gives "FB". When no word qualifies, as in
    /// "de la", the first two characters are used instead, giving "DE".
    /// </summary>
    private static string Initials(string team)
    {
        var words = team.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 2 || char.IsUpper(word[0]))
            .Take(2)
            .ToArray();
        return words.Length == 0
            ? team[..Math.Min(2, team.Length)].ToUpperInvariant()
            : string.Concat(words.Select(word => char.ToUpperInvariant(word[0])));
    }
}
