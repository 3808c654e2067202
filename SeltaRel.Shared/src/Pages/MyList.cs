/*
 * Page component that reads favorites and watch progress from two services and keeps local copies
 * for rendering. OnInitialized subscribes to both services' Changed events before the first
 * ReloadAsync, so any later change triggers a full reload. The favorites view is filtered and
 * sorted again on each read of FilteredFavorites. The four remove and clear actions share one busy
 * flag and one cancellation token. Dispose unsubscribes and cancels that token.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

// /mylist — favorites, continue watching and history, all kept on this device.
// Each section hides when its list is empty, and the whole page gets a themed
// empty state of its own.

[Route("/mylist")]
public partial class MyList : ComponentBase, IDisposable
{
    /// <summary>
    /// Spanish month abbreviations, indexed by Month - 1 in HistoryDateLabel, so months 1 to 12 map
    /// to slots 0 to 11.
    /// </summary>
    private static readonly string[] Months =
    {
        "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"
    };

    /// <summary>
    /// Shared by every service call on this page. Dispose cancels it so pending calls can stop and
    /// ReloadAsync skips its final render.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private IReadOnlyList<MediaItem> _favorites = Array.Empty<MediaItem>();
    private IReadOnlyList<WatchProgress> _history = Array.Empty<WatchProgress>();
    private IReadOnlyList<WatchProgress> _recentHistory = Array.Empty<WatchProgress>();
    /// <summary>
    /// Starts true and is cleared in ReloadAsync's finally block, so it also ends after an error or
    /// a cancellation.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// One flag covers all four mutating actions, so a click while any of them is running is
    /// dropped, not queued.
    /// </summary>
    private bool _busy;
    private bool _confirmClearHistory;
    private bool _confirmClearFavorites;
    private string _listFilter = "all";
    private string _sort = "recent";
    private string? _error;
    private string? _errorDetails;
    /// <summary>
    /// _recentHistory keeps the first 12 entries of _history, in the order the service returns
    /// them.
    /// </summary>
    private const int RecentHistoryCount = 12;

    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WatchHistoryService History { get; set; } = default!;
    [Inject] private FavoritesService Favorites { get; set; } = default!;

    private IReadOnlyList<MediaItem> FilteredFavorites => ApplyFavoriteView(_favorites);

    private IReadOnlyList<MediaItem> ApplyFavoriteView(IEnumerable<MediaItem> items)
    {
        // Unknown filter values fall through to all items. The "series" filter also keeps
        // episodes.
        IEnumerable<MediaItem> filtered = _listFilter switch
        {
            "movies" => items.Where(item => item.Kind == ContentKind.Movie),
            "series" => items.Where(item => item.Kind is ContentKind.Series or ContentKind.Episode),
            "channels" => items.Where(item => item.Kind == ContentKind.Channel),
            _ => items
        };

        // For "year", a missing year counts as 0, so undated items sort last, e.g. 2021, 2019,
        // then none. Ties sort by title. "recent" and any other value keep the service order.
        return _sort switch
        {
            "title" => filtered.OrderBy(item => item.Title).ToArray(),
            "year" => filtered.OrderByDescending(item => item.Year ?? 0).ThenBy(item => item.Title).ToArray(),
            _ => filtered.ToArray()
        };
    }

    private void SetListFilter(string filter) => _listFilter = filter;

    /// <summary>
    /// A null value falls back to "recent".
    /// </summary>
    private void OnSortChanged(ChangeEventArgs args) => _sort = args.Value?.ToString() ?? "recent";

    protected override void OnInitialized()
    {
        Favorites.Changed += OnListChanged;
        History.Changed += OnListChanged;
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        _error = null;
        _errorDetails = null;
        try
        {
            // Both reads start before either is awaited, so they can run at the same time.
            Task<IReadOnlyList<MediaItem>> favoritesTask = Favorites.GetAllAsync(_cts.Token);
            Task<IReadOnlyList<WatchProgress>> historyTask = History.GetAllAsync(_cts.Token);
            _favorites = await favoritesTask;
            _history = await historyTask;
            _recentHistory = _history.Take(RecentHistoryCount).ToArray();
        }
        catch (OperationCanceledException)
        {
            // Page left mid-load.
        }
        catch (Exception error)
        {
            _error = "No se pudo leer la lista guardada en este dispositivo.";
            _errorDetails = error.Message;
        }
        finally
        {
            _loading = false;
            // Once the token is cancelled, the page has been disposed and must not render.
            if (!_cts.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    private async Task RemoveFavoriteAsync(MediaItem item)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            // _favorites is not updated here. The list changes only through a reload, such as the
            // one OnListChanged starts.
            await Favorites.RemoveAsync(item, _cts.Token);
            Toasts.Success($"“{item.Title}” quitado de favoritos.");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Toasts.Error($"No se pudo quitar el favorito: {error.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RemoveHistoryAsync(WatchProgress entry)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await History.RemoveSeriesAsync(entry.Id, true, _cts.Token);
            // Unlike favorite removal, this refetches history right away and rebuilds the recent
            // slice.
            _history = await History.GetAllAsync(_cts.Token);
            _recentHistory = _history.Take(RecentHistoryCount).ToArray();
            Toasts.Success($"“{entry.Title}” eliminado de seguir viendo.");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Toasts.Error($"No se pudo eliminar el avance: {error.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ClearHistoryAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await History.ClearAsync(_cts.Token);
            // The confirmation is closed only on success, so after a failure it stays open for a
            // retry.
            _confirmClearHistory = false;
            Toasts.Success("Historial de reproducción vaciado.");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Toasts.Error($"No se pudo vaciar el historial: {error.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ClearFavoritesAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await Favorites.ClearAsync(_cts.Token);
            _confirmClearFavorites = false;
            Toasts.Success("Favoritos eliminados.");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Toasts.Error($"No se pudieron eliminar los favoritos: {error.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Service events may fire outside the renderer's context. InvokeAsync runs the reload on that
    /// context.
    /// </summary>
    private void OnListChanged() => _ = InvokeAsync(ReloadAsync);

    private static string HistoryDateLabel(DateTimeOffset value)
    {
        DateTimeOffset local = value.ToLocalTime();
        // Dates are compared in local time, so "Hoy" and "Ayer" follow the device's day boundary.
        // For example, day 3 of month 3 in an earlier year Y gives "3 mar Y, " plus the clock
        // time. In the current year, the year is left off.
        DateTime today = DateTimeOffset.Now.Date;
        DateTime entryDate = local.Date;
        string time = TimeDisplay.Clock(local);

        if (entryDate == today)
        {
            return $"Hoy, {time}";
        }

        if (entryDate == today.AddDays(-1))
        {
            return $"Ayer, {time}";
        }

        string yearSuffix = entryDate.Year == today.Year ? string.Empty : $" {entryDate.Year}";
        return $"{entryDate.Day} {Months[entryDate.Month - 1]}{yearSuffix}, {time}";
    }

    public void Dispose()
    {
        Favorites.Changed -= OnListChanged;
        History.Changed -= OnListChanged;
        // Handlers are removed first so no new reload starts. Cancelling before disposing lets
        // pending awaits see the cancellation.
        _cts.Cancel();
        _cts.Dispose();
    }
}
