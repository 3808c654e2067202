/*
 * Typed settings over a key-value store, covering feature flags, playback, subtitles, layout,
 * account and subscriber state. Every key starts with "seltarel."; search, live and start-screen
 * settings are further scoped to the active profile through ProfileKey, which rereads the profile
 * id on each access. Getters parse and normalize the stored string and fall back to a default when
 * it is missing or invalid. Setters apply the same normalization before writing, so the store
 * keeps canonical values, and then raise Changed.
 */
using System.Linq;
using System.Globalization;
using SeltaRel.Core.Configuration;

namespace SeltaRel.Core.Services;

public sealed class AppSettings : IAppSettings
{
    /// <summary>
    /// Every key this class touches starts with this prefix, including the active profile id that
    /// ProfileKey reads.
    /// </summary>
    private const string Prefix = "seltarel.";
    private readonly IKeyValueStore _store;
    /// <summary>
    /// Only the three Enable* flags use these options, and only as defaults: a stored value that
    /// parses as a bool overrides them.
    /// </summary>
    private readonly SeltaRelOptions _options;

    public AppSettings(IKeyValueStore store, SeltaRelOptions? options = null)
    {
        _store = store;
        // Without options, option-backed defaults come from a freshly constructed
        // SeltaRelOptions.
        _options = options ?? new SeltaRelOptions();
    }

