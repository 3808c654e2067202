/*
 * Renders the Live page over the demo catalogue after changing settings, hidden groups, favourites
 * or channel numbers through the services. The tests then read the channel order back from the
 * rendered row links. Expected ids and categories come from CatalogService.GetLiveAsync, so no ids
 * are written into the tests.
 */
using Bunit;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Pages;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>The /live page over the demo catalogue and the channel services AddSeltaRelCore registers.</summary>
public class LivePageTests
{
    [Fact]
    public async Task LiveGuide_GroupsFollowTheCatalogueAndOpenOnTheStartCategory()
    {
        await using var ctx = await Ui.DemoAsync();
        // Set before rendering; the page must then open with the Noticias group active and only
        // its channels listed.
        ctx.Get<IAppSettings>().LiveStartCategory = "noticias";
        var catalog = await ctx.Get<CatalogService>().GetLiveAsync();

        var cut = ctx.Render<Live>();
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".live-main .channel-row")), Ui.Wait);

        var groups = cut.FindAll(".lg-item__label").Select(label => label.TextContent).ToArray();
        // The two fixed groups come first, followed by the catalogue categories in catalogue
        // order.
        Assert.Equal(["Todos los canales", "Mis canales"], groups[..2]);
        Assert.Equal(catalog.Categories, groups.SkipWhile(label => label != catalog.Categories[0]));
        Assert.Equal("Noticias", cut.Find(".lg-item.is-active .lg-item__label").TextContent);
        var news = catalog.Channels.Where(channel => channel.CategoryName == "Noticias").Select(channel => channel.Id);
        Assert.Equal(news, Ids(cut));
        Assert.All(cut.FindAll(".live-main .channel-row"), row => Assert.Contains("list=category", row.GetAttribute("href")));
    }

    [Fact]
    public async Task HiddenChannelsAndGroups_AreLeftOut()
    {
        await using var ctx = await Ui.DemoAsync();
        var catalog = await ctx.Get<CatalogService>().GetLiveAsync();
        var visibility = ctx.Get<ChannelVisibilityService>();
        // The group is hidden before the render, so the first render must already leave Deportes
        // out.
        await visibility.ToggleGroupAsync("Deportes");

        var cut = ctx.Render<Live>();
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".live-main .channel-row")), Ui.Wait);
        var shown = catalog.Channels.Where(channel => channel.CategoryName != "Deportes").Select(channel => channel.Id).ToArray();
        Assert.Equal(shown, Ids(cut));
        Assert.DoesNotContain("Deportes", cut.FindAll(".lg-item__label").Select(label => label.TextContent));

        // Hiding the first shown channel from its row drops it from the list and stores its id
        // among the hidden ones.
        cut.Find($"button[aria-label='Ocultar {catalog.Channels.First(channel => channel.Id == shown[0]).Name} de la guía']").Click();
        cut.WaitForAssertion(() => Assert.Equal(shown[1..], Ids(cut)), Ui.Wait);
        Assert.Contains(shown[0], await visibility.GetHiddenIdsAsync());
    }

    [Fact]
    public async Task MyChannels_KeepTheirOrder_AndNumbersLeadTheGuide()
    {
        await using var ctx = await Ui.DemoAsync();
        var catalog = await ctx.Get<CatalogService>().GetLiveAsync();
        var favorites = ctx.Get<ChannelFavoritesService>();
        // Favourites are added in the order a, b, c, and only c gets a number.
        var (a, b, c) = (catalog.Channels[2].Id, catalog.Channels[5].Id, catalog.Channels[8].Id);
        foreach (var id in new[] { a, b, c })
            await favorites.ToggleAsync(id);
        await ctx.Get<ChannelNumberingService>().SetNumberAsync(c, "1");

        var cut = ctx.Render<Live>();
        // The numbered channel leads the whole guide even though it was the last favourite added.
        cut.WaitForAssertion(() => Assert.Equal(c, Ids(cut).First()), Ui.Wait);
        Assert.Equal("1", cut.Find(".live-main .channel-row__number").TextContent);

        cut.FindAll(".lg-item").First(item => item.TextContent.Contains("Mis canales")).Click();
        cut.WaitForAssertion(() => Assert.Equal([a, b, c], Ids(cut)), Ui.Wait);
        cut.FindAll(".live-page__actions button")[0].Click();
        // Moving c up one place swaps it with b, giving a, c, b both on the page and in storage.
        cut.Find($"button[aria-label='Subir {catalog.Channels[8].Name}']").Click();
        cut.WaitForAssertion(() => Assert.Equal([a, c, b], Ids(cut)), Ui.Wait);
        Assert.Equal([a, c, b], await favorites.GetIdsAsync());
    }

    /// <summary>
    /// Row links look like /watch/live/demo-channel-02?list=sports; dropping the query and the
    /// prefix, then unescaping, leaves demo-channel-02.
    /// </summary>
    private static string[] Ids(IRenderedComponent<Live> cut) => cut.FindAll(".live-main .channel-row")
        .Select(row => Uri.UnescapeDataString(row.GetAttribute("href")!.Split('?')[0]["/watch/live/".Length..]))
        .ToArray();
}
