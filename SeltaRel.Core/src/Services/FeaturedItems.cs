using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Marca los títulos que un proveedor destaca. La marca viaja en <c>Extra</c> para que
/// `MediaItem` no crezca cada vez que un proveedor tiene una manía.
/// </summary>
public static class FeaturedItems
{
    public const string Flag = "featured";

    /// <summary>
    /// Tope de elementos que devuelve <see cref="Lead"/>, por muchos destacados que haya.
    /// </summary>
    private const int MaxSlots = 12;

    /// <summary>
    /// Lo que el proveedor destacaba (marcado con <see cref="Flag"/>, en el orden en que
    /// su página los puso) va delante; tras ello, el resto, en el orden del proveedor.
    /// Sin ids vacíos ni repetidos. Caben <paramref name="slots"/>, o dos más que los
    /// destacados si son más, y nunca más de <see cref="MaxSlots"/>. Todo de una pasada,
    /// sin tocar la red.
    /// </summary>
    public static IReadOnlyList<MediaItem> Lead(IEnumerable<MediaItem> spotlight, IEnumerable<MediaItem> others, int slots = 6)
    {
        // Unflagged items in `spotlight` are dropped, not moved behind the featured ones.
        var leading = spotlight.Where(IsFeatured).ToList();
        // The list holds `slots`, or two more than the featured count if that is larger, and never
        // more than MaxSlots. With the default of 6: 3 featured give 6, 9 featured give 11, and 15
        // featured give 12.
        var count = Math.Min(MaxSlots, Math.Max(slots, leading.Count + 2));
        // Ids are compared ignoring case and the first copy wins, so a featured title repeated in
        // `others` stays in front. Blank ids are removed before Take, so they never use up a slot.
        return leading.Concat(others)
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .DistinctBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Take(count)
            .ToArray();
    }

    /// <summary>
    /// Only the exact value "1" counts as featured.
    /// </summary>
    public static bool IsFeatured(MediaItem? item)
        => item is not null && item.Extra.TryGetValue(Flag, out var value) && value == "1";
}