    /// <summary>
    /// Profile-scoped and stored as given, with no trimming or JSON check; a whitespace-only value
    /// reads back as null.
    /// </summary>
    public string? SearchFiltersJson
    {
        get => NullIfEmpty(_store.Get(ProfileKey("searchFilters")));
        set
        {
            _store.Set(ProfileKey("searchFilters"), value);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// With nothing stored, the value comes from the options passed in (or a fresh
    /// SeltaRelOptions), so changing options only matters until the user sets the flag.
    /// </summary>
    public bool EnableAdvancedSearch
    {
        get => ReadBool("enableAdvancedSearch", _options.EnableAdvancedSearch);
        set => WriteBool("enableAdvancedSearch", value);
    }

    public bool EnableCatalogVirtualization
    {
        get => ReadBool("enableCatalogVirtualization", _options.EnableCatalogVirtualization);
        set => WriteBool("enableCatalogVirtualization", value);
    }

    public bool EnableOfflineCatalog
    {
        get => ReadBool("enableOfflineCatalog", _options.EnableOfflineCatalog);
        set => WriteBool("enableOfflineCatalog", value);
    }

    /// <summary>
    /// Raised after every write made through a setter, even when the new value equals the old one;
    /// handlers run synchronously inside the setter.
    /// </summary>
    public event Action? Changed;

    public bool DemoMode
    {
        get => ReadBool("demoMode", false);
        set => WriteBool("demoMode", value);
    }

    public bool DemoLicenseValid
    {
        get => ReadBool("demoLicenseValid", true);
        set => WriteBool("demoLicenseValid", value);
    }

    public bool EnableDoh
    {
        get => ReadBool("enableDoh", true);
        set => WriteBool("enableDoh", value);
    }

    public bool AutoplayNext
    {
        get => ReadBool("autoplayNext", true);
        set => WriteBool("autoplayNext", value);
    }

    public bool AutoSkipIntro
    {
        get => ReadBool("autoSkipIntro", false);
        set => WriteBool("autoSkipIntro", value);
    }

    public bool DataSaver
    {
        get => ReadBool("dataSaver", false);
        set => WriteBool("dataSaver", value);
    }

    public bool NativePlayback
    {
        get => ReadBool("nativePlayback", true);
        set => WriteBool("nativePlayback", value);
    }

    /// <summary>
    /// Unknown or blank values read as "auto", and input is trimmed and lowercased before storing,
    /// e.g. " 1080 " is stored as "1080" and "4K" is stored as "auto".
    /// </summary>
    public string PlayerStartQuality
    {
        get => NormalizeChoice(_store.Get(Prefix + "playerStartQuality"), "auto", "auto", "720", "1080", "max");
        set
        {
            _store.Set(Prefix + "playerStartQuality",
                NormalizeChoice(value, "auto", "auto", "720", "1080", "max"));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The fallback "m" is also one of the allowed sizes, so an invalid value and an explicit
    /// medium read the same.
    /// </summary>
    public string SubtitleSize
    {
        get => NormalizeChoice(_store.Get(Prefix + "subtitleSize"), "m", "s", "m", "l", "xl", "xxl");
        set
        {
            _store.Set(Prefix + "subtitleSize", NormalizeChoice(value, "m", "s", "m", "l", "xl", "xxl"));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Stored as "#RRGGBB" in upper case; setting "abc" stores "#AABBCC", and anything that is not
    /// 3 or 6 hex digits stores white.
    /// </summary>
    public string SubtitleColor
    {
        get => NormalizeColor(_store.Get(Prefix + "subtitleColor"), "#FFFFFF");
        set
        {
            _store.Set(Prefix + "subtitleColor", NormalizeColor(value, "#FFFFFF"));
            Changed?.Invoke();
        }
    }

    public string SubtitleBackground
    {
        get => NormalizeChoice(_store.Get(Prefix + "subtitleBackground"), "semi", "none", "semi", "solid");
        set
        {
            _store.Set(Prefix + "subtitleBackground",
                NormalizeChoice(value, "semi", "none", "semi", "solid"));
            Changed?.Invoke();
        }
    }

    public bool SubtitleOutline
    {
        get => ReadBool("subtitleOutline", true);
        set => WriteBool("subtitleOutline", value);
    }

    public string SubtitlePosition
    {
        get => NormalizeChoice(_store.Get(Prefix + "subtitlePosition"), "bottom", "bottom", "center", "top");
        set
        {
            _store.Set(Prefix + "subtitlePosition",
                NormalizeChoice(value, "bottom", "bottom", "center", "top"));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Never returns null: an unset category reads as an empty string, and values are trimmed both
    /// ways.
    /// </summary>
    public string LiveStartCategory
    {
        get => (_store.Get(ProfileKey("liveStartCategory")) ?? string.Empty).Trim();
        set
        {
            _store.Set(ProfileKey("liveStartCategory"), (value ?? string.Empty).Trim());
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Profile-scoped, so each profile keeps its own mode; with nothing stored for the active
    /// profile it reads "matches".
    /// </summary>
    public string SignalSwitchMode
    {
        get => NormalizeChoice(_store.Get(ProfileKey("signalSwitchMode")), "matches",
            "off", "matches", "channels");
        set
        {
            _store.Set(ProfileKey("signalSwitchMode"),
                NormalizeChoice(value, "matches", "off", "matches", "channels"));
            Changed?.Invoke();
        }
    }

    public string StartScreen
    {
        get => NormalizeChoice(_store.Get(ProfileKey("startScreen")), "home",
            "home", "live", "sports", "catalog");
        set
        {
            _store.Set(ProfileKey("startScreen"),
                NormalizeChoice(value, "home", "home", "live", "sports", "catalog"));
            Changed?.Invoke();
        }
    }

    public string PosterSize
    {
        get => NormalizeChoice(_store.Get(ProfileKey("posterSize")), "m", "s", "m", "l");
        set
        {
            _store.Set(ProfileKey("posterSize"), NormalizeChoice(value, "m", "s", "m", "l"));
            Changed?.Invoke();
        }
    }

    public bool CompactSidebar
    {
        get => ReadBool("compactSidebar", false);
        set => WriteBool("compactSidebar", value);
    }

    public bool Clock24h
    {
        get => ReadBool("clock24h", true);
        set => WriteBool("clock24h", value);
    }

    public string VideoFit
    {
        get => NormalizeChoice(_store.Get(Prefix + "videoFit"), "contain", "contain", "cover", "zoom");
        set
        {
            _store.Set(Prefix + "videoFit", NormalizeChoice(value, "contain", "contain", "cover", "zoom"));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Null means no preference; a value like "PT-BR" is stored as "pt-br", while invalid input
    /// stores null instead of keeping the old value.
    /// </summary>
    public string? PreferredAudioLanguage
    {
        get => NormalizeLanguage(_store.Get(Prefix + "preferredAudioLanguage"));
        set
        {
            _store.Set(Prefix + "preferredAudioLanguage", NormalizeLanguage(value));
            Changed?.Invoke();
        }
    }

    public string? PreferredSubtitleLanguage
    {
        get => NormalizeLanguage(_store.Get(Prefix + "preferredSubtitleLanguage"));
        set
        {
            _store.Set(Prefix + "preferredSubtitleLanguage", NormalizeLanguage(value));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Parsed and written with the invariant culture, so the decimal separator is always a dot.
    /// Reads and writes clamp to 0.5 to 2, so setting 3 stores "2". Writes keep at most two
    /// decimals, so 1.333 is stored as "1.33". A missing or unparsable value reads as 1.
    /// </summary>
    public double PlaybackRate
    {
        get => double.TryParse(_store.Get(Prefix + "playbackRate"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) ? Math.Clamp(value, 0.5d, 2d) : 1d;
        set
        {
            _store.Set(Prefix + "playbackRate",
                Math.Clamp(value, 0.5d, 2d).ToString("0.##", CultureInfo.InvariantCulture));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Trimmed on write; writing null or a blank string reads back as null.
    /// </summary>
    public string? IgnoredUpdateVersion
    {
        get => NullIfEmpty(_store.Get(Prefix + "ignoredUpdateVersion"));
        set
        {
            _store.Set(Prefix + "ignoredUpdateVersion", value?.Trim());
            Changed?.Invoke();
        }
    }

    public string? LastChannelId
    {
        get => NullIfEmpty(_store.Get(Prefix + "lastChannelId"));
        set
        {
            _store.Set(Prefix + "lastChannelId", value?.Trim());
            Changed?.Invoke();
        }
    }

    public string? LastChannelName
    {
        get => NullIfEmpty(_store.Get(Prefix + "lastChannelName"));
        set
        {
            _store.Set(Prefix + "lastChannelName", value?.Trim());
            Changed?.Invoke();
        }
    }

    public string? SubscriberCode
    {
        get => NullIfEmpty(_store.Get(Prefix + "subscriberCode"));
        set
        {
            _store.Set(Prefix + "subscriberCode", value?.Trim());
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Written in round-trip "O" format so the offset survives; any missing or unparsable value
    /// reads as null.
    /// </summary>
    public DateTimeOffset? SubscriberExpiresAt
    {
        get => DateTimeOffset.TryParse(_store.Get(Prefix + "subscriberExpiresAt"),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null;
        set
        {
            _store.Set(Prefix + "subscriberExpiresAt",
                value?.ToString("O", CultureInfo.InvariantCulture));
            Changed?.Invoke();
        }
    }

    public bool SubscriberCodeRejected
    {
        get => ReadBool("subscriberCodeRejected", false);
        set => WriteBool("subscriberCodeRejected", value);
    }

    public string? AccountUsername
    {
        get => NullIfEmpty(_store.Get(Prefix + "accountUsername"));
        set
        {
            _store.Set(Prefix + "accountUsername", value?.Trim());
            Changed?.Invoke();
        }
    }

    public string? AccountDisplayName
    {
        get => NullIfEmpty(_store.Get(Prefix + "accountDisplayName"));
        set
        {
            _store.Set(Prefix + "accountDisplayName", value?.Trim());
            Changed?.Invoke();
        }
    }

    public DateTimeOffset? AccountExpiresAt
    {
        get => DateTimeOffset.TryParse(_store.Get(Prefix + "accountExpiresAt"),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null;
        set
        {
            _store.Set(Prefix + "accountExpiresAt",
                value?.ToString("O", CultureInfo.InvariantCulture));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Clamped to 1 through 20 on both read and write, e.g. a stored "50" reads as 20; a missing or
    /// non-numeric value reads as 1.
    /// </summary>
    public int AccountMaxConnections
    {
        get => int.TryParse(_store.Get(Prefix + "accountMaxConnections"), out var value)
            ? Math.Clamp(value, 1, 20)
            : 1;
        set
        {
            _store.Set(Prefix + "accountMaxConnections",
                Math.Clamp(value, 1, 20).ToString(CultureInfo.InvariantCulture));
            Changed?.Invoke();
        }
    }

    public bool AccountRejected
    {
        get => ReadBool("accountRejected", false);
        set => WriteBool("accountRejected", value);
    }

    public string? LastAccountUsername
    {
        get => NullIfEmpty(_store.Get(Prefix + "lastAccountUsername"));
        set
        {
            _store.Set(Prefix + "lastAccountUsername", value?.Trim());
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Like SearchFiltersJson, this is profile-scoped and stored untouched.
    /// </summary>
    public string? RecentSearchesJson
    {
        get => NullIfEmpty(_store.Get(ProfileKey("recentSearches")));
        set
        {
            _store.Set(ProfileKey("recentSearches"), value);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Profile-scoped keys look up the active profile id on every access, so switching profiles
    /// changes what these properties return without raising Changed. With no active profile they
    /// use "default", e.g. "seltarel.profile.default.posterSize".
    /// </summary>
    private string ProfileKey(string name)
        => $"{Prefix}profile.{_store.Get(Prefix + "activeProfileId") ?? "default"}.{name}";

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace, so "True" also reads as true; any
    /// other text yields the fallback.
    /// </summary>
    private bool ReadBool(string key, bool fallback)
        => bool.TryParse(_store.Get(Prefix + key), out var value) ? value : fallback;

    /// <summary>
    /// Blank input and values not in allowed both return fallback. Otherwise the trimmed,
    /// lowercased value is returned, so the allowed entries must already be lowercase to match.
    /// </summary>
    private static string NormalizeChoice(string? value, string fallback, params string[] allowed)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        string normalized = value.Trim().ToLowerInvariant();
        return Array.IndexOf(allowed, normalized) >= 0 ? normalized : fallback;
    }

    /// <summary>
    /// Shared by every boolean setter, so those setters also raise Changed on each write.
    /// </summary>
    private void WriteBool(string key, bool value)
    {
        _store.Set(Prefix + key, value ? "true" : "false");
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns "#" plus six upper-case hex digits, or fallback, e.g. "#1a2b3c" becomes "#1A2B3C".
    /// </summary>
    private static string NormalizeColor(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // TrimStart removes all leading '#', so "##FFF" is read as "FFF".
        string color = value.Trim().TrimStart('#');
        if (color.Length == 3)
        {
            // Each digit is doubled to expand 3-digit shorthand, e.g. "f0a" becomes "ff00aa".
            color = string.Concat(color.Select(c => $"{c}{c}"));
        }

        return color.Length == 6 && color.All(Uri.IsHexDigit)
            ? "#" + color.ToUpperInvariant()
            : fallback;
    }

    /// <summary>
    /// Whitespace-only becomes null, but a non-blank value is returned untrimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Accepts 2 to 8 characters that are letters, digits or '-' after trimming and lowercasing,
    /// e.g. "en" or "pt-br"; "e" or "en_US" give null.
    /// </summary>
    private static string? NormalizeLanguage(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var language = value.Trim().ToLowerInvariant();
        return language.Length >= 2 &&
               language.Length <= 8 &&
               language.All(c => char.IsLetterOrDigit(c) || c == '-')
            ? language
            : null;
    }
}
