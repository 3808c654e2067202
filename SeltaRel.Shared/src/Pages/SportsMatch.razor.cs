/*
 * Shows one sports match as a Blazor page whose markup is built by hand in BuildRenderTree, with a
 * skeleton while loading, an empty state when no match is found, and otherwise a hero, a
 * where-to-watch list and either a full detail view or a short summary. OnParametersSetAsync
 * reloads only when the route id or query values change, then LoadAsync finds the match through
 * FindAsync and checks stored reminders. For matches whose Source is "espn", LoadDetailAsync
 * fetches the detail without blocking the first render, and for live matches it starts
 * RefreshLiveAsync, which polls every 30 seconds. These background tasks write _match, _detail and
 * the loading flags, then re-render through InvokeAsync(StateHasChanged). _cts covers the
 * component's lifetime and is cancelled in Dispose, while the linked _liveCts stops the polling
 * loop on a parameter change or on disposal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using SportsMatchModel = SeltaRel.Core.Models.SportsMatch;

namespace SeltaRel.Shared.Pages;

/// <summary>Detalle de un partido del calendario.</summary>
[Route("/sports/match/{Id}")]
public class SportsMatch : ComponentBase, IDisposable
{
    /// <summary>
    /// Either a match id, recognised by the "espn-" or "p-" prefix, or a channel id; FindAsync
    /// picks its lookup rule from this prefix.
    /// </summary>
    [Parameter] public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Start time from the "t" query value, read with DateTimeOffset.TryParse; it only narrows
    /// channel-id lookups to matches within three hours of it, and an unparseable value drops that
    /// filter.
    /// </summary>
    [SupplyParameterFromQuery(Name = "t")]
    public string? StartsAt { get; set; }

    /// <summary>
    /// Day offset from the "day" query value; only -1, 0 or 1 change the order in which FindAsync
    /// searches the feed days, and any other value falls back to the default order.
    /// </summary>
    [SupplyParameterFromQuery(Name = "day")]
    public int? Day { get; set; }

    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private ICalendarService Calendar { get; set; } = default!;
    /// <summary>
    /// Reminders.IsSupported gates both the reminder lookup in LoadAsync and the reminder button in
    /// the hero.
    /// </summary>
    [Inject] private EventReminderService Reminders { get; set; } = default!;
    [Inject] private SportsEventsService SportsFeed { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Lifetime token passed to every feed, reminder and calendar call; it is cancelled in Dispose,
    /// and the code checks it before re-rendering so nothing renders after disposal.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null while nothing is loaded, when no feed day contains the match, or after a load error;
    /// once _loading is false, a null value renders the empty state.
    /// </summary>
    private SportsMatchModel? _match;
    private bool _loading = true;
    /// <summary>
    /// True when a stored reminder uses one of the match's channels and starts within a minute of
    /// the match; ToggleReminderAsync sets or clears it from the reminder service's answer.
    /// </summary>
    private bool _reminded;
    /// <summary>
    /// Filled by LoadDetailAsync and refreshed by RefreshLiveAsync; while it is non-null,
    /// RenderDetail takes the place of RenderSummary.
    /// </summary>
    private SportsMatchDetail? _detail;
    /// <summary>
    /// Only switches the note text in RenderSummary between "loading" and "will appear".
    /// </summary>
    private bool _detailLoading;
    /// <summary>
    /// Linked to _cts so either Dispose or a parameter change stops the live polling loop; a null
    /// value means no loop is running, and LoadDetailAsync checks that before starting one.
    /// </summary>
    private CancellationTokenSource? _liveCts;
    /// <summary>
    /// Last "Id|StartsAt|Day" key that was loaded; parameter sets that repeat the same values skip
    /// the reload.
    /// </summary>
    private string? _loadedKey;

    /// <summary>
    /// Sequence numbers are fixed per call site because Blazor's diffing pairs them with source
    /// positions, so a new element needs its own unused number rather than a reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title is emitted before the loading and not-found branches, so it reads "Partido"
        // until a match is available.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _match?.Title ?? "Partido");
            title.AddMarkupContent(3, " · JadaTv");
        }));
        builder.CloseComponent();

        if (_loading)
        {
            // Static skeleton markup followed by an early return; nothing else renders until the
            // finally block in LoadAsync clears _loading.
            builder.AddMarkupContent(4, "<div class=\"sports-skeleton\" role=\"status\" aria-live=\"polite\" aria-label=\"Cargando el partido\"><div class=\"match-hero match-hero--skeleton\"><span class=\"skeleton match-skeleton__title\"></span>\n            <span class=\"skeleton skeleton--line sports-skeleton--short\"></span></div>\n        <div class=\"match-grid\"><span class=\"skeleton match-skeleton__card\"></span>\n            <span class=\"skeleton match-skeleton__card\"></span></div></div>");
            return;
        }

        // Reached both when the match was not found and when LoadAsync caught an error and cleared
        // _match.
        if (_match is null)
        {
            builder.OpenComponent<EmptyState>(5);
            builder.AddComponentParameter(6, "Icon", "sports");
            builder.AddComponentParameter(7, "Title", "Partido no disponible");
            builder.AddComponentParameter(8, "Message", "Este partido ya no aparece en la agenda. Puedes volver a Deportes o ver la TV en vivo.");
            builder.AddComponentParameter(9, "ActionText", "Volver a Deportes");
            builder.AddComponentParameter(10, "ActionIcon", "sports");
            builder.AddComponentParameter(11, "ActionHref", "/sports");
            builder.AddComponentParameter(12, "SecondaryText", "TV en vivo");
            builder.AddComponentParameter(13, "SecondaryHref", "/live");
            builder.CloseComponent();
            return;
        }

        var match = _match;
        // Upcoming needs state "pre" and a start still in the future, for example a "pre" match
        // whose start passed a minute ago hides both the reminder and the calendar buttons.
        var upcoming = match.State == "pre" && match.StartsAt > DateTimeOffset.Now;

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "match-page");
        // Order is hero, then the where-to-watch section (the anchor target of the multi-channel
        // button), then the detail or summary block.
        RenderHero(builder, match, upcoming);
        builder.AddMarkupContent(125, "\n\n        ");
        RenderWhere(builder, match);
        // For matches whose Source is not "espn", no detail is ever requested, so the summary
        // stays.
        if (_detail is { } detail)
            RenderDetail(builder, match, detail);
        else
            RenderSummary(builder, match);
        builder.CloseElement();
    }

    private void RenderHero(RenderTreeBuilder builder, SportsMatchModel match, bool upcoming)
    {
        // The hero background is taken from SportsPoster using the event info converted from the
        // match, and the match title is the fallback text.
        var info = SportsMatchBuilder.ToEventInfo(match);
        // Start and end clocks joined with a dash, shown in the meta line.
        var schedule = TimeDisplay.Clock(match.StartsAt) + " - " + TimeDisplay.Clock(match.EndsAt);
        // Null unless the match is live and its scheduled slot has a positive length.
        var liveProgress = LiveProgress(match);

        builder.OpenElement(16, "header");
        builder.AddAttribute(17, "class", "match-hero");

        builder.OpenComponent<CachedImage>(18);
        builder.AddComponentParameter(19, "Src", SportsPoster.GeneratedBackdropDataUri(info));
        builder.AddComponentParameter(20, "Alt", "");
        builder.AddComponentParameter(21, "FallbackText", match.Title);
        builder.AddComponentParameter(22, "Class", "match-hero__art");
        builder.AddComponentParameter(23, "Loading", "eager");
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n            <span class=\"match-hero__shade\" aria-hidden=\"true\"></span>\n            ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "match-hero__content");

        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "eyebrow");
        // Blank or whitespace leagues fall back to the generic "DEPORTES" eyebrow.
        builder.AddContent(29, string.IsNullOrWhiteSpace(match.League) ? "DEPORTES" : match.League);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n                ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "match-scoreboard");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "match-team");
        builder.OpenComponent<CachedImage>(35);
        builder.AddComponentParameter(36, "Src", match.HomeTeamLogo);
        builder.AddComponentParameter(37, "Alt", "");
        // The fallback text for the crest is the team's initials, or "?" when the name is blank.
        builder.AddComponentParameter(38, "FallbackText", Initials(match.HomeTeam));
        builder.AddComponentParameter(39, "Class", "match-team__crest");
        builder.AddComponentParameter(40, "Loading", "eager");
        builder.CloseComponent();
        builder.AddMarkupContent(41, "\n                        ");
        builder.OpenElement(42, "span");
        // With no home team, the match title stands in, so events without two teams still show a
        // label on the left, and the away side falls back to "Evento".
        builder.AddContent(43, string.IsNullOrWhiteSpace(match.HomeTeam) ? match.Title : match.HomeTeam);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n                    ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "match-score");
        // "2 – 1" when both scores exist, "VS" when only both team names exist, otherwise empty.
        builder.AddContent(47, ScoreText(match));
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n                    ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "match-team match-team--away");
        builder.OpenComponent<CachedImage>(51);
        builder.AddComponentParameter(52, "Src", match.AwayTeamLogo);
        builder.AddComponentParameter(53, "Alt", "");
        builder.AddComponentParameter(54, "FallbackText", Initials(match.AwayTeam));
        builder.AddComponentParameter(55, "Class", "match-team__crest");
        builder.AddComponentParameter(56, "Loading", "eager");
        builder.CloseComponent();
        builder.AddMarkupContent(57, "\n                        ");
        builder.OpenElement(58, "span");
        builder.AddContent(59, string.IsNullOrWhiteSpace(match.AwayTeam) ? "Evento" : match.AwayTeam);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(60, "\n\n                ");

        builder.OpenElement(61, "p");
        builder.AddAttribute(62, "class", "match-hero__meta");
        builder.OpenElement(63, "span");
        // The "is-live" class is added only while IsLive is true, and the label below is computed
        // from the current time at each render.
        builder.AddAttribute(64, "class", "match-state " + (match.IsLive ? "is-live" : string.Empty));
        builder.AddMarkupContent(65, "<i aria-hidden=\"true\"></i>");
        builder.AddContent(66, SportsTiming.MatchLabel(match, DateTimeOffset.Now));
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n                    ");
        builder.OpenElement(68, "span");
        // Finished or no-signal text, the single channel's name, or a channel count.
        builder.AddContent(69, WhereText(match));
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n                    ");
        builder.OpenElement(71, "span");
        builder.AddContent(72, schedule);
        builder.CloseElement();
        builder.CloseElement();

        // Example: 45 minutes into a 90-minute slot gives 0.5, so aria-valuenow is 50 and the
        // inner span's width is "50%".
        if (liveProgress is { } progress)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "match-progress");
            builder.AddAttribute(75, "role", "progressbar");
            builder.AddAttribute(76, "aria-label", "Progreso del partido");
            builder.AddAttribute(77, "aria-valuenow", (int)(progress * 100));
            builder.AddAttribute(78, "aria-valuemin", "0");
            builder.AddAttribute(79, "aria-valuemax", "100");
            builder.OpenElement(80, "span");
            // Invariant culture keeps a dot as decimal separator in the CSS value, whatever the UI
            // culture; "0.#" keeps one decimal, so 0.3333 becomes "33.3%".
            builder.AddAttribute(81, "style", "width:" + (progress * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "match-actions");
        // One channel links straight to the player. Several channels jump to the "donde-verlo"
        // section (through the page's own address: a bare fragment resolves against <base href="/">).
        // No channels, or a finished match, show no primary button.
        if (match.Channels.Count == 1 && !match.IsFinished)
        {
            builder.OpenElement(84, "a");
            builder.AddAttribute(85, "class", "btn btn--primary");
            builder.AddAttribute(86, "href", WatchHref(match.Channels[0]));
            builder.OpenComponent<Icon>(87);
            builder.AddComponentParameter(88, "Name", "play");
            builder.AddComponentParameter(89, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(90, "\n                            Ver en vivo\n                        ");
            builder.CloseElement();
        }
        else if (match.Channels.Count > 1 && !match.IsFinished)
        {
            builder.OpenElement(91, "a");
            builder.AddAttribute(92, "class", "btn btn--primary");
            // Splitting on '#' drops any fragment already in the address, so repeated clicks keep
            // a single "#donde-verlo" instead of stacking fragments.
            builder.AddAttribute(93, "href", Navigation.Uri.Split('#')[0] + "#donde-verlo");
            builder.OpenComponent<Icon>(94);
            builder.AddComponentParameter(95, "Name", "live");
            builder.AddComponentParameter(96, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(97, "\n                            Elegir canal (");
            builder.AddContent(98, match.Channels.Count);
            builder.AddMarkupContent(99, ")\n                        ");
            builder.CloseElement();
        }

        // The button also shows when a reminder is already active even if IsSupported is false, so
        // the active state stays visible and can be toggled.
        if (upcoming && match.HasSignal && (Reminders.IsSupported || _reminded))
        {
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "btn btn--ghost " + (_reminded ? "is-active" : string.Empty));
            builder.AddAttribute(102, "type", "button");
            builder.AddAttribute(103, "aria-pressed", _reminded ? "true" : "false");
            // Creating the callback with this as receiver makes Blazor re-render the component
            // after ToggleReminderAsync completes, which picks up the new _reminded value.
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleReminderAsync));
            builder.OpenComponent<Icon>(105);
            builder.AddComponentParameter(106, "Name", _reminded ? "check" : "bell");
            builder.AddComponentParameter(107, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(108, "\n                            ");
            builder.AddContent(109, _reminded ? "Aviso activado" : "Recordarme");
            builder.CloseElement();
        }

        // Unlike the reminder, adding to the calendar needs no channel signal, only a supported
        // calendar and an upcoming match.
        if (Calendar.IsSupported && upcoming)
        {
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn btn--ghost");
            builder.AddAttribute(112, "type", "button");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddToCalendarAsync));
            builder.OpenComponent<Icon>(114);
            builder.AddComponentParameter(115, "Name", "calendar");
            builder.AddComponentParameter(116, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(117, "\n                            Añadir al calendario\n                        ");
            builder.CloseElement();
        }

        // The back link to the agenda is rendered in every state of the hero.
        builder.OpenElement(118, "a");
        builder.AddAttribute(119, "class", "btn btn--ghost");
        builder.AddAttribute(120, "href", "/sports");
        builder.OpenComponent<Icon>(121);
        builder.AddComponentParameter(122, "Name", "chevron-left");
        builder.AddComponentParameter(123, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(124, "\n                        Agenda\n                    ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The section id is the fragment the multi-channel button in the hero jumps to.
    /// </summary>
    private static void RenderWhere(RenderTreeBuilder builder, SportsMatchModel match)
    {
        builder.OpenElement(126, "section");
        builder.AddAttribute(127, "class", "match-card match-where");
        builder.AddAttribute(128, "id", "donde-verlo");
        builder.AddAttribute(129, "aria-labelledby", "donde-verlo-title");
        builder.OpenComponent<SectionHeading>(130);
        builder.AddComponentParameter(131, "Title", "Dónde verlo");
        // The subtitle pluralises by count, for example 1 gives "1 canal de tu lista" and 3 gives
        // "3 canales de tu lista".
        builder.AddComponentParameter(132, "Subtitle", match.HasSignal
            ? $"{match.Channels.Count} canal{(match.Channels.Count == 1 ? string.Empty : "es")} de tu lista"
            : "Sin señal en tus canales");
        builder.CloseComponent();

        if (match.HasSignal)
        {
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "match-where__list");
            // Each channel becomes its own link into the live player through WatchHref, with name
            // and meta from SportsSignals.
            foreach (var channel in match.Channels)
            {
                builder.OpenElement(135, "a");
                builder.AddAttribute(136, "class", "match-where__item");
                builder.AddAttribute(137, "href", WatchHref(channel));
                builder.OpenElement(138, "span");
                builder.AddAttribute(139, "class", "match-where__icon");
                builder.AddAttribute(140, "aria-hidden", "true");
                builder.OpenComponent<Icon>(141);
                builder.AddComponentParameter(142, "Name", "live");
                builder.AddComponentParameter(143, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(144, "\n                            ");
                builder.OpenElement(145, "span");
                builder.AddAttribute(146, "class", "match-where__name");
                builder.AddContent(147, SportsSignals.Title(channel));
                builder.CloseElement();
                builder.AddMarkupContent(148, "\n                            ");
                builder.OpenElement(149, "span");
                builder.AddAttribute(150, "class", "match-where__meta");
                builder.AddContent(151, ChannelMeta(channel));
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n                            ");
                builder.OpenElement(153, "span");
                builder.AddAttribute(154, "class", "match-where__play");
                builder.AddAttribute(155, "aria-hidden", "true");
                builder.OpenComponent<Icon>(156);
                builder.AddComponentParameter(157, "Name", "play");
                builder.AddComponentParameter(158, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(159, "p");
            builder.AddAttribute(160, "class", "match-note");
            // Without signal, finished matches get a closing note, and the others get a note that
            // the link will appear here later.
            builder.AddContent(161, match.IsFinished
                ? "Este partido ya terminó y no se emitió en tus canales."
                : "Ninguno de tus canales emite este partido por ahora. Si aparece en la guía, se enlazará aquí automáticamente; mientras tanto puedes añadirlo al calendario.");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Events and stats sections appear only when they have entries, lineups, form and leaders
    /// share a grid, and the facts card in that grid is always rendered.
    /// </summary>
    private static void RenderDetail(RenderTreeBuilder builder, SportsMatchModel match, SportsMatchDetail detail)
    {
        if (detail.Events.Count > 0)
        {
            builder.OpenElement(162, "section");
            builder.AddAttribute(163, "class", "match-card match-events");
            builder.OpenComponent<SectionHeading>(164);
            builder.AddComponentParameter(165, "Title", "Goles y tarjetas");
            builder.AddComponentParameter(166, "Subtitle", "Lo más importante del partido");
            builder.CloseComponent();
            builder.AddMarkupContent(167, "\n                    ");
            builder.OpenElement(168, "ol");
            builder.AddAttribute(169, "class", "match-events__list");
            foreach (var keyEvent in detail.Events)
            {
                builder.OpenElement(170, "li");
                // Side and Kind are appended raw as CSS modifiers, so the stylesheet keys off
                // values such as "home" or "goal".
                builder.AddAttribute(171, "class", "match-events__item match-events__item--" + keyEvent.Side);
                builder.OpenElement(172, "span");
                builder.AddAttribute(173, "class", "match-events__minute");
                builder.AddContent(174, keyEvent.Minute);
                builder.CloseElement();
                builder.AddMarkupContent(175, "\n                                ");
                builder.OpenElement(176, "span");
                builder.AddAttribute(177, "class", "match-events__icon match-events__icon--" + keyEvent.Kind);
                builder.AddAttribute(178, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n                                ");
                builder.OpenElement(180, "span");
                builder.AddAttribute(181, "class", "match-events__player");
                // When no player is named, the visible slot shows the event label instead, for
                // example "Tarjeta roja".
                builder.AddContent(182, keyEvent.Player ?? EventKindLabel(keyEvent.Kind));
                builder.CloseElement();
                builder.AddMarkupContent(183, "\n                                ");
                builder.OpenElement(184, "span");
                builder.AddAttribute(185, "class", "sr-only");
                // The screen-reader-only span repeats the kind and team, because the icon is
                // aria-hidden.
                builder.AddContent(186, EventKindLabel(keyEvent.Kind));
                builder.AddMarkupContent(187, " · ");
                // Any side other than "home" is credited to the away team.
                builder.AddContent(188, keyEvent.Side == "home" ? match.HomeTeam : match.AwayTeam);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (detail.Stats.Count > 0)
        {
            builder.OpenElement(189, "section");
            builder.AddAttribute(190, "class", "match-card match-statbars");
            builder.OpenComponent<SectionHeading>(191);
            builder.AddComponentParameter(192, "Title", "Estadísticas");
            builder.AddComponentParameter(193, "Subtitle", match.HomeTeam + " · " + match.AwayTeam);
            builder.CloseComponent();
            foreach (var stat in detail.Stats)
            {
                // Home fraction for the bar, or null when the two values cannot be compared.
                var homeShare = Share(stat);
                builder.OpenElement(194, "div");
                builder.AddAttribute(195, "class", "match-statbar");
                builder.OpenElement(196, "span");
                builder.AddAttribute(197, "class", "match-statbar__value");
                builder.AddContent(198, stat.Home);
                builder.CloseElement();
                builder.AddMarkupContent(199, "\n                            ");
                builder.OpenElement(200, "span");
                builder.AddAttribute(201, "class", "match-statbar__label");
                builder.AddContent(202, stat.Label);
                builder.CloseElement();
                builder.AddMarkupContent(203, "\n                            ");
                builder.OpenElement(204, "span");
                builder.AddAttribute(205, "class", "match-statbar__value match-statbar__value--away");
                builder.AddContent(206, stat.Away);
                builder.CloseElement();
                // The track is left out for non-numeric values or when both sides are zero, while
                // the two numbers and the label still render.
                if (homeShare is { } share)
                {
                    builder.OpenElement(207, "span");
                    builder.AddAttribute(208, "class", "match-statbar__track");
                    builder.AddAttribute(209, "aria-hidden", "true");
                    builder.OpenElement(210, "i");
                    builder.AddAttribute(211, "style", "width:" + (share * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "match-grid");

        // Each lineup is also checked for null on its own, so a single published lineup renders
        // one card.
        if (detail.HasLineups)
        {
            // Pairs each lineup with its team's name and logo so both sides share one rendering
            // loop.
            var lineups = new[]
            {
                (Team: match.HomeTeam, Logo: match.HomeTeamLogo, Lineup: detail.HomeLineup),
                (Team: match.AwayTeam, Logo: match.AwayTeamLogo, Lineup: detail.AwayLineup)
            };
            foreach (var (team, logo, lineup) in lineups)
            {
                if (lineup is null)
                    continue;
                builder.OpenElement(214, "section");
                builder.AddAttribute(215, "class", "match-card match-squad");
                builder.OpenElement(216, "header");
                builder.AddAttribute(217, "class", "match-squad__head");
                builder.OpenComponent<CachedImage>(218);
                builder.AddComponentParameter(219, "Src", logo);
                builder.AddComponentParameter(220, "Alt", "");
                builder.AddComponentParameter(221, "FallbackText", Initials(team));
                builder.AddComponentParameter(222, "Class", "match-lineup__crest");
                builder.CloseComponent();
                builder.AddMarkupContent(223, "\n                                    ");
                builder.OpenElement(224, "div");
                builder.OpenElement(225, "strong");
                builder.AddContent(226, team);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(lineup.Formation))
                {
                    builder.OpenElement(227, "span");
                    builder.AddMarkupContent(228, "Formación ");
                    builder.AddContent(229, lineup.Formation);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(230, "\n                                ");
                builder.OpenElement(231, "ul");
                builder.AddAttribute(232, "class", "match-squad__list");
                foreach (var player in lineup.Starters)
                {
                    builder.OpenElement(233, "li");
                    builder.OpenElement(234, "span");
                    builder.AddAttribute(235, "class", "match-squad__number");
                    builder.AddContent(236, player.Number);
                    builder.CloseElement();
                    builder.AddContent(237, player.Name);
                    builder.OpenElement(238, "small");
                    builder.AddContent(239, player.Position);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The bench goes in a collapsible details element, and only when it has players.
                if (lineup.Bench.Count > 0)
                {
                    builder.OpenElement(240, "details");
                    builder.AddAttribute(241, "class", "match-squad__bench");
                    builder.OpenElement(242, "summary");
                    builder.AddContent(243, "Suplentes (");
                    builder.AddContent(244, lineup.Bench.Count);
                    builder.AddContent(245, ")");
                    builder.CloseElement();
                    builder.AddMarkupContent(246, "\n                                        ");
                    builder.OpenElement(247, "ul");
                    builder.AddAttribute(248, "class", "match-squad__list");
                    foreach (var player in lineup.Bench)
                    {
                        builder.OpenElement(249, "li");
                        // Substitutes who came on get the "is-in" class and "Entró" in place of
                        // their position.
                        builder.AddAttribute(250, "class", player.SubbedIn ? "is-in" : string.Empty);
                        builder.OpenElement(251, "span");
                        builder.AddAttribute(252, "class", "match-squad__number");
                        builder.AddContent(253, player.Number);
                        builder.CloseElement();
                        builder.AddContent(254, player.Name);
                        builder.OpenElement(255, "small");
                        builder.AddContent(256, player.SubbedIn ? "Entró" : player.Position);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        if (detail.HasForm)
        {
            builder.OpenElement(257, "section");
            builder.AddAttribute(258, "class", "match-card");
            builder.OpenComponent<SectionHeading>(259);
            builder.AddComponentParameter(260, "Title", "Forma reciente");
            builder.AddComponentParameter(261, "Subtitle", "Últimos 5 partidos");
            builder.CloseComponent();
            // Both teams are listed even if one form list is empty, in which case that row has a
            // name and no chips.
            var forms = new (string Team, IReadOnlyList<SportsFormGame> Games)[]
            {
                (match.HomeTeam, detail.HomeForm),
                (match.AwayTeam, detail.AwayForm)
            };
            foreach (var (team, games) in forms)
            {
                builder.OpenElement(262, "div");
                builder.AddAttribute(263, "class", "match-form");
                builder.OpenElement(264, "strong");
                builder.AddContent(265, team);
                builder.CloseElement();
                builder.AddMarkupContent(266, "\n                                ");
                builder.OpenElement(267, "span");
                builder.AddAttribute(268, "class", "match-form__chips");
                foreach (var game in games)
                {
                    builder.OpenElement(269, "span");
                    // Result is used both as CSS modifier and as chip text, with the opponent and
                    // score in the tooltip.
                    builder.AddAttribute(270, "class", "match-form__chip match-form__chip--" + game.Result);
                    builder.AddAttribute(271, "title", FormTitle(game));
                    builder.AddContent(272, game.Result);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (detail.Leaders.Count > 0)
        {
            builder.OpenElement(273, "section");
            builder.AddAttribute(274, "class", "match-card");
            builder.OpenComponent<SectionHeading>(275);
            builder.AddComponentParameter(276, "Title", "Líderes");
            builder.AddComponentParameter(277, "Subtitle", "Mejores del partido por equipo");
            builder.CloseComponent();
            builder.AddMarkupContent(278, "\n                        ");
            builder.OpenElement(279, "dl");
            builder.AddAttribute(280, "class", "match-stats");
            foreach (var leader in detail.Leaders)
            {
                builder.OpenElement(281, "div");
                builder.OpenElement(282, "dt");
                builder.AddContent(283, leader.Category);
                builder.CloseElement();
                builder.AddMarkupContent(284, "\n                                    ");
                builder.OpenElement(285, "dd");
                // A blank player name shows a dash, and the home and away leaders are joined with
                // " · ".
                builder.AddContent(286, LeaderText(leader.HomePlayer, leader.HomeValue));
                builder.AddMarkupContent(287, " · ");
                builder.AddContent(288, LeaderText(leader.AwayPlayer, leader.AwayValue));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The facts card always has state, start and league, plus venue and attendance when
        // present.
        builder.OpenElement(289, "section");
        builder.AddAttribute(290, "class", "match-card");
        builder.OpenComponent<SectionHeading>(291);
        builder.AddComponentParameter(292, "Title", "Datos del partido");
        builder.AddComponentParameter(293, "Subtitle", "Fuente: ESPN");
        builder.CloseComponent();
        builder.AddMarkupContent(294, "\n                    ");
        builder.OpenElement(295, "dl");
        builder.AddAttribute(296, "class", "match-stats");
        builder.OpenElement(297, "div");
        builder.AddMarkupContent(298, "<dt>Estado</dt>");
        builder.OpenElement(299, "dd");
        builder.AddContent(300, SportsTiming.MatchLabel(match, DateTimeOffset.Now));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(301, "\n                        ");
        builder.OpenElement(302, "div");
        builder.AddMarkupContent(303, "<dt>Inicio</dt>");
        builder.OpenElement(304, "dd");
        builder.AddContent(305, TimeDisplay.Clock(match.StartsAt));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(306, "\n                        ");
        builder.OpenElement(307, "div");
        builder.AddMarkupContent(308, "<dt>Liga</dt>");
        builder.OpenElement(309, "dd");
        builder.AddContent(310, string.IsNullOrWhiteSpace(match.League) ? "—" : match.League);
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(detail.Venue))
        {
            builder.OpenElement(311, "div");
            builder.AddMarkupContent(312, "<dt>Estadio</dt>");
            builder.OpenElement(313, "dd");
            builder.AddContent(314, detail.Venue);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (detail.Attendance is { } attendance)
        {
            builder.OpenElement(315, "div");
            builder.AddMarkupContent(316, "<dt>Asistencia</dt>");
            builder.OpenElement(317, "dd");
            // "N0" uses the current culture's group separator and no decimals, for example 45000
            // becomes "45,000" under en-US.
            builder.AddContent(318, attendance.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Fallback view built only from the match model, used until a detail arrives or when none is
    /// requested.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, SportsMatchModel match)
    {
        builder.OpenElement(319, "div");
        builder.AddAttribute(320, "class", "match-grid");
        builder.OpenElement(321, "section");
        builder.AddAttribute(322, "class", "match-card");
        builder.OpenComponent<SectionHeading>(323);
        builder.AddComponentParameter(324, "Title", "Datos del partido");
        // The subtitle names the source: the "espn" source, or the guide of the user's own list.
        builder.AddComponentParameter(325, "Subtitle", match.Source == "espn" ? "Fuente: ESPN" : "Fuente: guía de tu lista");
        builder.CloseComponent();
        builder.AddMarkupContent(326, "\n                    ");
        builder.OpenElement(327, "dl");
        builder.AddAttribute(328, "class", "match-stats");
        builder.OpenElement(329, "div");
        builder.AddMarkupContent(330, "<dt>Estado</dt>");
        builder.OpenElement(331, "dd");
        builder.AddContent(332, SportsTiming.MatchLabel(match, DateTimeOffset.Now));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(333, "\n                        ");
        builder.OpenElement(334, "div");
        builder.AddMarkupContent(335, "<dt>Marcador</dt>");
        builder.OpenElement(336, "dd");
        builder.AddContent(337, ScoreText(match));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(338, "\n                        ");
        builder.OpenElement(339, "div");
        builder.AddMarkupContent(340, "<dt>Inicio</dt>");
        builder.OpenElement(341, "dd");
        builder.AddContent(342, TimeDisplay.Clock(match.StartsAt));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(343, "\n                        ");
        builder.OpenElement(344, "div");
        builder.AddMarkupContent(345, "<dt>Fin aprox.</dt>");
        builder.OpenElement(346, "dd");
        builder.AddContent(347, TimeDisplay.Clock(match.EndsAt));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(348, "\n                        ");
        builder.OpenElement(349, "div");
        builder.AddMarkupContent(350, "<dt>Liga</dt>");
        builder.OpenElement(351, "dd");
        builder.AddContent(352, string.IsNullOrWhiteSpace(match.League) ? "—" : match.League);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(353, "\n                        ");
        builder.OpenElement(354, "div");
        builder.AddMarkupContent(355, "<dt>Deporte</dt>");
        builder.OpenElement(356, "dd");
        builder.AddContent(357, SportLabel(match.SportKind));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // For "espn" matches the note tells whether the detail is still loading; LoadDetailAsync
        // clears the flag in its finally, so a null result leaves the "will appear" text.
        if (match.Source == "espn")
        {
            builder.OpenElement(358, "p");
            builder.AddAttribute(359, "class", "match-note");
            builder.AddContent(360, _detailLoading
                ? "Cargando estadísticas y alineaciones…"
                : "Las estadísticas y alineaciones aparecerán aquí en cuanto ESPN las publique.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter set, including re-renders from a parent, so the key check decides
    /// whether anything is reloaded.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Example: "/sports/match/espn-123?day=1" gives the key "espn-123||1".
        var key = $"{Id}|{StartsAt}|{Day}";
        if (string.Equals(_loadedKey, key, StringComparison.Ordinal))
            return;
        _loadedKey = key;
        // Stops polling for the previous match before loading the new one, so the old loop no
        // longer overwrites _match or _detail.
        _liveCts?.Cancel();
        _liveCts?.Dispose();
        _liveCts = null;
        // Brings back the skeleton while the new parameters load.
        _loading = true;
        await LoadAsync();
    }

    /// <summary>
    /// The outer finally clears _loading and re-renders on every path: success, cancellation or a
    /// caught error.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            try
            {
                // Any detail from the previous match is dropped, so the summary shows until the
                // new one arrives.
                _match = await FindAsync();
                _detail = null;
                if (_match is { Source: "espn" } match)
                    _ = LoadDetailAsync(match);
                if (_match is { HasSignal: true } found && Reminders.IsSupported)
                {
                    // A reminder counts when its channel id matches one of the match's channels
                    // ignoring case and its start is under a minute away, for example 30 seconds
                    // counts and exactly one minute does not.
                    var reminders = await Reminders.GetAllAsync(_cts.Token);
                    _reminded = reminders.Any(reminder =>
                        found.Channels.Any(channel =>
                            string.Equals(reminder.ChannelId, channel.ChannelId, StringComparison.OrdinalIgnoreCase))
                        && Math.Abs((reminder.StartsAt - found.StartsAt).TotalMinutes) < 1);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any failure other than cancellation clears the match, so the empty state shows,
                // and the error message goes into a toast.
                _match = null;
                Toasts.Error("No se pudo cargar el partido: " + e.Message);
            }
        }
        finally
        {
            _loading = false;
            // After Dispose the token is cancelled, so no render is requested for a component that
            // is gone.
            if (!_cts.IsCancellationRequested)
                await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Searches up to three feed days and returns the first hit, or null, which renders the empty
    /// state.
    /// </summary>
    private async Task<SportsMatchModel?> FindAsync()
    {
        // Example: Day 1 gives [1, 0, -1], Day -1 gives [-1, 0, 1], and a null Day or a Day of 5
        // gives [0, 1, -1].
        var order = Day is >= -1 and <= 1
            ? new List<int> { Day.Value }.Concat(new[] { 0, 1, -1 }.Where(other => other != Day.Value)).ToArray()
            : new[] { 0, 1, -1 };
        // The prefix decides between exact id matching and channel-plus-time matching.
        var isMatchId = Id.StartsWith("espn-", StringComparison.Ordinal)
            || Id.StartsWith("p-", StringComparison.Ordinal);
        // With no parsable start, the first match in the day that carries the channel wins.
        var startsAt = DateTimeOffset.TryParse(StartsAt, out var parsed) ? parsed : (DateTimeOffset?)null;
        foreach (var day in order)
        {
            // One feed request per day, in order, stopping at the first day with a hit.
            var matches = (await SportsFeed.GetMatchesAsync(day, _cts.Token)).Matches;
            // Match ids compare exactly, and channel ids compare ignoring case with the start
            // within three hours, for example t=18:00 accepts a 20:30 match and rejects 21:30.
            var hit = isMatchId
                ? matches.FirstOrDefault(item => string.Equals(item.Id, Id, StringComparison.Ordinal))
                : matches.FirstOrDefault(item =>
                    item.Channels.Any(channel => string.Equals(channel.ChannelId, Id, StringComparison.OrdinalIgnoreCase))
                    && (startsAt == null || Math.Abs((item.StartsAt - startsAt.Value).TotalHours) <= 3));
            if (hit != null)
                return hit;
        }
        return null;
    }

    /// <summary>
    /// Fetches the detail, re-renders, and for live matches starts a single polling loop.
    /// </summary>
    private async Task LoadDetailAsync(SportsMatchModel match)
    {
        _detailLoading = true;
        try
        {
            // May set a null detail, which leaves the summary on screen.
            _detail = await SportsFeed.GetMatchDetailAsync(match, _cts.Token);
        }
        catch (OperationCanceledException) { return; }
        finally { _detailLoading = false; }

        if (!_cts.IsCancellationRequested)
            await InvokeAsync(StateHasChanged);

        // Un partido en juego sigue cambiando: el marcador y las estadísticas
        // se vuelven a pedir mientras la página está abierta.
        if (match.IsLive && _liveCts == null)
        {
            // Linked to _cts so disposal also stops the loop, and the _liveCts null check above
            // lets at most one loop run.
            _liveCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // Not awaited, so the loop runs alongside the page until it is cancelled or the match
            // ends.
            _ = RefreshLiveAsync(match, _liveCts.Token);
        }
    }

    /// <summary>Mientras el partido sigue en juego refresca el estado desde la
    /// agenda y recarga las estadísticas.</summary>
    private async Task RefreshLiveAsync(SportsMatchModel match, CancellationToken ct)
    {
        try
        {
            // The first tick comes 30 seconds after the start, and WaitForNextTickAsync throws on
            // cancellation, which the outer catch absorbs.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    // Looks the match up again from the route values, using the lifetime token
                    // rather than ct.
                    var refreshed = await FindAsync();
                    if (refreshed != null && !ct.IsCancellationRequested)
                    {
                        // The detail request below keeps using the match captured when the loop
                        // started, not this refreshed one.
                        _match = refreshed;
                        await InvokeAsync(StateHasChanged);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // El detalle igual se intenta; la agenda vuelve a probar en
                    // el siguiente ciclo.
                }
                // The detail is asked for on every tick whether or not the agenda refresh
                // succeeded, and a null result keeps the previous detail.
                var detail = await SportsFeed.GetMatchDetailAsync(match, ct);
                if (detail != null && !ct.IsCancellationRequested)
                {
                    _detail = detail;
                    await InvokeAsync(StateHasChanged);
                }
                // The loop stops once the detail reports state "post"; otherwise it runs until the
                // token is cancelled.
                if (detail?.State == "post")
                    break;
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Example: "60%" and "40%" give 0.6, "3" and "0" give 1.0, "0" and "0" give null, and a
    /// non-numeric value gives null.
    /// </summary>
    private static double? Share(SportsStatLine stat)
    {
        // Trailing percent signs are removed and invariant culture is used, so "1.5" is read with
        // a dot as decimal separator.
        static double? Number(string value)
            => double.TryParse(value.TrimEnd('%'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var number) ? number : null;
        if (Number(stat.Home) is { } home && Number(stat.Away) is { } away && home + away > 0)
            return home / (home + away);
        return null;
    }

    /// <summary>
    /// Unknown kinds pass through unchanged as their own label.
    /// </summary>
    private static string EventKindLabel(string kind) => kind switch
    {
        "goal" => "Gol",
        "own-goal" => "Gol en propia",
        "penalty" => "Gol de penalti",
        "yellow" => "Tarjeta amarilla",
        "red" => "Tarjeta roja",
        _ => kind
    };

    /// <summary>
    /// Example: a home game reads "vs" plus the opponent and the score, and an away game reads "en"
    /// plus the opponent and the score.
    /// </summary>
    private static string FormTitle(SportsFormGame game)
        => $"{(game.AtHome ? "vs" : "en")} {game.Opponent} · {game.Score}";

    /// <summary>
    /// Example: player "Pérez" with value "2" gives "Pérez (2)", and a blank player gives a dash.
    /// </summary>
    private static string LeaderText(string player, string value)
        => string.IsNullOrWhiteSpace(player) ? "—" : player + " (" + value + ")";

    /// <summary>
    /// Needs a match with signal and always uses its first channel; LoadAsync recognises the
    /// reminder again by that channel id and start time.
    /// </summary>
    private async Task ToggleReminderAsync()
    {
        if (_match is not { HasSignal: true } match)
            return;
        try
        {
            var channel = match.Channels[0];
            // The league, when present, is the program's only detail line, and the team logos are
            // copied over.
            var program = new EpgProgram(match.Title, match.StartsAt, match.EndsAt)
            {
                DetailLines = string.IsNullOrWhiteSpace(match.League) ? Array.Empty<string>() : new[] { match.League },
                HomeTeamLogo = match.HomeTeamLogo,
                AwayTeamLogo = match.AwayTeamLogo
            };
            // Only Added and Removed change _reminded; every other answer leaves it as it was and
            // shows a warning or error toast.
            var change = await Reminders.ToggleAsync(channel.ChannelId, channel.ChannelName, program, _cts.Token);
            switch (change)
            {
                case ReminderChange.Added:
                    _reminded = true;
                    Toasts.Success($"Te avisaremos cuando empiece {match.Title}.");
                    break;
                case ReminderChange.Removed:
                    _reminded = false;
                    Toasts.Show("Aviso cancelado.", ToastKind.Info);
                    break;
                case ReminderChange.PermissionDenied:
                    Toasts.Warning("Activa las notificaciones de JadaTv en los ajustes del dispositivo.");
                    break;
                case ReminderChange.TooLate:
                    Toasts.Warning("Este partido ya ha empezado.");
                    break;
                case ReminderChange.NotSupported:
                    Toasts.Warning("Este dispositivo no admite avisos de eventos.");
                    break;
                // Covers any other enum value the service may return.
                default:
                    Toasts.Error("No se pudo programar el aviso.");
                    break;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is not reported, while any other failure shows its message.
            Toasts.Error("No se pudo guardar el aviso: " + e.Message);
        }
    }

    /// <summary>
    /// A false result from the calendar service means no calendar app was found and is shown as a
    /// warning.
    /// </summary>
    private async Task AddToCalendarAsync()
    {
        if (_match is null)
            return;
        try
        {
            var added = await Calendar.AddAsync(SportsCalendar.FromMatch(_match), _cts.Token);
            if (!added)
                Toasts.Warning("No se encontró una app de calendario en este dispositivo.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Toasts.Error("No se pudo abrir el calendario: " + e.Message);
        }
    }

    /// <summary>
    /// The channel id is escaped, so "a b" gives "/watch/live/a%20b?list=sports".
    /// </summary>
    private static string WatchHref(SportsMatchChannel channel)
        => "/watch/live/" + Uri.EscapeDataString(channel.ChannelId) + "?list=sports";

    /// <summary>
    /// Example: no channels gives "Finalizado" or "Sin señal", one channel gives its name, and
    /// three give "3 canales".
    /// </summary>
    private static string WhereText(SportsMatchModel match) => match.Channels.Count switch
    {
        0 => match.IsFinished ? "Finalizado" : "Sin señal",
        1 => match.Channels[0].ChannelName,
        var count => $"{count} canales"
    };

    private static string ChannelMeta(SportsMatchChannel channel)
        => SportsSignals.Meta(channel, withCountry: true);

    /// <summary>
    /// Elapsed share of the scheduled slot, clamped so it reads 0 before the start and 1 after the
    /// scheduled end.
    /// </summary>
    private static double? LiveProgress(SportsMatchModel match)
    {
        if (!match.IsLive)
            return null;
        var total = (match.EndsAt - match.StartsAt).TotalSeconds;
        // A slot of zero or negative length returns null instead of dividing by it.
        return total <= 0 ? null : Math.Clamp((DateTimeOffset.Now - match.StartsAt).TotalSeconds / total, 0, 1);
    }

    /// <summary>
    /// A score of zero counts as present, since only null scores fall back to "VS" or an empty
    /// string.
    /// </summary>
    private static string ScoreText(SportsMatchModel match)
        => match.HomeScore is { } home && match.AwayScore is { } away
            ? $"{home} – {away}"
            : string.IsNullOrWhiteSpace(match.HomeTeam) || string.IsNullOrWhiteSpace(match.AwayTeam) ? string.Empty : "VS";

    /// <summary>
    /// Maps the sport kind to a Spanish label, and unknown kinds fall back to "Deportes".
    /// </summary>
    private static string SportLabel(string kind) => kind switch
    {
        "soccer" => "Fútbol",
        "basketball" => "Baloncesto",
        "americanFootball" => "Fútbol americano",
        "baseball" => "Béisbol",
        "hockey" => "Hockey",
        "tennis" => "Tenis",
        "golf" => "Golf",
        "racing" => "Motor",
        "boxing" => "Combate",
        _ => "Deportes"
    };

    private static string LineupText(string team)
        => string.IsNullOrWhiteSpace(team) ? "Sin información" : "Alineación no publicada todavía";

    /// <summary>
    /// Example: "Real Madrid" gives "RM", "FC de Porto" drops the short lowercase "de" and gives
    /// "FP", "de" alone gives "DE", and null or blank gives "?".
    /// </summary>
    private static string Initials(string team)
    {
        var value = team?.Trim();
        if (string.IsNullOrWhiteSpace(value)) return "?";
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 2 || char.IsUpper(word[0])).Take(2).ToArray();
        return words.Length > 0
            ? string.Concat(words.Select(word => char.ToUpperInvariant(word[0])))
            : value[..Math.Min(2, value.Length)].ToUpperInvariant();
    }

    /// <summary>
    /// Cancels before disposing each source, the polling loop first and then the lifetime token, so
    /// pending tasks see cancellation and skip their renders.
    /// </summary>
    public void Dispose()
    {
        _liveCts?.Cancel();
        _liveCts?.Dispose();
        _cts.Cancel();
        _cts.Dispose();
    }
}
