using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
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
    public async Task Start_WithNoAccountBootsToActivation()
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

    private static void Apply(BunitContext ctx, BootStatus status) =>
        ctx.Get<SessionState>().Apply(new BootResult(status, null, null, null, null, false));
}
