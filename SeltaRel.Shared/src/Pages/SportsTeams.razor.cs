/*
 * Blazor page that gathers teams from today's sports events and the user's saved favorites,
 * filters them by a search box and lets the user mark or unmark each one as a favorite.
 * OnInitialized starts LoadAsync, which loads events and then favorites, fills a set of normalized
 * favorite keys and a deduplicated team list, then ends the loading state and re-renders.
 * BuildRenderTree reads that shared state to show a loading view, an error panel with retry, or a
 * toolbar and a grid of team buttons with favorites first. Each button calls ToggleAsync, which
 * lets the favorites service flip the team and mirrors the result in the local set. Dispose
 * cancels the shared token so pending work stops and skips the final re-render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// P3.4b - picker de equipos favoritos. Elegir hasta 12 para que la pestana
/// Deportes los muestre primero y con escudo. Los candidatos nacen de los
/// partidos de hoy (equipo + liga + escudo + deporte), para que marcar un
/// favorito sea marcarlo en su contexto y no de memoria.
/// </summary>
[Route("/sports/teams")]
public class SportsTeams : ComponentBase, IDisposable
{
    /// <summary>
    /// One token for every service call on this page. Dispose cancels it, and LoadAsync checks it
    /// before re-rendering.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private List<TeamOption> _teams = new();
    /// <summary>
    /// Holds names as returned by SportsTeamFavoritesService.Normalize, not display names, so every
    /// lookup must normalize first. The Ordinal comparer matches the one used for the team
    /// dictionary in BuildTeams.
    /// </summary>
    private HashSet<string> _favorites = new(StringComparer.Ordinal);
    private string _query = string.Empty;
    /// <summary>
    /// Starts true so the first render, which happens before LoadAsync finishes, shows the loading
    /// view.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True while a toggle is in flight. It disables every card and makes ToggleAsync return early,
    /// so only one save runs at a time.
    /// </summary>
    private bool _saving;
    private string? _error;

    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private SportsTeamFavoritesService Favorites { get; set; } = default!;
    [Inject] private SportsEventsService SportsFeed { get; set; } = default!;

    /// <summary>
    /// Recomputed on each access. BuildRenderTree reads it twice per render, once for the empty
    /// check and once for the loop.
    /// </summary>
    private List<TeamOption> FilteredTeams
    {
        get
        {
            // The query is normalized the same way as the team names, so matching is an ordinal
            // substring test on normalized forms. A blank or whitespace-only query shows every
            // team.
            string query = SportsTeamFavoritesService.Normalize(_query);
            IEnumerable<TeamOption> teams = string.IsNullOrWhiteSpace(query)
                ? _teams
                : _teams.Where(team => SportsTeamFavoritesService.Normalize(team.Name).Contains(query, StringComparison.Ordinal));

            // Sorting by a bool in descending order puts favorites (true) first, then sorts by
            // name ignoring case. For example, if "Real" is a favorite and "Atletico" is not,
            // "Real" is listed first.
            return teams
                .OrderByDescending(team => IsFavorite(team.Name))
                .ThenBy(team => team.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Equipos · RaltaTec")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "sports-hero");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "sports-hero__badge");
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "heart");
        builder.AddComponentParameter(11, "Size", 28);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");
        builder.AddMarkupContent(13, "<div class=\"sports-hero__copy\"><span class=\"eyebrow\">Deportes</span>\n        <h1>Tus equipos</h1>\n        <p>Elige hasta 12 equipos para ver sus partidos y escudos primero.</p></div>\n    ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sports-hero__actions");
        builder.OpenElement(16, "a");
        builder.AddAttribute(17, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(18, "href", "/sports");
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", "chevron-left");
        builder.AddComponentParameter(21, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n            Volver\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The header above is always drawn. The loading and error branches return early, so the
        // toolbar and grid appear only after a successful load.
        if (_loading)
        {
            builder.OpenComponent<LoadingView>(23);
            builder.AddComponentParameter(24, "Variant", "page");
            builder.AddComponentParameter(25, "Message", "Buscando equipos…");
            builder.AddComponentParameter(26, "Rows", 2);
            builder.CloseComponent();
            return;
        }

        if (_error != null)
        {
            builder.OpenComponent<ErrorPanel>(27);
            builder.AddComponentParameter(28, "Title", "No pudimos cargar los equipos");
            builder.AddComponentParameter(29, "Message", _error);
            // Retry calls LoadAsync again. _error is cleared only if that load succeeds.
            builder.AddComponentParameter(30, "OnRetry", EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(31, "SecondaryText", "Volver a Deportes");
            builder.AddComponentParameter(32, "SecondaryHref", "/sports");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "team-toolbar");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "field field--search");
        builder.OpenComponent<Icon>(37);
        builder.AddComponentParameter(38, "Name", "search");
        builder.AddComponentParameter(39, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\n            ");
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "type", "search");
        builder.AddAttribute(43, "placeholder", "Buscar equipo…");
        builder.AddAttribute(44, "aria-label", "Buscar equipo");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(_query));
        // The binder updates _query on every keystroke. The event then re-renders the page, and
        // FilteredTeams applies the new filter.
        builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value => _query = value ?? string.Empty, _query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n        ");
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "team-toolbar__count");
        // Counts every favorite, including favorites hidden by the current search.
        builder.AddContent(50, _favorites.Count);
        builder.AddContent(51, " equipos elegidos");
        builder.CloseElement();
        builder.CloseElement();

        // Also reached when there are no teams at all, for example with no events today and no
        // saved favorites.
        if (FilteredTeams.Count == 0)
        {
            builder.OpenComponent<EmptyState>(52);
            builder.AddComponentParameter(53, "Icon", "search");
            builder.AddComponentParameter(54, "Title", "Sin equipos con ese nombre");
            builder.AddComponentParameter(55, "Message", "Prueba con otra búsqueda. Los equipos aparecen a partir de los partidos de hoy.");
            builder.AddComponentParameter(56, "ActionText", "Limpiar búsqueda");
            builder.AddComponentParameter(57, "ActionIcon", "close");
            builder.AddComponentParameter(58, "OnAction", EventCallback.Factory.Create(this, ClearQuery));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "team-grid");
        foreach (TeamOption team in FilteredTeams)
        {
            bool active = IsFavorite(team.Name);
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "class", "team-card " + (active ? "is-active" : string.Empty));
            builder.AddAttribute(63, "type", "button");
            builder.AddAttribute(64, "aria-pressed", active ? "true" : "false");
            // Every card is disabled during any save, not only the card being saved.
            builder.AddAttribute(65, "disabled", _saving);
            // The foreach variable is fresh on each iteration, so each button's lambda toggles its
            // own team.
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(team)));

            builder.OpenComponent<CachedImage>(67);
            builder.AddComponentParameter(68, "Src", team.Logo);
            builder.AddComponentParameter(69, "Alt", "");
            // The initials are passed to CachedImage as its fallback text for teams shown without
            // a crest.
            builder.AddComponentParameter(70, "FallbackText", Initials(team.Name));
            builder.AddComponentParameter(71, "Class", "team-card__crest");
            builder.AddComponentParameter(72, "Loading", "lazy");
            builder.CloseComponent();
            builder.AddMarkupContent(73, "\n                    ");

            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "team-card__body");
            builder.OpenElement(76, "strong");
            builder.AddContent(77, team.Name);
            builder.CloseElement();
            // The league line is left out when the league is blank.
            if (!string.IsNullOrWhiteSpace(team.League))
            {
                builder.OpenElement(78, "small");
                builder.AddContent(79, team.League);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n                    ");

            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "class", "team-card__sport");
            builder.AddAttribute(83, "title", team.Label);
            builder.OpenComponent<Icon>(84);
            builder.AddComponentParameter(85, "Name", team.Icon);
            builder.AddComponentParameter(86, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n                    ");

            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "team-card__toggle");
            builder.OpenComponent<Icon>(90);
            builder.AddComponentParameter(91, "Name", active ? "check" : "plus");
            builder.AddComponentParameter(92, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Fire-and-forget. LoadAsync catches its own failures and triggers its own re-render when it
    /// finishes.
    /// </summary>
    protected override void OnInitialized()
        => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // Events and favorites are loaded one after the other. If either call throws,
            // _favorites and _teams keep their previous contents and only _error is set.
            var events = await SportsFeed.GetSportsEventsAsync(_cts.Token);
            var favorites = await Favorites.GetAsync(_cts.Token);
            _favorites = favorites
                .Select(team => SportsTeamFavoritesService.Normalize(team.Name))
                .ToHashSet(StringComparer.Ordinal);
            // The raw favorites are passed in as well, so saved teams that have no event today
            // still appear in the grid.
            _teams = BuildTeams(events, favorites);
            _error = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The exception text is shown to the user in the ErrorPanel.
            _error = ex.Message;
        }
        finally
        {
            // This runs on success, on error and on cancellation, so the loading view never stays
            // up.
            _loading = false;
            // A cancelled token means the page was disposed, so re-rendering is skipped.
            // InvokeAsync runs StateHasChanged through the renderer's dispatcher, because this
            // continuation may not be on it.
            if (!_cts.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Equipos reunidos de los partidos y de los favoritos ya guardados. Un
    /// equipo sin escudo no se hunde: si el mismo equipo aparece de nuevo con
    /// escudo, le presta la imagen a la primera entrada.
    /// </summary>
    private static List<TeamOption> BuildTeams(IReadOnlyList<SportsEventInfo> events, IReadOnlyList<FavoriteTeamInfo> favorites)
    {
        // Keyed by normalized name, so entries that normalize to the same key merge into the first
        // one seen. Events are added before favorites, so an event's league and sport take
        // precedence over the saved favorite's.
        var teams = new Dictionary<string, TeamOption>(StringComparer.Ordinal);
        foreach (SportsEventInfo sportsEvent in events)
        {
            // Both sides of each match become candidates.
            Add(sportsEvent.HomeTeam, sportsEvent.League, sportsEvent.HomeTeamLogo, sportsEvent.SportKind, ref teams);
            Add(sportsEvent.AwayTeam, sportsEvent.League, sportsEvent.AwayTeamLogo, sportsEvent.SportKind, ref teams);
        }

        foreach (FavoriteTeamInfo favorite in favorites)
        {
            Add(favorite.Name, favorite.League, favorite.LogoUrl, favorite.SportKind, ref teams);
        }

        return teams.Values.ToList();
    }

    private static void Add(string name, string? league, string? logo, string kind, ref Dictionary<string, TeamOption> teams)
    {
        // Blank names are dropped.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        string key = SportsTeamFavoritesService.Normalize(name);
        if (teams.TryGetValue(key, out TeamOption? existing))
        {
            // Only the crest is backfilled; the league and sport stay as first recorded. For
            // example, if "Boca" is first seen without a logo and later with "x.png", the entry
            // keeps its league and gains "x.png".
            if (string.IsNullOrWhiteSpace(existing.Logo) && !string.IsNullOrWhiteSpace(logo))
            {
                // TeamOption is an immutable record, so the with-expression builds a copy that
                // must be stored back under the same key.
                teams[key] = existing with { Logo = logo };
            }

            return;
        }

        (string label, string icon) = Sport(kind);
        // The display name is the trimmed original. The key is the normalized form.
        teams[key] = new TeamOption(name.Trim(), league, logo, kind, label, icon);
    }

    /// <summary>
    /// Maps the sport kind to a display label and icon name. The match is exact and case-sensitive,
    /// and any unlisted kind falls back to the generic pair.
    /// </summary>
    private static (string Label, string Icon) Sport(string kind) => kind switch
    {
        "soccer" => ("F\u00fatbol", "sport-soccer"),
        "basketball" => ("Baloncesto", "sport-basketball"),
        "americanFootball" => ("NFL", "sport-football"),
        "baseball" => ("B\u00e9isbol", "sport-baseball"),
        "hockey" => ("Hockey", "sport-hockey"),
        "tennis" => ("Tenis", "sport-tennis"),
        "golf" => ("Golf", "sport-golf"),
        "racing" => ("Motor", "sport-racing"),
        "boxing" => ("Combate", "sport-boxing"),
        _ => ("Deporte", "sport-generic"),
    };

    /// <summary>
    /// Normalizing here lets display names match the stored keys in _favorites.
    /// </summary>
    private bool IsFavorite(string name)
        => _favorites.Contains(SportsTeamFavoritesService.Normalize(name));

    /// <summary>
    /// The service's return value decides whether the team is now a favorite. The local set only
    /// mirrors that result.
    /// </summary>
    private async Task ToggleAsync(TeamOption team)
    {
        if (_saving)
        {
            return;
        }

        _saving = true;
        try
        {
            // The argument order here (name, league, sport kind, logo) differs from TeamOption's,
            // which puts the logo before the sport kind.
            var favorite = new FavoriteTeamInfo(team.Name, team.League, team.SportKind, team.Logo);
            bool nowFavorite = await Favorites.ToggleAsync(favorite, _cts.Token);
            // Normalized the same way as in LoadAsync, so adds and removes hit the same set
            // entries.
            string key = SportsTeamFavoritesService.Normalize(team.Name);
            if (nowFavorite)
            {
                _favorites.Add(key);
                Toasts.Success(team.Name + " añadido a tus equipos.");
            }
            else
            {
                _favorites.Remove(key);
                Toasts.Show(team.Name + " quitado de tus equipos.", ToastKind.Info);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other errors become a toast and leave _favorites unchanged.
            // OperationCanceledException is excluded by the filter and propagates out of this
            // method.
            Toasts.Error("No se pudo guardar el equipo: " + ex.Message);
        }
        finally
        {
            // Reset in finally so the cards are re-enabled even after a failed save.
            _saving = false;
        }
    }

    /// <summary>
    /// Returns a Task so it fits the EventCallback. The callback re-renders afterwards, which shows
    /// the full list again.
    /// </summary>
    private Task ClearQuery()
    {
        _query = string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a crest fallback from at most two words, each either longer than two letters or
    /// starting with a capital. For example, "Real Madrid de la Villa" gives "RM", because "de" and
    /// "la" are skipped.
    /// </summary>
    private static string Initials(string name)
    {
        string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 2 || char.IsUpper(word[0]))
            .Take(2)
            .ToArray();
        if (words.Length == 0)
        {
            // Used when no word qualifies. For example, "fc" gives "FC", and an empty name gives
            // an empty string.
            return name[..Math.Min(2, name.Length)].ToUpperInvariant();
        }

        return string.Concat(words.Select(word => char.ToUpperInvariant(word[0])));
    }

    /// <summary>
    /// Cancelling before disposing lets in-flight awaits observe the cancellation and lets
    /// LoadAsync skip its final re-render.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// Label and Icon are derived from SportKind once, when the entry is created in Add.
    /// </summary>
    private sealed record TeamOption(string Name, string? League, string? Logo, string SportKind, string Label, string Icon);
}
