/*
 * Data shapes for a profile's content lists, playback bookmarks, notifications, watch totals,
 * taste settings and per-item feedback. The records are immutable after construction, while
 * ProfileTaste and ProfileFeedback are mutable classes whose collections start empty, so they are
 * never null after construction.
 */
using SeltaRel.Core.Models;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SeltaRel.Core.Services;

public sealed record ProfileList(
    string Id,
    string Name,
    string? Description,
    IReadOnlyList<string> ContentIds,
    DateTimeOffset? UpdatedAt = null);

public sealed record ProfileBookmark(
    string Id,
    string ContentId,
    double PositionSeconds,
    string? Label,
    DateTimeOffset CreatedAt);

public sealed record ProfileNotification(
    string Id,
    string Type,
    string Title,
    string? Body,
    bool IsRead,
    DateTimeOffset CreatedAt);

public sealed record ProfileStatistics(
    long WatchedSeconds,
    int StartedItems,
    int CompletedItems);

public sealed record TasteSeed(
    string Id,
    string Title,
    string? Kind,
    string? Category,
    string? Genres,
    string? PosterUrl);

public sealed class ProfileTaste
{
    public bool OnboardingCompleted { get; set; }

    /// <summary>
    /// A new instance starts in "sports" mode until a caller assigns another value.
    /// </summary>
    public string HomeMode { get; set; } = "sports";

    public List<string> Genres { get; set; } = new();
    public List<string> LovedGenres { get; set; } = new();
    public List<string> DislikedGenres { get; set; } = new();
    public List<string> ContentKinds { get; set; } = new();
    public List<TasteSeed> Seeds { get; set; } = new();
    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class ProfileFeedback
{
    /// <summary>
    /// Keys match case-insensitively, so "Abc" and "abc" share one entry and a second write
    /// replaces the first.
    /// </summary>
    public Dictionary<string, bool> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed the same case-insensitive way as Items and holds one timestamp per key.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Updated { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Also case-insensitive and holds one timestamp per key.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Removed { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public DateTimeOffset? UpdatedAt { get; set; }
}
