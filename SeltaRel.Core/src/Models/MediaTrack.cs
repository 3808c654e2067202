/*
 * Describes one selectable track; only index and label are required.
 */
namespace SeltaRel.Core.Models;

public sealed record MediaTrack(
    int Index,
    string Label,
    string? Language = null,
    string? Url = null,
    string? Codec = null,
    bool IsDefault = false);
