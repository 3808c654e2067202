/*
 * Declares the persisted settings contract: plain get/set properties covering playback, subtitles,
 * layout, the subscriber code, account details and search state, plus one change event. Every
 * property is readable and writable, so any caller may change a value, not only the settings
 * screen.
 */
namespace SeltaRel.Core.Services;

/// <summary>Persisted user and account settings; raises <see cref="Changed"/> when a value changes.</summary>
public interface IAppSettings
{
    bool DemoMode { get; set; }
    bool DemoLicenseValid { get; set; }
    bool EnableDoh { get; set; }
    bool AutoplayNext { get; set; }
    bool AutoSkipIntro { get; set; }
    bool DataSaver { get; set; }
    bool NativePlayback { get; set; }
    bool EnableAdvancedSearch { get; set; }
    bool EnableCatalogVirtualization { get; set; }
    bool EnableOfflineCatalog { get; set; }
    string PlayerStartQuality { get; set; }
    string SubtitleSize { get; set; }
    string SubtitleColor { get; set; }
    string SubtitleBackground { get; set; }
    bool SubtitleOutline { get; set; }
    string SubtitlePosition { get; set; }
    string LiveStartCategory { get; set; }
    string SignalSwitchMode { get; set; }
    string StartScreen { get; set; }
    string PosterSize { get; set; }
    bool CompactSidebar { get; set; }
    bool Clock24h { get; set; }
    double PlaybackRate { get; set; }
    string LastChannelId { get; set; }
    string LastChannelName { get; set; }
    string VideoFit { get; set; }
    string PreferredAudioLanguage { get; set; }
    string PreferredSubtitleLanguage { get; set; }
    string IgnoredUpdateVersion { get; set; }
    string SubscriberCode { get; set; }
    /// <summary>
    /// Nullable, so an implementation can hold no expiry date at all; the same holds for
    /// AccountExpiresAt.
    /// </summary>
    DateTimeOffset? SubscriberExpiresAt { get; set; }
    bool SubscriberCodeRejected { get; set; }
    string AccountUsername { get; set; }
    string AccountDisplayName { get; set; }
    DateTimeOffset? AccountExpiresAt { get; set; }
    int AccountMaxConnections { get; set; }
    bool AccountRejected { get; set; }
    string LastAccountUsername { get; set; }
    /// <summary>
    /// Stored as a single string, so callers must serialize and parse the content themselves.
    /// </summary>
    string RecentSearchesJson { get; set; }
    string SearchFiltersJson { get; set; }

    /// <summary>
    /// Carries no arguments, so a handler learns only that something changed and must reread the
    /// properties it depends on.
    /// </summary>
    event Action Changed;
}
