/*
 * Renders a league-standings section: it fetches the list of leagues, keeps those matching the
 * `Sport` parameter, and shows them as chip buttons above the table for the selected league.
 * `OnParametersSetAsync` picks a starting league and calls `LoadTableAsync`, and the chip clicks
 * go through `SelectAsync` to the same method. `BuildRenderTree` then draws a skeleton, a notice
 * or the table from `_loadingTable` and `_table`. The league list, the last chosen league and the
 * fetched tables are static, so every instance of the panel shares them.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

/// <summary>
/// Tabla de posiciones real (/sports), con pestañas de liga estilo chip.
/// </summary>
public class SportsStandingsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Cancelled in `Dispose`, which aborts any league or table request still in flight for this
    /// instance.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Shared by all instances and fetched only while null. It is reset to null after a failure or
    /// an empty answer so a later parameter pass fetches again.
    /// </summary>
    private static IReadOnlyList<SportsStandingsLeague>? s_leagues;
    /// <summary>
    /// The league chosen most recently in any instance. It is restored as the starting league
    /// whenever it is among the offered ones.
    /// </summary>
    private static string? s_lastLeague;
    private List<SportsStandingsLeague> _offered = [];
    private string? _current;
    private SportsStandingsInfo? _table;
    private bool _loadingTable;
    /// <summary>
    /// The `Sport` value the offered list was built for. Together with a non-empty `_offered`, it
    /// lets repeated parameter passes skip refetching.
    /// </summary>
    private string _appliedSport = string.Empty;
    [Parameter] public string Sport { get; set; } = "all";
    [Inject] private SyncApiClient SyncApi { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no leagues offered (still loading, failed or filtered out), the component renders
        // nothing at all, not even the heading.
        if (_offered.Count == 0)
        {
            return;
        }
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "standings");
        builder.AddAttribute(2, "aria-labelledby", "standings-title");
        BuildHead(builder);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "standings__body");
        // Announces politely when the skeleton, the notice or the table replaces the previous
        // content.
        builder.AddAttribute(5, "aria-live", "polite");
        if (_loadingTable)
        {
            builder.AddMarkupContent(6, "<div class=\"skeleton standings__skeleton\"></div>");
        }
        else if (_table is null || _table.Groups.Count == 0)
        {
            builder.AddMarkupContent(7, "<p class=\"settings-note\">La tabla no está disponible ahora. Vuelve a intentarlo más tarde.</p>");
        }
        else
        {
            BuildTable(builder, _table);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "standings__head");
        builder.AddMarkupContent(12, "<h2 id=\"standings-title\">Tabla de posiciones</h2>");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "sport-filters standings__leagues");
        builder.AddAttribute(15, "role", "group");
        builder.AddAttribute(16, "aria-label", "Elegir liga");
        foreach (var league in _offered)
        {
            var active = league.Key == _current;
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "sport-chip " + (active ? "is-active" : null));
            builder.AddAttribute(20, "aria-pressed", active ? "true" : "false");
            // Each iteration's `league` is a fresh variable, so each button's lambda selects its
            // own league. The callback's receiver is this component, so it re-renders after the
            // handler finishes.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(league.Key)));
            builder.OpenElement(22, "span");
            builder.AddContent(23, league.Name);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void BuildTable(RenderTreeBuilder builder, SportsStandingsInfo table)
    {
        // Case-insensitive: "soccer" gets played/won/drawn/lost/difference/points columns, and
        // every other sport gets wins/losses/percentage/games-behind/streak.
        var soccer = string.Equals(table.SportKind, "soccer", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(table.Season))
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "standings__season");
            builder.AddContent(32, table.Season);
            builder.CloseElement();
        }
        foreach (var group in table.Groups)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "standings__group");
            // The group name is shown only when the table is split into more than one group.
            if (table.Groups.Count > 1)
            {
                builder.OpenElement(35, "h3");
                builder.AddAttribute(36, "class", "standings__group-name");
                builder.AddContent(37, group.Name);
                builder.CloseElement();
            }
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "standings__scroll");
            builder.OpenElement(40, "table");
            builder.AddAttribute(41, "class", "standings__table");
            builder.OpenElement(42, "thead");
            builder.OpenElement(43, "tr");
            builder.AddMarkupContent(44, "<th class=\"standings__rank\">#</th>");
            builder.AddMarkupContent(45, "<th class=\"standings__team\">Equipo</th>");
            if (soccer)
            {
                builder.AddMarkupContent(46, "<th>PJ</th><th>G</th><th>E</th><th>P</th><th>DIF</th><th>PTS</th>");
            }
            else
            {
                builder.AddMarkupContent(47, "<th>G</th><th>P</th><th>%</th><th>JD</th><th class=\"standings__opt\">Racha</th>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(48, "tbody");
            foreach (var row in group.Rows)
            {
                BuildRow(builder, row, soccer);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private static void BuildRow(RenderTreeBuilder builder, SportsStandingsRow row, bool soccer)
    {
        builder.OpenElement(50, "tr");
        builder.OpenElement(51, "td");
        builder.AddAttribute(52, "class", "standings__rank");
        builder.AddContent(53, row.Rank);
        builder.CloseElement();
        builder.OpenElement(54, "td");
        builder.AddAttribute(55, "class", "standings__team");
        if (!string.IsNullOrWhiteSpace(row.LogoUrl))
        {
            builder.OpenElement(56, "img");
            builder.AddAttribute(57, "src", row.LogoUrl);
            // The alt attribute is added without a value, because the team name is rendered as
            // text right beside the logo.
            builder.AddAttribute(58, "alt");
            builder.AddAttribute(59, "width", "22");
            builder.AddAttribute(60, "height", "22");
            builder.AddAttribute(61, "loading", "lazy");
            builder.AddAttribute(62, "referrerpolicy", "no-referrer");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(63, "<span class=\"standings__crest\"></span>");
        }
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "class", "standings__name");
        builder.AddContent(66, row.Team);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(row.Abbreviation))
        {
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "standings__abbr");
            builder.AddContent(69, row.Abbreviation);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The two column sets use separate sequence ranges, 70–87 and 90–104. Each `AddCell` call
        // uses three consecutive numbers, so the starting values step by 3.
        if (soccer)
        {
            AddCell(builder, 70, row.Played);
            AddCell(builder, 73, row.Wins);
            AddCell(builder, 76, row.Ties);
            AddCell(builder, 79, row.Losses);
            AddCell(builder, 82, row.Difference);
            AddCell(builder, 85, row.Points, "standings__pts");
        }
        else
        {
            AddCell(builder, 90, row.Wins);
            AddCell(builder, 93, row.Losses);
            AddCell(builder, 96, row.WinPercent);
            AddCell(builder, 99, row.GamesBehind);
            AddCell(builder, 102, row.Streak, "standings__opt");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Uses `sequence` for the cell, `sequence + 1` for the class and `sequence + 2` for the
    /// content, so callers must leave a gap of three between calls.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, object? value, string? cssClass = null)
    {
        builder.OpenElement(sequence, "td");
        if (cssClass is not null)
        {
            builder.AddAttribute(sequence + 1, "class", cssClass);
        }
        builder.AddContent(sequence + 2, Cell(value));
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Skips work when `Sport` has not changed and leagues are already offered. An earlier
        // failure left `_offered` empty, so the same sport is retried.
        if (_appliedSport == Sport && _offered.Count > 0)
        {
            return;
        }
        _appliedSport = Sport;
        try
        {
            // Cancellation is not caught and propagates. Any other error hides the panel by
            // emptying `_offered`.
            s_leagues ??= await SyncApi.GetSportsStandingsLeaguesAsync(_cts.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            s_leagues = null;
            _offered = [];
            return;
        }
        // "all" matches only in that exact case. Any other value is compared to each league's
        // sport kind without regard to case.
        _offered = s_leagues.Where(league => Sport == "all" || string.Equals(league.SportKind, Sport, StringComparison.OrdinalIgnoreCase)).ToList();
        // The client answers a missing session or a failed request with an empty list, so that is not kept either.
        if (s_leagues.Count == 0) s_leagues = null;
        if (_offered.Count == 0)
        {
            return;
        }
        // Example: with offered keys [a, b] and `s_lastLeague` = b, it starts on b. If
        // `s_lastLeague` were c, it would start on a.
        var initial = _offered.Any(league => league.Key == s_lastLeague) ? s_lastLeague! : _offered[0].Key;
        await LoadTableAsync(initial);
    }

    /// <summary>
    /// Clicking the chip that is already active does nothing.
    /// </summary>
    private Task SelectAsync(string key)
        => key == _current ? Task.CompletedTask : LoadTableAsync(key);

    private async Task LoadTableAsync(string key)
    {
        _current = key;
        s_lastLeague = key;
        // A table fetched less than 10 minutes ago is reused with no request and no skeleton. An
        // older entry is fetched again.
        if (s_tables.TryGetValue(key, out var cached) && DateTimeOffset.UtcNow - cached.Fetched < TimeSpan.FromMinutes(10))
        {
            _table = cached.Info;
            _loadingTable = false;
            return;
        }
        _loadingTable = true;
        // Renders the skeleton before awaiting, so it shows while the request runs.
        StateHasChanged();
        try
        {
            var info = await SyncApi.GetSportsStandingsAsync(key, ct: _cts.Token);
            // A null result is not cached, so the next selection of this league asks again.
            if (info is not null)
            {
                s_tables[key] = (info, DateTimeOffset.UtcNow);
            }
            // The user may have picked another league during the await. A late answer is still
            // cached but must not replace the table now on screen.
            if (_current == key)
            {
                _table = info;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (_current == key)
            {
                _table = null;
            }
        }
        finally
        {
            // Only the request for the current league clears the skeleton, so an older request
            // finishing first cannot hide the loading state of a newer one.
            if (_current == key)
            {
                _loadingTable = false;
            }
        }
    }

    /// <summary>
    /// Keyed by league key without regard to case and kept for the life of the process. Each entry
    /// stores the time it was fetched for the 10-minute check.
    /// </summary>
    private static readonly Dictionary<string, (SportsStandingsInfo Info, DateTimeOffset Fetched)> s_tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null and "" become "—", and anything else uses its `ToString()`. For example, 0 shows as
    /// "0", not as a dash.
    /// </summary>
    private static string Cell(object? value)
        => value is not null && value is not string { Length: 0 } ? value.ToString()! : "—";

    public void Dispose()
    {
        // Cancels before disposing, so pending awaits end with `OperationCanceledException`
        // instead of assigning state after disposal.
        _cts.Cancel();
        _cts.Dispose();
    }
}
