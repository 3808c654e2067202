namespace SeltaRel.Core.Models;

/// <summary>
/// A provider VOD category. Kind is the catalog type ("movie" or "series") when the provider
/// gives one.
/// </summary>
public sealed record VodCategoryInfo(string Id, string Name, int Count, string? Kind = null);
