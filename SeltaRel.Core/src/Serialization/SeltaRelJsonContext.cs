using System.Collections.Generic;
using System.Text.Json.Serialization;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;

namespace SeltaRel.Core.Serialization
{
    /// <summary>
    /// Source-generated JSON metadata for trimmed/AOT builds.
    /// Source-generated context that registers every type the app
    /// round-trips through JSON. Needed on Android/NativeAOT — reflection-based
    /// serialization throws at runtime there because the trimmer strips the
    /// metadata reflection depends on.
    ///
    /// Source generation emits plain C# at compile time; no runtime reflection
    /// is required, so these types stay serializable in release builds that
    /// enable <c>&lt;PublishTrimmed&gt;true&lt;/PublishTrimmed&gt;</c>.
    ///
    /// Scope rule: register every type that reaches
    /// <c>JsonSerializer.Serialize</c> or <c>Deserialize</c> in <c>SeltaRel.Core</c>.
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
