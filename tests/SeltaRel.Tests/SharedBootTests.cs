using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Services;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>
/// Renders the app's root (Routes) over the services AddSeltaRelCore registers, with the platform
/// services a head supplies, and follows where the boot sends the user.
/// </summary>
public class SharedBootTests
{
    [Fact]
    public async Task Job01_Start_WithNoAccountBootsToActivation()
    {
        await using var ctx = Ui.Create();
        var cut = ctx.Open("/");
        cut.WaitForAssertion(() => Assert.Equal("/activation", ctx.At()), Ui.Wait);
        cut.WaitForAssertion(() => Assert.Contains("activation-screen", cut.Markup), Ui.Wait);
    }

    [Fact]
    public async Task UnknownAddress_ShowsNotFoundPage()
    {
        await using var ctx = Ui.Create();
        Apply(ctx, BootStatus.Ready);
        var cut = ctx.Open("/no-such-page");
        cut.WaitForAssertion(() => Assert.Contains("not-found", cut.Markup), Ui.Wait);
        Assert.Equal("/no-such-page", ctx.At());
    }

    [Fact]
    public async Task MyList_RendersItsMarkup()
    {
        await using var ctx = Ui.Create();
        Apply(ctx, BootStatus.Ready);
        var cut = ctx.Open("/mylist");
        // The empty state lives in MyList.razor and shows once MyList.cs has loaded both lists.
        cut.WaitForAssertion(() => Assert.Contains("Tu lista está vacía", cut.Markup), Ui.Wait);
    }

    // Splash: a required update (the server offers a newer version) goes to /update.
    [Fact]
    public async Task Root_WithNewerVersion_GoesToUpdate()
    {
        await using var server = new LoopbackServer(request => Task.FromResult(request.Url.PathAndQuery.StartsWith("/api/provider/version")
            ? Reply.Json("{\"version\":\"99.0.0\",\"downloadUrl\":\"http://127.0.0.1/app.msix\"}")
            : Reply.Json("{}", 429)));
        await using var ctx = SignedIn(options => { options.SyncApiBaseUrl = server.BaseUrl; options.ValidateAppVersion = true; });
        var cut = ctx.Open("/");
        cut.WaitForAssertion(() => Assert.Equal("/update", ctx.At()), Ui.Wait);
    }

    // Splash: a licence the provider refuses sends the signed-in account back to /activation.
    [Fact]
    public async Task Root_WithRefusedLicence_GoesToActivation()
    {
        await using var server = new LoopbackServer(request => Task.FromResult(request.Url.PathAndQuery.StartsWith("/api/provider/license")
            ? Reply.Json("{\"code\":\"license_refused\"}", 403)
            : Reply.Json("{}", 429)));
        await using var ctx = SignedIn(options => options.SyncApiBaseUrl = server.BaseUrl);
        var cut = ctx.Open("/");
        cut.WaitForAssertion(() => Assert.Equal("/activation", ctx.At()), Ui.Wait);
        var session = ctx.Get<SessionState>();
        Assert.Equal(BootStatus.NeedsLogin, session.Status);
        Assert.False(session.IsActivated);
    }

    // MainLayout: a session that is not started (back to the splash, which then boots), needs login
    // or needs an update leaves the page.
    [Theory]
    [InlineData(BootStatus.NotStarted, "/")]
    [InlineData(BootStatus.NeedsLogin, "/activation")]
    [InlineData(BootStatus.UpdateRequired, "/update")]
    public async Task Layout_RoutesOnSessionStatus(BootStatus status, string expected)
    {
        await using var ctx = Ui.Create();
        if (status != BootStatus.NotStarted) Apply(ctx, status);
        var cut = ctx.Open("/activity");
        var nav = (BunitNavigationManager)ctx.Get<NavigationManager>();
        cut.WaitForAssertion(() => Assert.Contains(nav.History, entry => entry.Uri == expected), Ui.Wait);
    }

    /// <summary>An account signed in on an earlier run: its name and an access token are stored.</summary>
    private static BunitContext SignedIn(Action<SeltaRelOptions> configure)
    {
        var ctx = Ui.Create(options => { options.SkipAppUpdates = true; configure(options); });
        ctx.Get<IAppSettings>().AccountUsername = "cliente";
        ctx.Get<IKeyValueStore>().Set("seltarel.syncApi.accessToken", "token");
        return ctx;
    }

    private static void Apply(BunitContext ctx, BootStatus status) =>
        ctx.Get<SessionState>().Apply(new BootResult(status, null, null, null, null, false));
}
