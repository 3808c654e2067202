using System.Collections.Generic;
using System.Text.Json.Serialization;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;

namespace SeltaRel.Core.Serialization
{
    /// <summary>
    /// Source-generated JSON metadata for trimmed/AOT builds.
    /// </summary>
    [JsonSourceGenerationOptions(
        WriteIndented = false,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(HomeFeed))]
    [JsonSerializable(typeof(WatchProgress))]
    [JsonSerializable(typeof(List<WatchProgress>))]
    [JsonSerializable(typeof(List<MediaItem>))]
    [JsonSerializable(typeof(FavoriteSyncSnapshot))]
    [JsonSerializable(typeof(FavoriteSyncState))]
    [JsonSerializable(typeof(List<FavoriteSyncItem>))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(ChannelVisibilitySnapshot))]
    [JsonSerializable(typeof(ChannelNumberingSnapshot))]
    [JsonSerializable(typeof(ProfilePreferencesSnapshot))]
    [JsonSerializable(typeof(List<EventReminder>))]
    [JsonSerializable(typeof(SyncAccountDto))]
    public sealed partial class SeltaRelJsonContext : JsonSerializerContext
    {
    }
}
