/*
 * Exercises component callbacks without a browser. Each test sets up bUnit's fake JS module,
 * renders a component, and takes the DotNetObjectReference out of the recorded module invocation.
 * It then calls the callback on that reference's Value inside the renderer's dispatcher. The image
 * test builds a real ImageCacheService over a temp folder and an HttpClient whose handler counts
 * requests, so it can show nothing is fetched before the visibility callback. The catalogue tests
 * swap the API for LongCatalog, a DispatchProxy that serves one 60-film section and renames its
 * category on every fetch.
 */
using System.Net;
using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>
/// The C# side of the script callbacks (wwwroot/js/interop.js and catalog.js): each test takes the
/// .NET reference the component hands to the script through bUnit's JS interop and calls back on it
/// as the script does.
/// </summary>
public class InteropCallbackTests
{
    /// <summary>
    /// bUnit matches a module setup by this exact string, query suffix included.
    /// </summary>
    private const string CatalogModule = "./_content/SeltaRel.Shared/js/catalog.js?v=5";

    [Fact]
    public async Task OnConnectivityChanged_ShowsAndHidesTheOfflineBanner()
    {
        await using var ctx = new BunitContext();
        var module = ctx.JSInterop.SetupModule(InteropService.ModulePath);
        // A new BunitContext runs JS interop in strict mode, so each call the banner makes must be
        // set up; watchConnectivity gets the component reference as its first argument.
        module.Setup<bool>("watchConnectivity", _ => true).SetResult(true);
        module.SetupVoid("unwatchConnectivity", _ => true);

        var cut = ctx.Render<OfflineBanner>();
        // Single also checks that the banner registered just once on its first render.
        var self = Assert.IsType<DotNetObjectReference<OfflineBanner>>(module.Invocations["watchConnectivity"].Single().Arguments[0]);
        Assert.Empty(cut.FindAll(".offline-banner"));

        // InvokeAsync runs the callback on the renderer's dispatcher, where the state change and
        // the re-render take place.
        await cut.InvokeAsync(() => self.Value.OnConnectivityChanged(false));
        cut.WaitForAssertion(() => Assert.Contains("Sin conexión", cut.Find(".offline-banner").TextContent), Ui.Wait);

        await cut.InvokeAsync(() => self.Value.OnConnectivityChanged(true));
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".offline-banner")), Ui.Wait);
    }

    [Fact]
    public async Task LoadWhenVisibleAsync_LoadsTheImageOnlyOnceVisible()
    {
        // The body returned for each request; the test only checks that it comes back
        // base64-encoded.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        var requests = 0;
        await using var ctx = new BunitContext();
        // A fresh folder means no cached copy from an earlier run, so the single request counted
        // below comes from this load.
        var root = Directory.CreateTempSubdirectory("seltarel-interop").FullName;
        var options = new SeltaRelOptions();
        ctx.Services.AddSingleton(options);
        ctx.Services.AddScoped<InteropService>();
        // Through Clients the counting handler is the only network path, so every fetch the cache
        // makes increments requests.
        ctx.Services.AddSingleton(new ImageCacheService(
            new DirectoryFileStore(Path.Combine(root, "data"), Path.Combine(root, "cache")),
            new Clients(new Answer(() => { requests++; return png; })), options, NullLogger<ImageCacheService>.Instance));
        var module = ctx.JSInterop.SetupModule(InteropService.ModulePath);
        // observeVisible gets the component reference as its second argument.
        module.Setup<bool>("observeVisible", _ => true).SetResult(true);
        module.SetupVoid("setImage", _ => true);
        module.SetupVoid("releaseImage", _ => true);
        module.SetupVoid("unobserveVisible", _ => true);

        const string src = "http://images.test/poster.png";
        var cut = ctx.Render<CachedImage>(p => p.Add(x => x.Src, src).Add(x => x.Alt, "Póster"));
        var self = Assert.IsType<DotNetObjectReference<CachedImage>>(module.Invocations["observeVisible"].Single().Arguments[1]);
        // Before the visibility callback only the skeleton shows and nothing has been fetched.
        Assert.NotEmpty(cut.FindAll(".cached-image__skeleton"));
        Assert.Equal(0, requests);

        // Plays the script's visibility callback; the component then fetches through the cache and
        // passes the result to setImage.
        await cut.InvokeAsync(() => self.Value.LoadWhenVisibleAsync());
        cut.WaitForAssertion(() => Assert.Single(module.Invocations["setImage"]), Ui.Wait);
        var call = module.Invocations["setImage"].Single().Arguments;
        // setImage receives the source URL, the body as base64 and the type Answer set on the
        // response.
        Assert.Equal(src, call[1]);
        Assert.Equal(Convert.ToBase64String(png), call[2]);
        Assert.Equal("image/png", call[3]);
        // One visibility callback, one fetch.
        Assert.Equal(1, requests);
    }

    [Fact]
    public async Task OnSectionSentinel_ShowsTheNextPageUntilTheSectionIsWhole()
    {
        await using var ctx = Ui.Create();
        // The demo catalogue with one section of 60 films, more than two pages of 24.
        ctx.Services.Replace(ServiceDescriptor.Singleton<ISeltaRelApi>(sp =>
            LongCatalog.Wrap(new DemoSeltaRelApi(sp.GetRequiredService<IAppSettings>()))));
        ctx.Services.GetRequiredService<SessionState>().SetUsercode("demo");
        var catalog = ctx.JSInterop.SetupModule(CatalogModule);
        // Loose mode gives default results for the browser's other catalog.js calls while still
        // recording them for the asserts below.
        catalog.Mode = JSRuntimeMode.Loose;

        var cut = ctx.Render<CatalogBrowser>(p => p.Add(x => x.Kind, ContentKind.Movie));
        // The first page shows 24 of the 60 films.
        cut.WaitForAssertion(() => Assert.Equal(24, cut.FindAll(".catalog-section .media-card").Count), Ui.Wait);
        cut.WaitForAssertion(() => Assert.NotEmpty(catalog.Invocations["watch"]), Ui.Wait);
        // Last is taken because watch can be called again as the browser re-renders; its arguments
        // are the section id, the sentinel element's id and the component reference.
        var watch = catalog.Invocations["watch"].Last().Arguments;
        var sectionId = Assert.IsType<string>(watch[0]);
        Assert.Equal("catalog-more-" + sectionId, watch[1]);
        var self = Assert.IsType<DotNetObjectReference<CatalogBrowser>>(watch[2]);
        Assert.NotNull(cut.Find("#catalog-more-" + sectionId));

        // Each sentinel callback adds a page: 24 to 48, then 48 to 60, where the last page holds
        // the remaining 12.
        await cut.InvokeAsync(() => self.Value.OnSectionSentinel(sectionId));
        cut.WaitForAssertion(() => Assert.Equal(48, cut.FindAll(".catalog-section .media-card").Count), Ui.Wait);

        await cut.InvokeAsync(() => self.Value.OnSectionSentinel(sectionId));
        cut.WaitForAssertion(() => Assert.Equal(60, cut.FindAll(".catalog-section .media-card").Count), Ui.Wait);
        // Once the section is whole its sentinel is removed and the section is unwatched.
        Assert.Empty(cut.FindAll("#catalog-more-" + sectionId));
        cut.WaitForAssertion(() => Assert.Contains(catalog.Invocations["unwatch"], i => Equals(i.Arguments[0], sectionId)), Ui.Wait);
    }

    /// <summary>
    /// Passes every call to the demo API except the whole-catalogue page, which holds 60 films,
    /// and the category list, one category whose name counts the calls.
    /// </summary>
    public class LongCatalog : DispatchProxy
    {
        /// <summary>
        /// Set by Wrap right after Create, because DispatchProxy builds the proxy with its
        /// parameterless constructor.
        /// </summary>
        private ISeltaRelApi _inner = null!;
        /// <summary>
        /// Counts category fetches on this proxy instance; the count goes into the category name so
        /// a test can see each new fetch.
        /// </summary>
        private int _categoryCalls;

        public static ISeltaRelApi Wrap(ISeltaRelApi inner)
        {
            // Create returns the interface; the cast through object reaches the proxy's field.
            var proxy = Create<ISeltaRelApi, LongCatalog>();
            ((LongCatalog)(object)proxy)._inner = inner;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Matching by name intercepts every overload with that name.
            if (method!.Name == nameof(ISeltaRelApi.GetVodCategoriesAsync))
                return Task.FromResult<IReadOnlyList<VodCategoryInfo>>([new("accion", $"Acción {++_categoryCalls}", 60, "movie")]);
            // Every other call is forwarded by reflection to the wrapped demo API.
            if (method.Name != nameof(ISeltaRelApi.GetAllCatalogAsync)) return method.Invoke(_inner, args);
            // Sixty films make three pages of 24: 24, 24 and 12.
            var items = Enumerable.Range(1, 60)
                .Select(i => new MediaItem { Id = $"film-{i}", Title = $"Película {i}", Kind = ContentKind.Movie })
                .ToArray();
            return Task.FromResult(new CatalogPage(1, 1, false, [new CatalogSection("todo", "Todo el catálogo", ContentKind.Movie, items)], items.Length));
        }
    }

    /// <summary>
    /// Replies 200 with the delegate's body to every request, whatever its URL; calling body per
    /// request is what lets the test count fetches.
    /// </summary>
    private sealed class Answer(Func<byte[]> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var content = new ByteArrayContent(body());
            content.Headers.ContentType = new("image/png");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    /// <summary>
    /// All named clients share one HttpClient on the handler, so whichever one the image cache uses
    /// goes through Answer.
    /// </summary>
    private sealed class Clients(HttpMessageHandler handler) : IHttpClientProvider
    {
        private readonly HttpClient _client = new(handler);
        public HttpClient Standard => _client;
        public HttpClient Light => _client;
        public HttpClient V3 => _client;
        public HttpClient Images => _client;
        public HttpClient Downloads => _client;
    }
}
