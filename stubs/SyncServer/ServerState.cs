// Stand-in for the sync/account server: everything it keeps in memory (accounts loaded from the
// data file, tokens, devices, profiles, profile sessions, sync changes, favourites, presence and the
// reports it accepts). Every read and write happens under Gate.
using System.Security.Cryptography;
using System.Text;

namespace SyncServer;

public sealed class ServerState
{
    /// <summary>Access tokens are short-lived; the client renews them with the refresh token.</summary>
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    public static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);
    /// <summary>The client beats every 5 minutes; a session silent for three beats is gone.</summary>
    public static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(15);
    /// <summary>A PIN entered on a device lets that device open the profile for this long.</summary>
    public static readonly TimeSpan PinUnlockLifetime = TimeSpan.FromHours(12);
    /// <summary>Kept reports (crashes, metrics, connection tests) are capped; the oldest go first.</summary>
    public const int MaxKeptReports = 1000;

    public object Gate { get; } = new();
    public DataFile Data { get; }

    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Token> AccessTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Token> RefreshTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, ProfileSession> Sessions { get; } = new();
    public List<SyncChange> Changes { get; } = [];
    public Dictionary<(Guid ProfileId, Guid DeviceId), Presence> Presence { get; } = new();
    public Dictionary<(Guid ProfileId, Guid DeviceId), DateTimeOffset> PinUnlocks { get; } = new();
    public List<KeptReport> Crashes { get; } = [];
    public List<KeptReport> Metrics { get; } = [];
    public List<KeptReport> ConnectionTests { get; } = [];
    private long _lastChangeId;

    public ServerState(DataFile data)
    {
        Data = data;
        foreach (var account in data.Accounts)
        {
            var created = new Account(account, StableId("account:" + account.Username.Trim().ToLowerInvariant()));
            foreach (var profile in account.Profiles.Where(item => !string.IsNullOrWhiteSpace(item.Name)))
            {
                var record = new Profile
                {
                    Id = StableId($"profile:{created.Username.ToLowerInvariant()}:{profile.Name.Trim().ToLowerInvariant()}"),
                    Name = profile.Name.Trim(),
                    Avatar = string.IsNullOrWhiteSpace(profile.Avatar) ? "user" : profile.Avatar,
                    AccentColor = string.IsNullOrWhiteSpace(profile.AccentColor) ? "#6C63FF" : profile.AccentColor,
                    IsGuest = profile.IsGuest,
                    IsKids = profile.IsKids,
                    KidsMaxAge = profile.KidsMaxAge
                };
                record.SetPin(profile.Pin);
                created.Profiles.Add(record);
            }
            Accounts[created.Username] = created;
        }
    }

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>Ids made from a name stay the same from one start to the next.</summary>
    public static Guid StableId(string seed) => new(SHA256.HashData(Encoding.UTF8.GetBytes(seed))[..16]);

    public static string NewSecret() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    private static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public long NextChangeId() => ++_lastChangeId;

    /// <summary>Issues a new token pair for a device of the account.</summary>
    public (Token Access, Token Refresh) IssueTokens(Account account, Guid deviceId)
    {
        var now = Now;
        var access = new Token(NewSecret(), account, deviceId, now + AccessTokenLifetime);
        var refresh = new Token(NewSecret(), account, deviceId, now + RefreshTokenLifetime);
        AccessTokens[access.Value] = access;
        RefreshTokens[refresh.Value] = refresh;
        return (access, refresh);
    }

    /// <summary>Forgets every token of one device of the account and closes its profile sessions.</summary>
    public void SignOutDevice(Account account, Guid deviceId)
    {
        RemoveWhere(AccessTokens, token => token.Account == account && token.DeviceId == deviceId);
        RemoveWhere(RefreshTokens, token => token.Account == account && token.DeviceId == deviceId);
        foreach (var session in Sessions.Values.Where(item => item.Account == account && item.DeviceId == deviceId).ToArray())
            Sessions.Remove(session.Id);
    }

    /// <summary>A device counts as signed in while it holds an unexpired refresh token.</summary>
    public bool IsSignedIn(Account account, Guid deviceId)
    {
        var now = Now;
        return RefreshTokens.Values.Any(token => token.Account == account && token.DeviceId == deviceId && token.ExpiresAt > now);
    }

    /// <summary>Drops expired tokens, silent profile sessions and stale PIN unlocks.</summary>
    public void Prune()
    {
        var now = Now;
        RemoveWhere(AccessTokens, token => token.ExpiresAt <= now);
        RemoveWhere(RefreshTokens, token => token.ExpiresAt <= now);
        foreach (var session in Sessions.Values.Where(item => now - item.LastSeenAt > SessionTimeout).ToArray())
            Sessions.Remove(session.Id);
        foreach (var key in PinUnlocks.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray())
            PinUnlocks.Remove(key);
    }

    public void Keep(List<KeptReport> list, KeptReport report)
    {
        list.Add(report);
        if (list.Count > MaxKeptReports) list.RemoveRange(0, list.Count - MaxKeptReports);
    }

    /// <summary>
    /// The profile as the given device sees it: "in use" names the newest open session held by
    /// another device.
    /// </summary>
    public object ProfileDto(Profile profile, Guid viewerDeviceId)
    {
        var inUse = Sessions.Values
            .Where(item => item.ProfileId == profile.Id && item.DeviceId != viewerDeviceId)
            .OrderByDescending(item => item.LastSeenAt)
            .FirstOrDefault();
        return new
        {
            profileId = profile.Id,
            name = profile.Name,
            avatar = profile.Avatar,
            accentColor = profile.AccentColor,
            isGuest = profile.IsGuest,
            hasPin = profile.HasPin,
            inUseSessionId = inUse?.Id,
            inUseDeviceId = inUse?.DeviceId,
            inUseDeviceName = inUse?.DeviceName,
            inUseLastSeenAt = inUse?.LastSeenAt,
            isKids = profile.IsKids,
            kidsMaxAge = profile.KidsMaxAge
        };
    }

    public object AccountDto(Account account, Guid viewerDeviceId, Token? access = null, Token? refresh = null) => new
    {
        accountId = account.Id,
        username = account.Username,
        displayName = account.Data.DisplayName ?? account.Username,
        expiresAt = account.Data.ExpiresAt,
        maxConnections = account.Data.MaxConnections,
        profiles = account.Profiles.Select(profile => ProfileDto(profile, viewerDeviceId)).ToArray(),
        accessToken = access?.Value,
        refreshToken = refresh?.Value,
        hasParentalPin = false
    };

    private static void RemoveWhere<T>(Dictionary<string, T> map, Func<T, bool> predicate)
    {
        foreach (var key in map.Where(pair => predicate(pair.Value)).Select(pair => pair.Key).ToArray())
            map.Remove(key);
    }
}

