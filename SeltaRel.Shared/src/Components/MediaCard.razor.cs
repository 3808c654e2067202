/*
 * Renders one media card by building its Blazor render tree by hand. Inside a link it shows the
 * artwork, optional event crests, language and subtitle flags, a progress bar and hover text.
 * Below that come a body link with title and meta and, on non-TV devices, hide, favorite and
 * context-menu controls. The derived properties read the MediaItem parameter and its Extra string
 * dictionary each time they are accessed, so every render recomputes the labels, crests, meta line
 * and link. Four private fields keep state across renders, and the click handlers call the
 * favorites and workspace services, report through toasts and change those fields.
 */
using System.Globalization;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class MediaCard : ComponentBase
{
    /// <summary>
    /// Every derived property and the render tree dereference Item without a null check, so a
    /// parent must always supply it.
    /// </summary>
    [Parameter][EditorRequired] public MediaItem Item { get; set; } = null!;

    /// <summary>
    /// Picks the audio label from tiers tried in order: an explicit Extra "audioLanguage" value is
    /// returned verbatim, then keywords found in the preferred track, then the Extra flags
    /// "hasSpanishAudio" and "audioLanguages". Null means no badge.
    /// </summary>
    private string? AudioLanguage
    {
        get
        {
            if (Item.Extra.TryGetValue("audioLanguage", out var explicitLanguage) && !string.IsNullOrWhiteSpace(explicitLanguage))
            {
                return explicitLanguage;
            }

            var tracks = Item.AudioTracks;
            // The default track wins, otherwise the first track. The result is null only when
            // there are no tracks at all.
            var preferred = tracks.FirstOrDefault(track => track.IsDefault) ?? tracks.FirstOrDefault();
            // With no tracks the join runs over an empty sequence and yields an empty string, so
            // no keyword below matches and the Extra fallbacks decide. Otherwise only the
            // preferred track's label and language are searched.
            var values = preferred is null ? string.Join(' ', tracks.Select(track => track.Label + " " + track.Language)) : preferred.Label + " " + preferred.Language;
            // Keywords are tested before the broader Spanish ones, so a track labelled "Español
            // Latino" with language "spa" yields "Latino" rather than "Español".
            if (values.Contains("latino", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("latin american", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("latam", StringComparison.OrdinalIgnoreCase))
            {
                return "Latino";
            }

            if (values.Contains("castellano", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("castilian", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("españa", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("spain", StringComparison.OrdinalIgnoreCase))
            {
                return "Español";
            }

            // Matching is by case-insensitive substring, so a language code such as "spa" matches
            // here. English is only tested after every Spanish keyword has failed.
            if (values.Contains("spanish", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("español", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("spa", StringComparison.OrdinalIgnoreCase))
            {
                return "Español";
            }

            if (values.Contains("english", StringComparison.OrdinalIgnoreCase) ||
                values.Contains("eng", StringComparison.OrdinalIgnoreCase))
            {
                return "Inglés";
            }

            // Consulted only when the track text matched nothing; the flag must equal "true"
            // ignoring case.
            if (Item.Extra.TryGetValue("hasSpanishAudio", out var hasSpanish) && string.Equals(hasSpanish, "true", StringComparison.OrdinalIgnoreCase))
            {
                return "Español";
            }

            // "audioLanguages" is searched as one string for the substring "eng". Anything else
            // ends with no audio label.
            return Item.Extra.TryGetValue("audioLanguages", out var languages) && languages?.Contains("eng", StringComparison.OrdinalIgnoreCase) == true ? "Inglés" : null;
        }
    }

    /// <summary>
    /// True when any subtitle track has a language starting with "spa", or a label containing
    /// "spanish" or "español". An Extra flag equal to "true" also makes it true, which lets items
    /// without track data still show the CC badge.
    /// </summary>
    private bool HasSpanishSubtitles => Item.SubtitleTracks.Any(track => track.Language?.StartsWith("spa", StringComparison.OrdinalIgnoreCase) == true || track.Label.Contains("spanish", StringComparison.OrdinalIgnoreCase) || track.Label.Contains("español", StringComparison.OrdinalIgnoreCase)) ||
        Item.Extra.TryGetValue("hasSpanishSubtitles", out var hasSubtitles) && string.Equals(hasSubtitles, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps the label to a CSS modifier by substring, testing Latino first. Fixed labels map as
    /// "Latino" → latino, "Inglés" → english, "Español" → spanish. An explicit label from Extra
    /// that contains none of these, or a null label, gives "other".
    /// </summary>
    private string AudioLanguageClass => AudioLanguage switch { not null when AudioLanguage.Contains("Latino", StringComparison.OrdinalIgnoreCase) => "latino", not null when AudioLanguage.Contains("Ingl", StringComparison.OrdinalIgnoreCase) => "english", not null when AudioLanguage.Contains("Espa", StringComparison.OrdinalIgnoreCase) => "spanish", _ => "other" };

    /// <summary>
    /// Fraction watched, 0 to 1. Null hides the progress bar entirely.
    /// </summary>
    [Parameter] public double? Progress { get; set; }
    /// <summary>
    /// Used both as the visible label under the title and as the progress bar's aria-valuetext.
    /// </summary>
    [Parameter] public string? ProgressLabel { get; set; }
    [Parameter] public string? ActionLabel { get; set; }
    [Parameter] public string? HrefOverride { get; set; }
    /// <summary>
    /// Values above zero render the rank number and the ranked modifier class. The default 0 shows
    /// no rank.
    /// </summary>
    [Parameter] public int Rank { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public bool ShowQuickActions { get; set; }
    /// <summary>
    /// Local copy of the favorite state that drives the heart button and its labels. It is
    /// overwritten from Item.IsFavorite in OnParametersSet.
    /// </summary>
    private bool _isFavorite;
    /// <summary>
    /// True only for the 220 ms after a successful toggle, to add the pulsing class.
    /// </summary>
    private bool _favoritePulse;
    private bool _menuOpen;
    /// <summary>
    /// Set after a successful "not recommend". This class never resets it, so the card keeps the
    /// is-hidden class.
    /// </summary>
    private bool _hidden;

    /// <summary>
    /// Sequence numbers are hard-coded per source position so Blazor's diff can match frames
    /// between renders. Each new frame needs its own number, kept in increasing order within this
    /// method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed from the local flag rather than Item.IsFavorite, so the button and menu text
        // change immediately after a toggle.
        var favoriteText = _isFavorite ? "Quitar de Mi lista" : "Añadir a Mi lista";

        builder.OpenElement(0, "div");
        // The favorite modifier here follows the Item parameter, not the local flag. Empty pieces
        // leave extra spaces and a null Class concatenates as empty.
        builder.AddAttribute(1, "class", "media-card " + (Item.IsFavorite ? "media-card--favorite" : string.Empty) + " " + (_hidden ? "is-hidden" : string.Empty) + " " + (Rank > 0 ? "media-card--ranked" : string.Empty) + " " + Class);

        if (Rank > 0)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "media-card__rank");
            builder.AddAttribute(4, "aria-hidden", "true");
            builder.AddContent(5, Rank);
            builder.CloseElement();
        }

        // The art link wraps the whole artwork area, including crests, flags, progress and hover
        // text. Everything up to the second CloseElement after the hover info is its content.
        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "class", "media-card__art-link");
        builder.AddAttribute(8, "href", Link);
        builder.AddAttribute(9, "aria-label", "Ver detalles de " + Item.Title);
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "media-card__art");

        builder.OpenComponent<CachedImage>(12);
        builder.AddComponentParameter(13, "Src", Artwork);
        builder.AddComponentParameter(14, "Alt", Item.Title);
        builder.AddComponentParameter(15, "FallbackText", Item.Initial);
        builder.AddComponentParameter(16, "Class", "media-card__image");
        builder.AddComponentParameter(17, "Width", 342);
        builder.CloseComponent();

        // Big crests need EventCrests for the fallback initials and ShowBigCrests for the SVG
        // poster condition. Each side is drawn only when its own logo key is non-blank.
        if (ShowBigCrests && EventCrests is { } bigCrests)
        {
            if (EventLogo("homeTeamLogo") is { } homeLogo)
            {
                builder.OpenComponent<CachedImage>(18);
                builder.AddComponentParameter(19, "Src", homeLogo);
                builder.AddComponentParameter(20, "Alt", "");
                builder.AddComponentParameter(21, "FallbackText", bigCrests.Home);
                builder.AddComponentParameter(22, "Class", "media-card__big-crest media-card__big-crest--home");
                builder.AddComponentParameter(23, "Loading", "eager");
                builder.CloseComponent();
            }

            if (EventLogo("awayTeamLogo") is { } awayLogo)
            {
                builder.OpenComponent<CachedImage>(24);
                builder.AddComponentParameter(25, "Src", awayLogo);
                builder.AddComponentParameter(26, "Alt", "");
                builder.AddComponentParameter(27, "FallbackText", bigCrests.Away);
                builder.AddComponentParameter(28, "Class", "media-card__big-crest media-card__big-crest--away");
                builder.AddComponentParameter(29, "Loading", "eager");
                builder.CloseComponent();
            }
        }

        // When big crests are shown, this span keeps only the score via the score-only modifier.
        // Otherwise it draws small crests from a possibly null logo with the team initials as
        // fallback text.
        if (EventCrests is { } crests)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "media-card__crests " + (ShowBigCrests ? "media-card__crests--score-only" : string.Empty));
            if (!ShowBigCrests)
            {
                builder.OpenComponent<CachedImage>(32);
                builder.AddComponentParameter(33, "Src", EventLogo("homeTeamLogo"));
                builder.AddComponentParameter(34, "Alt", "");
                builder.AddComponentParameter(35, "FallbackText", crests.Home);
                builder.AddComponentParameter(36, "Class", "media-card__crest");
                builder.AddComponentParameter(37, "Loading", "eager");
                builder.CloseComponent();
            }

            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "media-card__crest-score");
            builder.AddContent(40, crests.Score);
            builder.CloseElement();

            if (!ShowBigCrests)
            {
                builder.OpenComponent<CachedImage>(41);
                builder.AddComponentParameter(42, "Src", EventLogo("awayTeamLogo"));
                builder.AddComponentParameter(43, "Alt", "");
                builder.AddComponentParameter(44, "FallbackText", crests.Away);
                builder.AddComponentParameter(45, "Class", "media-card__crest");
                builder.AddComponentParameter(46, "Loading", "eager");
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // TV devices skip the gradient, play icon, hover info, hide button, quick actions and
        // context menu.
        if (!Device.IsTv)
        {
            builder.AddMarkupContent(47, "<div class=\"media-card__gradient\"></div>");
        }

        if (!string.IsNullOrWhiteSpace(Item.Badge))
        {
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "badge badge--art");
            builder.AddContent(50, Item.Badge);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Item.ChannelNumber))
        {
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "media-card__channel");
            builder.AddContent(53, Item.ChannelNumber);
            builder.CloseElement();
        }

        // The flags container appears if either flag exists. AudioLanguage is re-evaluated for
        // each check.
        if (!string.IsNullOrWhiteSpace(AudioLanguage) || HasSpanishSubtitles)
        {
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "media-card__flags");
            if (!string.IsNullOrWhiteSpace(AudioLanguage))
            {
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "media-card__lang media-card__lang--" + AudioLanguageClass);
                builder.AddContent(58, AudioLanguage);
                builder.CloseElement();
            }

            if (HasSpanishSubtitles)
            {
                builder.AddMarkupContent(59, "<span class=\"media-card__cc\">CC ES</span>");
            }
            builder.CloseElement();
        }

        if (!Device.IsTv)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "media-card__play");
            builder.OpenComponent<Icon>(62);
            builder.AddComponentParameter(63, "Name", "play");
            builder.AddComponentParameter(64, "Size", 26);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (Progress is double progress)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "media-card__progress");
            builder.AddAttribute(67, "role", "progressbar");
            builder.AddAttribute(68, "aria-label", "Progreso de " + Item.Title);
            // aria-valuenow is truncated to a whole percent, for example 0.456 gives 45. The
            // visible width below is clamped to 0–1 and formatted with one optional decimal,
            // giving "45.6%".
            builder.AddAttribute(69, "aria-valuenow", (int)(progress * 100d));
            builder.AddAttribute(70, "aria-valuemin", "0");
            builder.AddAttribute(71, "aria-valuemax", "100");
            builder.AddAttribute(72, "aria-valuetext", ProgressLabel);
            builder.OpenElement(73, "span");
            // Invariant culture keeps a dot as the decimal separator in the CSS value whatever the
            // current culture is.
            builder.AddAttribute(74, "style", string.Create(CultureInfo.InvariantCulture, $"width:{Math.Clamp(progress, 0d, 1d) * 100d:0.#}%"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The Description ?? Subtitle choice is made once here and again for the content, so the
        // test and the shown text use the same value.
        if (!Device.IsTv && !string.IsNullOrWhiteSpace(Item.Description ?? Item.Subtitle))
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "media-card__hover-info");
            builder.OpenElement(77, "strong");
            builder.AddContent(78, Item.Title);
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n                ");
            builder.OpenElement(80, "span");
            builder.AddContent(81, Item.Description ?? Item.Subtitle);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the art div and then the art link.
        builder.CloseElement();
        builder.CloseElement();

        // Events get no hide button. The button sits after the art link rather than inside it, and
        // stopPropagation keeps its click from bubbling to the card's ancestors.
        if (!Device.IsTv && Item.Kind != ContentKind.Event)
        {
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "media-card__hide");
            builder.AddAttribute(84, "type", "button");
            builder.AddAttribute(85, "title", "No recomendar (oculta títulos parecidos)");
            builder.AddAttribute(86, "aria-label", "No recomendar " + Item.Title);
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NotRecommendAsync));
            builder.AddEventStopPropagationAttribute(88, "onclick", true);
            builder.OpenComponent<Icon>(89);
            builder.AddComponentParameter(90, "Name", "dislike");
            builder.AddComponentParameter(91, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Same target as the art link. tabindex -1 drops this second link from the tab order, so
        // keyboard users reach the card once.
        builder.OpenElement(92, "a");
        builder.AddAttribute(93, "class", "media-card__link");
        builder.AddAttribute(94, "href", Link);
        builder.AddAttribute(95, "aria-label", Item.Title);
        builder.AddAttribute(96, "tabindex", "-1");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "media-card__body");
        builder.OpenElement(99, "span");
        builder.AddAttribute(100, "class", "media-card__title");
        builder.AddContent(101, Item.Title);
        builder.CloseElement();

        // Only items whose Kind is Event get the subtitle as a detail line.
        if (EventDetail is { } detail)
        {
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "media-card__detail");
            builder.AddContent(104, detail);
            builder.CloseElement();
        }

        if (ShowMeta && !string.IsNullOrWhiteSpace(Meta))
        {
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "media-card__meta");
            builder.AddContent(107, Meta);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(ProgressLabel))
        {
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "media-card__progress-label");
            builder.AddContent(110, ProgressLabel);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(ActionLabel))
        {
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "media-card__continue");
            builder.AddContent(113, ActionLabel);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The heart button uses the local favorite flag for its active state, its aria-pressed
        // value and the pulse class.
        if (ShowQuickActions && !Device.IsTv)
        {
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "class", "media-card__favorite-action " + (_isFavorite ? "is-active" : string.Empty) + " " + (_favoritePulse ? "is-pulsing" : string.Empty));
            builder.AddAttribute(116, "type", "button");
            builder.AddAttribute(117, "title", favoriteText);
            builder.AddAttribute(118, "aria-label", favoriteText);
            builder.AddAttribute(119, "aria-pressed", _isFavorite ? "true" : "false");
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavoriteAsync));
            builder.OpenComponent<Icon>(121);
            builder.AddComponentParameter(122, "Name", "heart");
            builder.AddComponentParameter(123, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (ShowContextMenu && !Device.IsTv)
        {
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "media-card__menu");
            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "class", "media-card__menu-trigger");
            builder.AddAttribute(128, "type", "button");
            builder.AddAttribute(129, "title", "Más acciones");
            builder.AddAttribute(130, "aria-label", "Más acciones para " + Item.Title);
            builder.AddAttribute(131, "aria-expanded", _menuOpen ? "true" : "false");
            builder.AddAttribute(132, "data-tv-menu-trigger", "true");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
            // Stops the trigger's click from bubbling past the card, so only the menu flag
            // toggles.
            builder.AddEventStopPropagationAttribute(134, "onclick", true);
            builder.AddMarkupContent(135, "\n                •••\n            ");
            builder.CloseElement();

            // The panel is rendered only while open, so closing it removes its items from the
            // tree.
            if (_menuOpen)
            {
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "media-card__menu-panel");
                builder.AddAttribute(138, "data-tv-menu-panel", "true");
                builder.AddAttribute(139, "role", "menu");

                builder.OpenElement(140, "a");
                builder.AddAttribute(141, "href", Link);
                // Navigation happens through the href, and the click handler just closes the menu.
                builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                builder.OpenComponent<Icon>(143);
                builder.AddComponentParameter(144, "Name", "play");
                builder.AddComponentParameter(145, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(146, " Abrir");
                builder.CloseElement();
                builder.AddMarkupContent(147, "\n                ");

                builder.OpenElement(148, "button");
                builder.AddAttribute(149, "type", "button");
                builder.AddAttribute(150, "role", "menuitem");
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavoriteFromMenuAsync));
                builder.OpenComponent<Icon>(152);
                builder.AddComponentParameter(153, "Name", "heart");
                builder.AddComponentParameter(154, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(155, "\n                    ");
                builder.AddContent(156, favoriteText);
                builder.CloseElement();
                builder.AddMarkupContent(157, "\n                ");

                builder.OpenElement(158, "button");
                builder.AddAttribute(159, "type", "button");
                builder.AddAttribute(160, "role", "menuitem");
                builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NotRecommendFromMenuAsync));
                builder.OpenComponent<Icon>(162);
                builder.AddComponentParameter(163, "Name", "dislike");
                builder.AddComponentParameter(164, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(165, " No recomendar\n                ");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs each time the parent supplies parameters. A local toggle therefore holds only until the
    /// parent passes an Item whose IsFavorite says otherwise.
    /// </summary>
    protected override void OnParametersSet() => _isFavorite = Item.IsFavorite;

    /// <summary>
    /// The flag is assigned only after the service returns, so a thrown exception leaves it
    /// unchanged and shows the message in an error toast. The first StateHasChanged paints the new
    /// state with the pulse. After the delay the pulse flag is cleared, and the re-render that
    /// EventCallback performs when the task completes removes the class.
    /// </summary>
    private async Task ToggleFavoriteAsync()
    {
        try
        {
            var isFavorite = await Favorites.ToggleAsync(Item);
            _isFavorite = isFavorite;
            _favoritePulse = true;
            await InvokeAsync(StateHasChanged);
            await Task.Delay(220);
            _favoritePulse = false;
            Toasts.Success(isFavorite ? "Añadido a Mi lista." : "Quitado de Mi lista.");
        }
        catch (Exception exception)
        {
            Toasts.Error("No se pudo actualizar Mi lista: " + exception.Message);
        }
    }

    private void ToggleMenu() => _menuOpen = !_menuOpen;
    private void CloseMenu() => _menuOpen = false;

    /// <summary>
    /// Closing first means the re-render inside ToggleFavoriteAsync already shows the menu closed.
    /// </summary>
    private async Task ToggleFavoriteFromMenuAsync()
    {
        CloseMenu();
        await ToggleFavoriteAsync();
    }

    /// <summary>
    /// Sends negative feedback for the item id and, only on success, marks the card hidden. On
    /// failure the card stays visible and an error toast carries the exception message.
    /// </summary>
    private async Task NotRecommendAsync()
    {
        try
        {
            await Workspace.SetFeedbackAsync(Item.Id, false);
            _hidden = true;
            Toasts.Success("No recomendado. Ocultaremos títulos parecidos.");
        }
        catch (Exception exception)
        {
            Toasts.Error("No se pudo guardar: " + exception.Message);
        }
    }

    /// <summary>
    /// Same as NotRecommendAsync, except the menu closes only on success, so after a failure it
    /// stays open.
    /// </summary>
    private async Task NotRecommendFromMenuAsync()
    {
        try
        {
            await Workspace.SetFeedbackAsync(Item.Id, false);
            _hidden = true;
            Toasts.Success("No recomendado. Ocultaremos títulos parecidos.");
            CloseMenu();
        }
        catch (Exception exception)
        {
            Toasts.Error("No se pudo guardar: " + exception.Message);
        }
    }

    /// <summary>
    /// Poster first, backdrop as fallback. Null goes to CachedImage as Src.
    /// </summary>
    private string? Artwork => Item.PosterUrl ?? Item.BackdropUrl;
    private string? EventTime
    {
        get
        {
            if (Item.Kind != ContentKind.Event && !Item.Extra.ContainsKey("event")) return null;
            if (Item.Extra.TryGetValue("time", out var managedTime) && !string.IsNullOrWhiteSpace(managedTime))
            {
                return managedTime;
            }

            if (!Item.Extra.TryGetValue("startsAt", out var value) ||
                !DateTimeOffset.TryParse(value, out var startsAt))
            {
                return null;
            }

            return Item.Extra.TryGetValue("endsAt", out var endsAt) &&
                   DateTimeOffset.TryParse(endsAt, out var endsAtValue) &&
                   endsAtValue > startsAt
                ? TimeDisplay.Clock(startsAt) + " - " + TimeDisplay.Clock(endsAtValue)
                : TimeDisplay.Clock(startsAt);
        }
    }
    /// <summary>
    /// Big crests need event crests, a poster that is an inline SVG data URI, and at least one
    /// non-blank team logo in Extra.
    /// </summary>
    private bool ShowBigCrests => EventCrests is not null && Item.PosterUrl?.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase) == true && (!string.IsNullOrWhiteSpace(EventLogo("homeTeamLogo")) || !string.IsNullOrWhiteSpace(EventLogo("awayTeamLogo")));
    /// <summary>
    /// An item counts as an event if its Kind is Event or Extra has an "event" key. Both team names
    /// must be non-blank, otherwise there are no crests.
    /// </summary>
    private (string Home, string Away, string Score)? EventCrests
    {
        get
        {
            if (Item.Kind != ContentKind.Event && !Item.Extra.ContainsKey("event")) return null;
            if (!Item.Extra.TryGetValue("homeTeam", out var home) ||
                !Item.Extra.TryGetValue("awayTeam", out var away) ||
                string.IsNullOrWhiteSpace(home) ||
                string.IsNullOrWhiteSpace(away))
            {
                return null;
            }

            // A missing score key gives null, which fails to parse. Both scores must parse to show
            // "2 – 1", otherwise "VS".
            var homeScoreParsed = int.TryParse(Item.Extra.GetValueOrDefault("homeScore"), out var homeScore);
            var awayScoreParsed = int.TryParse(Item.Extra.GetValueOrDefault("awayScore"), out var awayScore);
            var score = homeScoreParsed && awayScoreParsed
                ? homeScore + " – " + awayScore
                : "VS";

            return (TeamInitials(home), TeamInitials(away), score);
        }
    }
    /// <summary>
    /// Live-style categories are matched by substring, the rest only by exact case-insensitive
    /// equality. So "Deportes" is dropped but "Deportes Motor" is kept.
    /// </summary>
    private static bool IsGenericCategory(string value) =>
        value.Contains("en vivo", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("en directo", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("(English)", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("General", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("Deportes", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("Sin categoría", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null for a missing or blank key, so callers can test logos with a pattern or
    /// IsNullOrWhiteSpace.
    /// </summary>
    private string? EventLogo(string key) => Item.Extra.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    /// <summary>
    /// Keeps at most two words that are longer than two characters or start uppercase, and joins
    /// their upper-cased first letters. "Real Madrid" gives "RM" and "FC Barcelona" gives "FB". If
    /// no word qualifies, as in "de la", the first two characters are upper-cased, giving "DE".
    /// Callers pass only non-blank names.
    /// </summary>
    private static string TeamInitials(string team)
    {
        var words = team.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 2 || char.IsUpper(word[0]))
            .Take(2)
            .ToArray();
        return words.Length == 0
            ? team[..Math.Min(2, team.Length)].ToUpperInvariant()
            : string.Concat(words.Select(word => char.ToUpperInvariant(word[0])));
    }

    /// <summary>
    /// Unlike EventCrests, this tests Kind only, so an item flagged by an "event" key in Extra gets
    /// no detail line.
    /// </summary>
    private string? EventDetail => Item.Kind == ContentKind.Event && !string.IsNullOrWhiteSpace(Item.Subtitle)
        ? Item.Subtitle
        : null;

    /// <summary>
    /// Joins location and category with " · ". The category is left out when it is generic or
    /// already appears in the location, so "Madrid" with "Drama" gives "Madrid · Drama" and
    /// "Madrid" with "Deportes" gives "Madrid". When both are absent, episodes fall back to their
    /// subtitle and other kinds to the kind's display name.
    /// </summary>
    private string? Meta
    {
        get
        {
            var parts = new List<string>(3);
            var location = Item.DisplayMeta;
            if (!string.IsNullOrWhiteSpace(location))
            {
                parts.Add(location);
            }

            if (!string.IsNullOrWhiteSpace(Item.CategoryName) &&
                !IsGenericCategory(Item.CategoryName) &&
                !location.Contains(
                    Item.CategoryName,
                    StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(Item.CategoryName);
            }

            if (parts.Count == 0)
            {
                parts.Add(Item.Kind == ContentKind.Episode &&
                          !string.IsNullOrWhiteSpace(Item.Subtitle)
                    ? Item.Subtitle
                    : Item.Kind.DisplayName());
            }

            return string.Join(" · ", parts);
        }
    }
    /// <summary>
    /// A non-blank HrefOverride wins. Otherwise events go to the live player, episodes to
    /// EpisodeLink, and every other kind to a title page whose path uses the lower-cased kind name.
    /// Ids and query values are URI-escaped, so id "a/b" becomes "a%2Fb".
    /// </summary>
    private string Link {
        get
        {
            if (!string.IsNullOrWhiteSpace(HrefOverride))
            {
                return HrefOverride;
            }

            var id = Uri.EscapeDataString(Item.Id);
            return Item.Kind switch
            {
                ContentKind.Event => $"/watch/live/{id}",
                ContentKind.Episode => EpisodeLink,
                _ => $"/title/{Item.Kind.ToString().ToLowerInvariant()}/{id}?title={Uri.EscapeDataString(Item.Title)}&poster={Uri.EscapeDataString(Item.PosterUrl ?? string.Empty)}&backdrop={Uri.EscapeDataString(Item.BackdropUrl ?? string.Empty)}&year={Item.Year}&category={Uri.EscapeDataString(Item.CategoryName ?? string.Empty)}"
            };
        }
    }

    /// <summary>
    /// Carries the series id, title, poster, and season and episode numbers in the query. Missing
    /// series id and poster become empty parameters.
    /// </summary>
    private string EpisodeLink
    {
        get
        {
            var id = Uri.EscapeDataString(Item.Id);
            var series = Uri.EscapeDataString(Item.SeriesId ?? string.Empty);
            return $"/watch/episode/{id}?series={series}&title={Uri.EscapeDataString(Item.Title)}&poster={Uri.EscapeDataString(Item.PosterUrl ?? string.Empty)}&season={Item.SeasonNumber}&episode={Item.EpisodeNumber}";
        }
    }
    /// <summary>
    /// IsTv from this service gates every hover and desktop-only control in the render tree.
    /// </summary>
    [Inject] private IDeviceEnvironment Device { get; set; } = null!;
    [Inject] private ProfileWorkspaceService Workspace { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private FavoritesService Favorites { get; set; } = null!;
    [Parameter] public bool ShowMeta { get; set; } = true;
    /// <summary>
    /// Defaults to true, so parents must opt out to hide the context menu.
    /// </summary>
    [Parameter] public bool ShowContextMenu { get; set; } = true;
}
