/*
 * Renders one horizontally scrolling row of sports match cards, with a heading and left and right
 * arrow buttons around a track element. BuildRenderTree writes the outer layout and passes each
 * match, capped by MaxItems, to RenderCard. RenderCard calls RenderTeam once for each side. Each
 * card and each team is wrapped in its own region, so the small sequence numbers inside them never
 * collide with the outer ones. The arrow clicks go to ScrollAsync, which hands this row's
 * generated track id and a direction to the injected interop service.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public partial class SportsMatchRow : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public IReadOnlyList<SportsMatch> Matches { get; set; } = Array.Empty<SportsMatch>();
    /// <summary>
    /// With the default of 120, a list of 300 matches renders only its first 120 cards.
    /// </summary>
    [Parameter] public int MaxItems { get; set; } = 120;
    /// <summary>
    /// Links go to "#" unless the caller supplies this.
    /// </summary>
    [Parameter, EditorRequired] public Func<SportsMatch, string> HrefOf { get; set; } = _ => "#";

    /// <summary>
    /// Used only by ScrollAsync to scroll the track element in the page.
    /// </summary>
    [Inject] private InteropService Interop { get; set; } = default!;
    /// <summary>
    /// Each row gets its own id, so scrolling moves only this row when several are on one page.
    /// </summary>
    private readonly string _trackId = $"row-{Guid.NewGuid():N}";

    /// <summary>
    /// Laid out like MediaRow: heading, arrow buttons and a scrolling track, here of match cards
    /// (crests, teams, score, state and league). An empty Matches renders nothing, header included.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Matches.Count == 0) return;
        // The time is read once per render, so every card, and both labels on a card, are worked
        // out against the same moment.
        var now = DateTimeOffset.Now;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "media-row sports-row");

        builder.OpenComponent<SectionHeading>(2);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Subtitle", Subtitle);
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "media-row__wrap");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "row-arrow row-arrow--left");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "aria-label", "Desplazar a la izquierda");
        // A tabindex of -1 keeps the arrows out of the keyboard tab order.
        builder.AddAttribute(11, "tabindex", "-1");
        // A direction of -1 scrolls left and +1 scrolls right, as the right button below does.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScrollAsync(-1)));
        builder.OpenComponent<Icon>(13);
        builder.AddComponentParameter(14, "Name", "chevron-left");
        builder.AddComponentParameter(15, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "media-row__track");
        builder.AddAttribute(18, "id", _trackId);
        // A MaxItems of zero or less means no cap, as in MediaRow.
        foreach (var match in MaxItems > 0 ? Matches.Take(MaxItems) : Matches)
        {
            // The loop reuses sequence 19 for every card, and the region gives RenderCard's own
            // numbers 0 to 21 a separate space.
            builder.OpenRegion(19);
            RenderCard(builder, match, now);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "row-arrow row-arrow--right");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "aria-label", "Desplazar a la derecha");
        builder.AddAttribute(24, "tabindex", "-1");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScrollAsync(1)));
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Name", "chevron-right");
        builder.AddComponentParameter(28, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCard(RenderTreeBuilder builder, SportsMatch match, DateTimeOffset now)
    {
        // Events without two teams (a race, a golf round) show their title in place of the teams.
        var hasTeams = !string.IsNullOrWhiteSpace(match.HomeTeam) && !string.IsNullOrWhiteSpace(match.AwayTeam);
        // Scores show once the match has started and both sides have one.
        var showScore = !string.Equals(match.State, SportsMatch.StatePre, StringComparison.Ordinal) &&
                        match.HomeScore.HasValue && match.AwayScore.HasValue;
        // IsLive is checked first, so a match flagged both live and finished gets "is-live". It
        // gets "is-upcoming" only when neither flag is set.
        var state = match.IsLive ? "is-live" : match.IsFinished ? "is-finished" : "is-upcoming";

        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "mcard " + state);
        // HrefOf is called once per card on every render.
        builder.AddAttribute(2, "href", HrefOf(match));
        // For a match between A and B this reads "A contra B, " followed by the timing label.
        // Without both teams it uses the match title instead of the team names.
        builder.AddAttribute(3, "aria-label", (hasTeams ? match.HomeTeam + " contra " + match.AwayTeam : match.Title) + ", " + SportsTiming.MatchLabel(match, now));

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mcard__head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "mcard__league");
        builder.AddContent(8, match.League);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "mcard__state " + state);
        builder.AddContent(11, SportsTiming.MatchLabel(match, now));
        builder.CloseElement();
        builder.CloseElement();

        if (hasTeams)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mcard__teams");
            // Passing null when showScore is false makes RenderTeam omit the score span, even if
            // scores are present for a match still in the pre state.
            RenderTeam(builder, 14, match.HomeTeam, match.HomeTeamLogo, showScore ? match.HomeScore : null);
            RenderTeam(builder, 15, match.AwayTeam, match.AwayTeamLogo, showScore ? match.AwayScore : null);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "strong");
            builder.AddAttribute(17, "class", "mcard__title");
            builder.AddContent(18, match.Title);
            builder.CloseElement();
        }

        // The "Sin señal" badge appears only on matches that lack a signal and are not finished.
        // Finished matches never show it.
        if (!match.HasSignal && !match.IsFinished)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "mcard__signal");
            builder.AddContent(21, "Sin señal");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The sequence given here opens the region, so the home team (14) and away team (15) keep
    /// distinct positions in the card.
    /// </summary>
    private static void RenderTeam(RenderTreeBuilder builder, int sequence, string team, string? logo, int? score)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mcard__team");
        builder.OpenComponent<TeamCrest>(2);
        builder.AddComponentParameter(3, "Logo", logo);
        builder.AddComponentParameter(4, "Team", team);
        builder.CloseComponent();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "mcard__name");
        builder.AddContent(7, team);
        builder.CloseElement();
        // Unwraps the nullable score, so the span is written only when a value exists. A score of
        // 0 still shows.
        if (score is { } value)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "mcard__score");
            builder.AddContent(10, value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task ScrollAsync(int direction)
    {
        // Passing the row's own track id means only this row scrolls, even when several rows share
        // the page.
        await Interop.ScrollRowAsync(_trackId, direction);
    }
}
