using SeltaRel.Core.Models;
using SeltaRel.Core.Services;

namespace SeltaRel.Shared.Components;

/// <summary>
/// The channel list the live player steps through, and the watch links that carry it. The list is
/// named by a scope: "all" (the whole guide), "category" (the channels of one group), "events"
/// (channels with a scheduled event today) or "sports" (the live sports list the player builds
/// itself and falls back from).
/// </summary>
public static class ChannelSequence
{
    private static readonly string[] Scopes = ["all", "category", "events", "sports"];

    /// <summary>
    /// A known list name wins, ignoring case; "category" needs a category. Without a list, a
    /// category narrows to its group, and anything else is the whole guide.
    /// </summary>
    public static string ResolveScope(string? listScope, string? category)
    {
        var scope = Scopes.FirstOrDefault(candidate => string.Equals(candidate, listScope?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (scope == "category" || (scope is null && !string.IsNullOrWhiteSpace(category)))
        {
            return string.IsNullOrWhiteSpace(category) ? "all" : "category";
        }

        return scope ?? "all";
    }

    /// <summary>
    /// Channels of the scope in guide order. "events" keeps the channels with a sports event today,
    /// ordered by their first start. A category that matches no channel gives the whole guide, so
    /// the player always has a list. The "sports" list is built by Watch itself, never here.
    /// </summary>
    public static IEnumerable<LiveChannel> Build(LiveCatalog catalog, string scope, string? category, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        switch (scope)
        {
            case "events":
                return EventSchedule.AllEventsForDay(catalog, now, int.MaxValue)
                    .Where(SportsEventMatcher.IsSports)
                    .Select(entry => entry.Channel)
                    .DistinctBy(channel => channel.Id, StringComparer.OrdinalIgnoreCase);
            case "category" when !string.IsNullOrWhiteSpace(category):
                var group = catalog.Channels
                    .Where(channel => string.Equals(channel.CategoryName?.Trim(), category.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                return group.Length > 0 ? group : catalog.Channels;
            default:
                return catalog.Channels;
        }
    }

    /// <summary>
    /// The live watch route with the channel's display data and the list to step through. A
    /// source, when given, names the list instead of the scope (the events row opens the player
    /// on the events list).
    /// </summary>
    public static string WatchHref(LiveChannel channel, string scope = "all", string? source = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        var item = channel.Channel;
        // A data: URL can't safely travel in a query string, so the player falls back to its own
        // artwork.
        var logo = item.PosterUrl?.StartsWith("data:", StringComparison.OrdinalIgnoreCase) == true ? null : item.PosterUrl;
        var list = string.IsNullOrWhiteSpace(source) ? scope : source;
        return $"/watch/live/{Uri.EscapeDataString(channel.Id)}" +
               $"?name={Uri.EscapeDataString(channel.Name ?? string.Empty)}" +
               $"&logo={Uri.EscapeDataString(logo ?? string.Empty)}" +
               $"&category={Uri.EscapeDataString(channel.CategoryName ?? string.Empty)}" +
               $"&number={Uri.EscapeDataString(item.ChannelNumber ?? string.Empty)}" +
               $"&list={Uri.EscapeDataString(string.IsNullOrWhiteSpace(list) ? "all" : list)}";
    }
}
