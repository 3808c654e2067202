/*
 * Each test builds a fresh BunitContext through Ui, booted either in demo mode or signed in to a
 * local sync server started by SyncStandIn, and opens Routes at a path. It then acts through Ui's
 * Find and ClickAsync, which wait up to Ui.Wait for an element whose text contains the given
 * string and click it on the renderer's dispatcher. Results are checked twice: in the markup, and
 * in the services behind the page (favourites, history, settings, stored files, the server's
 * recorded changes). Where a server is used it is declared before the context, so await using
 * disposes the context first and the server last.
 */
using Bunit;
using Xunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SeltaRel.Core.Api;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;

namespace SeltaRel.Tests;

/// <summary>One test per thing a user does in the program (a page, a flow), in demo mode where it uses the catalogue.</summary>
public class PageTests
{
    [Fact]
    public async Task Home_ShowsRowsAndPonmeAlgoOpensAPick()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/home");
        // An empty text matches every element, since any string contains it, so this only waits
        // for the first row to appear.
        cut.Find(".media-row", "");
        await cut.ClickAsync("button", "Ponme algo");
        // The pick may open the player or the title page; the pattern accepts either path.
        cut.WaitForAssertion(() => Assert.Matches("^/(watch|title)/", ctx.At()), Ui.Wait);
    }

    // Rows lose the titles an earlier row shows, but the top 10 keeps its ten beside the twenty recommendations.
    [Fact]
    public async Task Home_TopTenRowKeepsItsTitlesAfterTheRecommendations()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/home");
        var topTen = cut.Find(".media-row", "Top 10 de la semana");
        // Counts the track's direct children, so ten means no title was dropped from this row.
        Assert.Equal(10, topTen.QuerySelectorAll(".media-row__track > *").Length);
    }

    [Fact]
    public async Task MoviesAndSeries_ShowOnlyTheirKindAndRefresh()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/series");
        cut.Find(".media-card__title", "Distrito 7");
        // A movie title on the series page would mean the kind filter let it through.
        Assert.DoesNotContain("Código Cero", cut.Markup);
        await cut.ClickAsync("button", "Actualizar");
        // Finding the toast waits until the refresh reports success.
        cut.Find(".toast", "Catálogo actualizado.");
    }

    [Fact]
    public async Task Discover_MoodChipShowsMatchingTitles()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/discover");
        await cut.ClickAsync("button.chip", "Sci-Fi");
        // Clicks re-render asynchronously, so the active class is polled rather than read once.
        cut.WaitForAssertion(() => Assert.Contains("is-active", cut.Find("button.chip", "Sci-Fi").ClassName), Ui.Wait);
        cut.Find(".media-card__title", "Neón");
        // A title outside the chosen mood must be absent from the whole markup.
        Assert.DoesNotContain("Risas de Verano", cut.Markup);
    }

    [Fact]
    public async Task Search_SuggestionRunsSearchAndIsRemembered()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/search");
        // A lowercase fragment with an accent must still produce the suggestion chip for the full
        // title.
        cut.Find("#search-input", "").Input("códi");
        await cut.ClickAsync("button.suggestion-chip", "Código Cero");
        cut.Find(".media-card__title", "Código Cero");
        // The query is UTF-8 percent-encoded: ó becomes %C3%B3 and the space %20, giving
        // q=C%C3%B3digo%20Cero.
        Assert.EndsWith("/search?q=C%C3%B3digo%20Cero", ctx.At());
        // Only the text after the accented letter is checked, so the assertion holds whether the
        // stored JSON writes ó as is or as an escape.
        Assert.Contains("digo Cero\"", ctx.Get<IAppSettings>().RecentSearchesJson);
    }

    [Fact]
    public async Task TitleDetail_EpisodeWatchedAndFavouriteAreStored()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/title/series/demo-series-02");
        cut.Find(".episode-row__title", "Distrito 7");
        // The episode checked is the first row shown after choosing season 2.
        await cut.ClickAsync(".filter-chip", "Temporada 2");
        var episode = cut.Find(".episode-row", "");
        // The title is kept because the element is a snapshot of the markup at that moment; the
        // row is found again by title after the click to read its new class.
        var title = episode.QuerySelector(".episode-row__title")!.TextContent;
        episode.QuerySelector(".episode-row__seen")!.Click();
        cut.Find(".toast", "Episodio marcado como visto.");
        Assert.Contains("is-on", cut.Find(".episode-row", title).QuerySelector(".episode-row__seen")!.ClassName);
        await cut.ClickAsync("button", "Mi lista");
        cut.Find("button", "En mi lista");
        // The favourite must reach the service's store, not only change the button label.
        Assert.True(await ctx.Get<FavoritesService>().IsFavoriteAsync("demo-series-02"));
    }

    [Fact]
    public async Task MyList_FilterRemoveAndClear()
    {
        await using var ctx = await Ui.DemoAsync();
        // Lists are filled through the services before the page opens, so it loads them on its
        // first render.
        var favorites = ctx.Get<FavoritesService>();
        await favorites.ToggleAsync(new MediaItem { Id = "demo-movie-06", Title = "Código Cero", Kind = ContentKind.Movie });
        await favorites.ToggleAsync(new MediaItem { Id = "demo-series-02", Title = "Distrito 7", Kind = ContentKind.Series });
        // A history entry at 600 of 5400 shows as a continue card, checked below.
        await ctx.Get<WatchHistoryService>().SaveAsync(new MediaItem { Id = "demo-movie-10", Title = "Neón", Kind = ContentKind.Movie }, 600, 5400);
        var cut = ctx.Open("/mylist");
        cut.Find(".continue-card__title", "Neón");
        await cut.ClickAsync("button.filter-chip", "Series");
        // With the series filter only the series favourite remains; the movie favourite is hidden,
        // not removed.
        cut.WaitForAssertion(() => Assert.Equal(["Distrito 7"], cut.FindAll(".mylist-card .media-card__title").Select(e => e.TextContent.Trim())), Ui.Wait);
        // The remove button is found by its aria-label, which names the title.
        await cut.ClickAsync("button[aria-label='Quitar Distrito 7 de favoritos']", "");
        cut.Find(".toast", "quitado de favoritos");
        Assert.Empty(cut.FindAll(".mylist-card"));
        // Removing under a filter deletes only that item; the hidden movie stays in the store.
        Assert.Equal(["demo-movie-06"], (await favorites.GetAllAsync()).Select(item => item.Id));
        await cut.ClickAsync("button", "Vaciar");
        // Clearing asks for confirmation first; only the second button empties the list.
        await cut.ClickAsync("button", "Sí, vaciar");
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".continue-card")), Ui.Wait);
        // The cleared watch history must be empty in the service too, not just on screen.
        Assert.Empty(await ctx.Get<WatchHistoryService>().GetAllAsync());
    }

    [Fact]
    public async Task Activity_MarkReadClearsTheUnreadMark()
    {
        await using var ctx = await Ui.DemoAsync();
        // Added before opening, so the page loads it unread.
        await ctx.Get<ProfileWorkspaceService>().AddNotificationAsync("sync", "Perfil sincronizado", "Tus datos están al día.");
        var cut = ctx.Open("/activity");
        Assert.Contains("is-unread", cut.Find("article.activity-item", "Perfil sincronizado").ClassName);
        await cut.ClickAsync("button", "Marcar leída");
        cut.WaitForAssertion(() => Assert.DoesNotContain("is-unread", cut.Find("article.activity-item", "Perfil sincronizado").ClassName), Ui.Wait);
        // Single checks the store holds just this one notification, now marked read.
        Assert.True((await ctx.Get<ProfileWorkspaceService>().GetNotificationsAsync()).Single().IsRead);
    }

    [Fact]
    public async Task Sports_SportFilterKeepsOnlyItsMatches()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/sports");
        cut.Find(".mcard__name", "Lakers");
        await cut.ClickAsync("button.lg-item", "Baloncesto");
        // Every match card left in the live area must carry the team found before filtering in its
        // aria-label.
        cut.WaitForAssertion(() => Assert.All(cut.FindAll(".live-main .mcard"), card => Assert.Contains("Lakers", card.GetAttribute("aria-label"))), Ui.Wait);
        Assert.Contains("is-active", cut.Find("button.lg-item", "Baloncesto").ClassName);
    }

    [Fact]
    public async Task SportsMatch_OpenedFromTheAgendaShowsWhereToWatch()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/sports");
        // The match link is taken from the agenda card whose aria-label starts with the team's
        // name and followed through NavigationManager, as a click on the link would.
        var href = cut.Find("a.mcard[aria-label^='Lakers']", "").GetAttribute("href")!;
        ctx.Get<NavigationManager>().NavigateTo(href);
        cut.Find(".match-team", "Celtics");
        // The live channel link carries list=sports and is checked as an exact href.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find("a[href='/watch/live/demo-channel-02?list=sports']", "")), Ui.Wait);
    }

    // The host's notifier and calendar on a match that has not started: the reminder is kept across a
    // new visit and cancelled, and the calendar entry is an .ics file in the cache folder.
    [Fact]
    public async Task SportsMatch_ReminderAndCalendarOnAnUpcomingMatch()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var ctx = await Ui.SignedInAsync(server);
        var cut = ctx.Open("/sports/match/espn-liga-prueba-2");
        await cut.ClickAsync("button", "Recordarme");
        // The toast names both teams from the server's agenda data.
        cut.Find(".toast", "Te avisaremos cuando empiece Norte vs Sur.");
        ctx.Get<NavigationManager>().NavigateTo("/sports");
        // Leaving and reopening the match reloads the page, so the pressed button shows the
        // reminder was stored, not just held by the page.
        ctx.Get<NavigationManager>().NavigateTo("/sports/match/espn-liga-prueba-2");
        await cut.ClickAsync("button[aria-pressed='true']", "Aviso activado");
        cut.Find(".toast", "Aviso cancelado.");
        // Cancelling must leave no reminder stored.
        Assert.Empty(await ctx.Get<EventReminderService>().GetAllAsync());
        await cut.ClickAsync("button", "Añadir al calendario");
        var files = ctx.Get<IFileStore>();
        // The calendar entry is written at the root of the cache area; exactly one .ics file is
        // expected.
        var ics = Assert.Single(await files.ListFilesAsync(StorageArea.Cache, "", "*.ics"));
        Assert.Contains("SUMMARY:Norte vs Sur", await files.ReadTextAsync(StorageArea.Cache, ics));
        // Neither step may have raised a warning or error toast.
        Assert.Empty(cut.FindAll(".toast--warning, .toast--error"));
    }

    [Fact]
    public async Task SportsTeams_SearchAndFollowAreStored()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/sports/teams");
        cut.Find(".team-card", "Celtics");
        // Typing a fragment narrows the grid to one card.
        cut.Find("input[aria-label='Buscar equipo']", "").Input("lak");
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".team-card")), Ui.Wait);
        // The first click on a card follows the team; the second click below unfollows it.
        await cut.ClickAsync(".team-card", "Lakers");
        cut.Find(".toast", "Lakers añadido a tus equipos.");
        Assert.Equal(["Lakers"], (await ctx.Get<SportsTeamFavoritesService>().GetAsync()).Select(team => team.Name));
        await cut.ClickAsync(".team-card", "Lakers");
        // aria-pressed reports the follow state; after the second click it is false and the store
        // is empty.
        cut.WaitForAssertion(() => Assert.Equal("false", cut.Find(".team-card", "Lakers").GetAttribute("aria-pressed")), Ui.Wait);
        Assert.Empty(await ctx.Get<SportsTeamFavoritesService>().GetAsync());
    }

    [Fact]
    public async Task Settings_CompactSidebarCollapsesTheRailAndIsKept()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/settings");
        // Change(true) ticks the checkbox inside the labelled switch, as a user would.
        cut.Find("label.switch-row", "Barra lateral compacta").QuerySelector("input")!.Change(true);
        cut.WaitForAssertion(() => Assert.Contains("nav-rail--collapsed", cut.Find("aside.nav-rail", "").ClassName), Ui.Wait);
        // The choice is also written to the settings, so it outlives the page.
        Assert.True(ctx.Get<IAppSettings>().CompactSidebar);
    }

    [Fact]
    public async Task Settings_UpdateCheckOpensTheUpdatePageWithTheFoundRelease()
    {
        // The server advertises 9.9.0, taken as newer than the running version, so the check sends
        // the user to the update page.
        await using var server = await SyncStandIn.StartAsync(newerVersion: "9.9.0");
        await using var ctx = await Ui.SignedInAsync(server);
        var cut = ctx.Open("/settings");
        await cut.ClickAsync("button", "Buscar actualización");
        cut.Find(".version-compare__item--new", "v9.9.0");
        Assert.Equal("/update", ctx.At());
    }

    [Fact]
    public async Task Settings_UpdateCheckSaysUpToDateWithNoNewerRelease()
    {
        // With 1.0.0 advertised no update is offered, and the toast quotes the installed version.
        await using var server = await SyncStandIn.StartAsync(newerVersion: "1.0.0");
        await using var ctx = await Ui.SignedInAsync(server);
        var cut = ctx.Open("/settings");
        await cut.ClickAsync("button", "Buscar actualización");
        cut.Find(".toast", "Estás al día: v" + ctx.Get<IDeviceEnvironment>().AppVersion);
    }

    [Fact]
    public async Task SyncSettings_SendPendingPushesAFavouriteAndARetryClearsTheError()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var ctx = await Ui.SignedInAsync(server);
        // One favourite added before opening gives one pending change, which the button label
        // counts.
        await ctx.Get<FavoritesService>().ToggleAsync(new MediaItem { Id = "demo-movie-06", Title = "Código Cero", Kind = ContentKind.Movie });
        var cut = ctx.Open("/settings/sync");
        await cut.ClickAsync("button", "Enviar pendientes (1)");
        cut.Find(".toast", "1 cambios enviados.");
        // The server records changes on its own request threads, so the list is read under its
        // Gate lock.
        lock (server.State.Gate)
            Assert.Contains(server.State.Changes, change => change.ToString()!.Contains("demo-movie-06"));
        // The server unreachable, then back: the successful retry leaves no earlier error on the page.
        ctx.Get<SyncApiClient>().ConfigureBaseUrl($"http://127.0.0.1:{LoopbackServer.FreePort()}/");
        await cut.ClickAsync("button", "Sincronizar ahora");
        cut.Find("p.hint strong", "Sin conexión");
        // Restoring the server's URL lets the retry succeed.
        ctx.Get<SyncApiClient>().ConfigureBaseUrl(server.Url);
        await cut.ClickAsync("button", "Reintentar");
        cut.Find("p", "Sincronización completada");
        Assert.Empty(cut.FindAll("p.hint strong"));
    }

    [Fact]
    public async Task Update_OffersTheNewVersionAndSkipRemembersIt()
    {
        await using var server = await SyncStandIn.StartAsync(newerVersion: "9.9.0");
        // Built without sign-in and with version validation on, so the boot from / checks the
        // server's release first.
        await using var ctx = Ui.Create(options => { options.SyncApiBaseUrl = server.Url; options.ValidateAppVersion = true; });
        var cut = ctx.Open("/");
        // The boot redirects to /update before anything else.
        cut.WaitForAssertion(() => Assert.Equal("/update", ctx.At()), Ui.Wait);
        cut.Find(".version-compare__item--new", "v9.9.0");
        await cut.ClickAsync("button", "Descargar para Windows");
        cut.Find(".toast", "Abriendo la descarga de la actualización");
        await cut.ClickAsync("button", "Ahora no");
        // Skipping continues the boot, which with no account lands on activation.
        cut.WaitForAssertion(() => Assert.Equal("/activation", ctx.At()), Ui.Wait);
        // The skipped version is remembered in the settings.
        Assert.Equal("9.9.0", ctx.Get<IAppSettings>().IgnoredUpdateVersion);
    }

    [Fact]
    public async Task Apps_ShowsDownloadsWithTheInstalledVersion()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/apps");
        // The desktop download is a zip archive.
        Assert.EndsWith(".zip", cut.Find("a.apps-card__action", "Descargar para Windows").GetAttribute("href"));
        // The Android card's meta line shows the installed version between separators.
        cut.Find(".apps-card__meta", "APK · " + ctx.Get<IDeviceEnvironment>().AppVersion + " ·");
    }

    [Fact]
    public async Task Catalog_RefreshFetchesTheCategoriesAgain()
    {
        await using var ctx = Ui.Create();
        // The proxy names its one category after the number of category fetches, so the label
        // changes from Acción 1 to Acción 2 only if the refresh fetched again.
        ctx.Services.Replace(ServiceDescriptor.Singleton<ISeltaRelApi>(sp =>
            InteropCallbackTests.LongCatalog.Wrap(new DemoSeltaRelApi(sp.GetRequiredService<IAppSettings>()))));
        ctx.Get<SessionState>().SetUsercode("demo");
        var cut = ctx.Render<CatalogBrowser>(p => p.Add(x => x.Kind, ContentKind.Movie));
        cut.WaitForAssertion(() => Assert.Contains("Acción 1", cut.Markup), Ui.Wait);
        // The button is clicked inside InvokeAsync so the click runs on the renderer's dispatcher.
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Actualizar")).Click());
        cut.WaitForAssertion(() => Assert.Contains("Acción 2", cut.Markup), Ui.Wait);
    }

    [Fact]
    public async Task ProfileGate_PinThenTastesChooseAndKeepTheProfile()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var ctx = await Ui.SignedInAsync(server);
        var cut = ctx.Open("/activity");
        // In the server's account data this is the kids profile with PIN 2468, so choosing it asks
        // for the PIN.
        await cut.ClickAsync(".profile-gate__card", "Peques");
        cut.Find(".profile-gate__pin-input", "").Input("2468");
        cut.Find("form.profile-gate__pin-form", "").Submit();
        // After the PIN the taste step appears; a genre is picked and then saved.
        await cut.ClickAsync(".taste-gate .chip", "Comedia");
        await cut.ClickAsync(".taste-gate button", "Guardar gustos");
        // The gate disappears once both steps are done.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".profile-gate")), Ui.Wait);
        Assert.Equal("Peques", ctx.Get<UserProfileService>().ActiveProfile.Name);
        // The taste is stored with the onboarding flag set and the chosen genre included.
        var taste = await ctx.Get<ProfileWorkspaceService>().GetTasteAsync();
        Assert.True(taste.OnboardingCompleted);
        Assert.Contains("Comedia", taste.Genres);
    }

    [Fact]
    public async Task Shell_RailCollapsesAndQuickSearchOpensResults()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/home");
        await cut.ClickAsync("button.nav-rail__toggle", "");
        cut.WaitForAssertion(() => Assert.Contains("nav-rail--collapsed", cut.Find("aside.nav-rail", "").ClassName), Ui.Wait);
        // Change sets the input's value; submitting the form runs the search.
        cut.Find(".quick-search input", "").Change("neón");
        cut.Find("form.quick-search", "").Submit();
        cut.Find(".media-card__title", "Neón");
        // Percent-encoded as on the search page: ó becomes %C3%B3.
        Assert.Equal("/search?q=ne%C3%B3n", ctx.At());
        // The skip link points at the current address plus #page-content.
        Assert.Equal(ctx.Get<NavigationManager>().Uri + "#page-content", cut.Find("a.skip-link", "").GetAttribute("href"));
    }
}