public sealed class Account(AccountData data, Guid id)
{
    public AccountData Data { get; } = data;
    public Guid Id { get; } = id;
    public string Username { get; } = data.Username.Trim();
    public List<Profile> Profiles { get; } = [];
    public Dictionary<Guid, Device> Devices { get; } = new();
    /// <summary>Favourite teams by remote profile; Guid.Empty holds the account-wide list.</summary>
    public Dictionary<Guid, List<FavoriteTeam>> SportsFavorites { get; } = new();
    public bool IsExpiredAt(DateTimeOffset now) => Data.ExpiresAt is not { } expiry || expiry <= now;
}

public sealed class Profile
{
    public Guid Id { get; init; }
    public string Name { get; set; } = "";
    public string Avatar { get; set; } = "user";
    public string AccentColor { get; set; } = "#6C63FF";
    public bool IsGuest { get; init; }
    public bool IsKids { get; set; }
    public int? KidsMaxAge { get; set; }
    private byte[]? _pinSalt;
    private byte[]? _pinHash;

    public bool HasPin => _pinHash is not null;

    /// <summary>Only a salted hash of the PIN is kept.</summary>
    public void SetPin(string? pin)
    {
        if (string.IsNullOrWhiteSpace(pin)) { _pinSalt = null; _pinHash = null; return; }
        _pinSalt = RandomNumberGenerator.GetBytes(16);
        _pinHash = Hash(_pinSalt, pin.Trim());
    }

    public bool CheckPin(string? pin)
        => _pinHash is not null && _pinSalt is not null && pin is not null
           && CryptographicOperations.FixedTimeEquals(_pinHash, Hash(_pinSalt, pin.Trim()));

    private static byte[] Hash(byte[] salt, string pin) => SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(pin)]);
}

public sealed class Device
{
    public Guid Id { get; init; }
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTimeOffset FirstSeenAt { get; init; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}

public sealed record Token(string Value, Account Account, Guid DeviceId, DateTimeOffset ExpiresAt);

public sealed class ProfileSession
{
    public Guid Id { get; init; }
    public required Account Account { get; init; }
    public Guid ProfileId { get; init; }
    public Guid DeviceId { get; init; }
    public string DeviceName { get; init; } = "";
    public DateTimeOffset LastSeenAt { get; set; }
}

public sealed record SyncChange(
    long ChangeId,
    Account Account,
    Guid ProfileId,
    Guid DeviceId,
    string EntityType,
    string EntityId,
    string Operation,
    string PayloadJson,
    DateTimeOffset UpdatedAt,
    DateTimeOffset OccurredAt);

public sealed record FavoriteTeam(string Name, string? League, string? SportKind, string? LogoUrl);

public sealed record Presence(
    Guid DeviceId,
    string? DeviceName,
    string ContentId,
    string? Title,
    string? Kind,
    string? SeriesId,
    string? SeriesTitle,
    int? SeasonNumber,
    int? EpisodeNumber,
    string? PosterUrl,
    double PositionSeconds,
    double DurationSeconds,
    bool IsPlaying,
    DateTimeOffset UpdatedAt);

/// <summary>A report the server accepted: who sent it (when known), when, and its body as sent.</summary>
public sealed record KeptReport(string? Username, Guid? DeviceId, DateTimeOffset ReceivedAt, string Body);
