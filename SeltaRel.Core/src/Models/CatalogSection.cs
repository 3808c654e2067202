namespace SeltaRel.Core.Models;

/// <summary>A titled row of catalog items.</summary>
public sealed record CatalogSection(string Id, string Title, ContentKind Kind, IReadOnlyList<MediaItem> Items);
