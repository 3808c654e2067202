/*
 * Each test opens a route through the Routes component and waits, through WaitForPlayer, until the
 * rendered PlayerView reaches the state it needs. It then calls the view's callbacks or clicks its
 * buttons as a player would, and checks what the page did: saved watch history, navigation, the JS
 * "load" calls, or an error panel. One test signs in against SyncStandIn and then points
 * SyncApiClient at a port with no listener.
 */
using Bunit;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>The Watch page driven through the callbacks of the PlayerView it renders, in demo mode.</summary>
public class WatchPlayerTests
{
    [Fact]
    public async Task Watch_ProgressSavesHistoryThatContinueWatchingOffers()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/watch/title/demo-movie-01?kind=Movie&title=Prueba");
        // Any PlayerView will do here, so the readiness check always passes.
        var player = WaitForPlayer(cut, _ => true);
        Assert.Equal("demo-movie-01", player.Instance.ContentId);

        // InvokeAsync runs the callback on the renderer's dispatcher. The report says 600 s
        // watched out of 5400 s.
        await cut.InvokeAsync(() => player.Instance.OnProgress.InvokeAsync(new PlayerProgress(600, 5400)));

        var history = await ctx.Get<WatchHistoryService>().GetAllAsync();
        // ContinueWatching.Select must offer this title exactly once, at the 600 s position the
        // progress report saved.
        var entry = Assert.Single(ContinueWatching.Select(history), item => item.Id == "demo-movie-01");
        Assert.Equal(600, entry.PositionSeconds);
    }

    [Fact]
    public async Task SessionCheckFailure_ShowsTheErrorPanel()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var ctx = await Ui.SignedInAsync(server);
        // The account server stops answering, so the profile-session check before playback fails.
        ctx.Get<SyncApiClient>().ConfigureBaseUrl($"http://127.0.0.1:{LoopbackServer.FreePort()}/");
        var cut = ctx.Open("/watch/live/c1");
        cut.Find(".watch-error", "No se pudo iniciar la reproducción");
    }

    [Fact]
    public async Task EndOfEpisode_OffersTheNextOne()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/watch/episode/demo-series-01-s1e2?series=demo-series-01&season=1&episode=2");
        // The test waits for HasNext because the next-episode data may arrive after the player
        // first renders.
        var player = WaitForPlayer(cut, view => view.HasNext);
        Assert.Contains("T1 E3", player.Instance.NextLabel);

        // The last progress report, 2500 s out of 2520 s, comes just before the ended callback.
        await cut.InvokeAsync(() => player.Instance.OnProgress.InvokeAsync(new PlayerProgress(2500, 2520)));
        // The page's handler runs the countdown before it returns, so it is not awaited here.
        var ended = cut.InvokeAsync(() => player.Instance.OnEnded.InvokeAsync());

        // The countdown must name the next episode. Clicking "Ver ahora" must navigate to s1e3,
        // and only after that is the pending ended task awaited so it completes within the test.
        cut.Find(".next-countdown", "T1 E3");
        cut.Find(".next-countdown button", "Ver ahora").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("/watch/episode/demo-series-01-s1e3", ctx.At()), Ui.Wait);
        await ended;
    }

    // Once the series is loaded, Watch keeps its player for another episode, which loads at its own
    // start position, not where the last one was.
    [Fact]
    public async Task AnotherEpisode_LoadsAtItsOwnStartPosition()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/watch/episode/demo-series-01-s1e1?series=demo-series-01&season=1&episode=1");
        // Waiting for both flags ensures the episode and channel-step controls are rendered before
        // "Siguiente" is clicked.
        WaitForPlayer(cut, view => view.HasNext && view.HasChannelSteps);
        await cut.ClickAsync("button", "Siguiente");
        var player = WaitForPlayer(cut, view => view.ContentId == "demo-series-01-s1e2" && view.HasChannelSteps);
        // Under 30 s, so no resume prompt takes the player's place.
        await cut.InvokeAsync(() => player.Instance.OnPlayerTime(25, 90));
        // The position saved for s1e2 is 25. The reload checked below must not start from this
        // value.
        Assert.Equal(25, (await ctx.Get<WatchHistoryService>().GetAsync("demo-series-01-s1e2"))!.PositionSeconds);
        // The count of JS "load" calls so far lets the test check that going back triggers exactly
        // one more load.
        var loads = ctx.JSInterop.Invocations["load"].Count;

        await cut.ClickAsync(".player button[aria-label='Episodio anterior']", "");

        // The same captured PlayerView instance now shows s1e1. The third argument of its latest
        // "load" call equals its StartPosition, which is 0 and not the 25 saved for s1e2.
        cut.WaitForAssertion(() => Assert.Equal(loads + 1, ctx.JSInterop.Invocations["load"].Count), Ui.Wait);
        Assert.Equal("demo-series-01-s1e1", player.Instance.ContentId);
        Assert.Equal(player.Instance.StartPosition, ctx.JSInterop.Invocations["load"][^1].Arguments[2]);
        Assert.Equal(0.0, player.Instance.StartPosition);
    }

    [Fact]
    public async Task ChannelStep_OpensTheNextChannel()
    {
        await using var ctx = await Ui.DemoAsync();
        var cut = ctx.Open("/watch/live/demo-channel-05?list=all");
        var player = WaitForPlayer(cut, view => view.HasChannelSteps);
        Assert.True(player.Instance.IsLive);

        // A step of +1 from demo-channel-05 in the "all" list leads to demo-channel-06, both in
        // the URL and in the player.
        await cut.InvokeAsync(() => player.Instance.OnChannelStep.InvokeAsync(1));

        cut.WaitForAssertion(() => Assert.StartsWith("/watch/live/demo-channel-06", ctx.At()), Ui.Wait);
        WaitForPlayer(cut, view => view.CurrentChannelId == "demo-channel-06");
    }

    private static IRenderedComponent<PlayerView> WaitForPlayer(IRenderedComponent<SeltaRel.Shared.Routes> cut, Func<PlayerView, bool> ready)
    {
        IRenderedComponent<PlayerView>? player = null;
        // Each attempt looks up PlayerView again, since the page may render a new one, and retries
        // until the predicate holds or the timeout passes. The null-forgiving return holds because
        // WaitForAssertion returns only after an attempt that assigned player.
        cut.WaitForAssertion(() =>
        {
            player = cut.FindComponent<PlayerView>();
            Assert.True(ready(player.Instance));
        }, Ui.Wait);
        return player!;
    }
}
