using System.Text.Json;

namespace SeltaRel.Core.Models;

/// <summary>
/// A favorited title with its timestamp — the unit the favorites sync swaps.
/// </summary>
public sealed record FavoriteSyncItem(MediaItem Item, DateTimeOffset UpdatedAt);

/// <summary>
/// A full sync snapshot: live favorites plus removals, kept as id → removal time.
/// </summary>
public sealed record FavoriteSyncSnapshot(
    List<FavoriteSyncItem> Items,
    Dictionary<string, DateTimeOffset> Removed);

/// <summary>
/// Per-profile record of the synced favorites and the known removals.
/// </summary>
public sealed class FavoriteSyncState
{
    /// <summary>Favorited item id ↦ its timestamp.</summary>
    public Dictionary<string, DateTimeOffset> Items { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Removed item id ↦ removal time.</summary>
    public Dictionary<string, DateTimeOffset> Removed { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
