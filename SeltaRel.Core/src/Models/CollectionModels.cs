/*
 * Immutable records for grouped collection entries, plus a response carrying a ready flag,
 * progress counts and the groups.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SeltaRel.Core.Models;

public sealed record CollectionEntry(
    string Id,
    string Name,
    int Count,
    string? Logo = null);

public sealed record CollectionGroup(
    string Type,
    string Title,
    IReadOnlyList<CollectionEntry> Items);

public sealed record CollectionsResponse(
    bool Ready,
    int Done,
    int Total,
    IReadOnlyList<CollectionGroup> Groups)
{
    /// <summary>
    /// Shared placeholder that is not ready, has zero progress and holds no groups.
    /// </summary>
    public static CollectionsResponse Empty { get; }
        = new(false, 0, 0, Array.Empty<CollectionGroup>());
}
