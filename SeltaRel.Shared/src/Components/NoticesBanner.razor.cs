/*
 * Shows server-provided notices as a stack of banners the user can act on or close: an optional
 * account-expiry notice and a list of announcements. OnInitializedAsync fetches the notices at
 * most once per five minutes into a static cache shared by all instances. Build filters them
 * against the dismissed keys kept in the key-value store. Dismiss writes a timestamped key back to
 * that store and drops the banner from the current list, while OpenAsync launches action links
 * externally. Dispose cancels the token used by both the fetch and the launcher.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace SeltaRel.Shared.Components;

public class NoticesBanner : ComponentBase, IDisposable
{
    /// <summary>
    /// Store key holding a JSON object that maps banner keys to the Unix milliseconds at which they
    /// were dismissed.
    /// </summary>
    private const string DismissKey = "notices.dismissed.v1";

    [Inject] private IKeyValueStore Store { get; set; } = default!;
    [Inject] private IExternalLauncher Launcher { get; set; } = default!;
    [Inject] private IDeviceEnvironment Device { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;
    [Inject] private SyncApiClient Sync { get; set; } = default!;

    /// <summary>
    /// Static, so every instance in the process reuses one fetched result until it is older than
    /// five minutes.
    /// </summary>
    private static AppNotices? _cached;
    private static DateTimeOffset _cachedAt;

    private readonly CancellationTokenSource _cts = new();
    private List<Banner> _banners = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Before loading finishes, or when nothing is left to show, no markup is rendered.
        if (_banners.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "notices");
        builder.AddAttribute(2, "aria-live", "polite");

        foreach (var banner in _banners)
        {
            builder.OpenElement(3, "article");
            builder.AddAttribute(4, "class", "notice notice--" + banner.Kind);
            // Keying by banner key lets a dismissed banner be removed without the diff reusing its
            // element for the next banner.
            builder.SetKey(banner.Key);

            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "notice__icon");
            builder.AddAttribute(7, "aria-hidden", "true");
            builder.OpenComponent<Icon>(8);
            // Only the expiry banner gets a clock icon; every announcement kind shows a bell.
            builder.AddComponentParameter(9, "Name", banner.Kind == "expiry" ? "clock" : "bell");
            builder.AddComponentParameter(10, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "notice__body");
            builder.OpenElement(13, "strong");
            builder.AddContent(14, banner.Title);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(banner.Message))
            {
                builder.OpenElement(15, "p");
                builder.AddContent(16, banner.Message);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The action button needs both a URL and a label; if either is missing, the button is
            // not rendered.
            if (!string.IsNullOrWhiteSpace(banner.ActionUrl) && !string.IsNullOrWhiteSpace(banner.ActionLabel))
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "class", "btn btn--primary btn--sm");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(banner.ActionUrl)));
                builder.AddContent(21, banner.ActionLabel);
                builder.CloseElement();
            }

            if (banner.Dismissible)
            {
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "class", "icon-btn notice__close");
                builder.AddAttribute(24, "type", "button");
                builder.AddAttribute(25, "aria-label", "Cerrar aviso");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dismiss(banner.Key)));
                builder.OpenComponent<Icon>(27);
                builder.AddComponentParameter(28, "Name", "close");
                builder.AddComponentParameter(29, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Demo sessions and an unconfigured sync client show no notices and make no request.
        if (Session.IsDemo || !Sync.IsConfigured) return;

        // A failed fetch or build, except cancellation, is swallowed and simply leaves the banner
        // list empty.
        try
        {
            if (_cached is null || DateTimeOffset.UtcNow - _cachedAt > TimeSpan.FromMinutes(5))
            {
                // TV devices ask for the tv notice set regardless of their platform name.
                _cached = await Sync.GetNoticesAsync(Device.IsTv ? "tv" : Device.PlatformName, _cts.Token);
                _cachedAt = DateTimeOffset.UtcNow;
            }

            Build(_cached);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private void Build(AppNotices notices)
    {
        var dismissed = LoadDismissed();
        var banners = new List<Banner>();

        // Caducidad: se muestra cada dia salvo que se cierre; una vez caducada no se puede cerrar.
        if (notices.Expiry is { } expiry)
        {
            // The key changes with the local calendar day, so closing the expiry notice hides it
            // only until the next day.
            var dayKey = $"expiry:{DateTime.Now:yyyy-MM-dd}";
            // An expired notice is shown regardless of past dismissals and gets no close button.
            if (expiry.Expired || !dismissed.ContainsKey(dayKey))
                banners.Add(new Banner(dayKey, "expiry", expiry.Title, expiry.Message,
                    expiry.ActionLabel, expiry.ActionUrl, Dismissible: !expiry.Expired));
        }

        foreach (var announcement in notices.Announcements)
        {
            // An announcement stays hidden once its id is in the dismissed set, until trimming in
            // Dismiss drops that entry.
            var key = $"a:{announcement.Id}";
            // Kind is normalized so that anything other than promo or warning becomes info, which
            // leaves four possible CSS modifiers once expiry is counted.
            if (!dismissed.ContainsKey(key))
                banners.Add(new Banner(key, announcement.Kind is "promo" or "warning" ? announcement.Kind : "info",
                    announcement.Title, announcement.Message, announcement.ActionLabel, announcement.ActionUrl, Dismissible: true));
        }

        _banners = banners;
    }

    private Dictionary<string, long> LoadDismissed()
    {
        try
        {
            var raw = Store.Get(DismissKey);
            // A missing or blank value, a JSON null or malformed JSON each yields an empty set, so
            // unreadable stored data makes every banner show again.
            return string.IsNullOrWhiteSpace(raw)
                ? new()
                : JsonSerializer.Deserialize<Dictionary<string, long>>(raw) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private void Dismiss(string key)
    {
        var dismissed = LoadDismissed();
        dismissed[key] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Keeps the 40 most recent dismissals: with 41 stored, the entry with the oldest timestamp
        // is dropped and that banner can show again.
        var trimmed = dismissed.OrderByDescending(e => e.Value).Take(40).ToDictionary(e => e.Key, e => e.Value);
        Store.Set(DismissKey, JsonSerializer.Serialize(trimmed));
        // Removing the banner locally updates the view without refetching, since the event
        // callback re-renders the component after this handler.
        _banners = _banners.Where(b => b.Key != key).ToList();
    }

    private async Task OpenAsync(string url)
    {
        // Only absolute http or https URLs are opened; anything else is ignored without feedback.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "https" || uri.Scheme == "http"))
        {
            await Launcher.OpenAsync(url, _cts.Token);
        }
    }

    /// <summary>
    /// Key serves as both the dismissal key and the render key, and Kind becomes the CSS modifier.
    /// </summary>
    private sealed record Banner(
        string Key, string Kind, string Title, string Message,
        string? ActionLabel, string? ActionUrl, bool Dismissible);

    public void Dispose()
    {
        // Cancels any pending fetch or launch before disposing the source.
        _cts.Cancel();
        _cts.Dispose();
    }
}
