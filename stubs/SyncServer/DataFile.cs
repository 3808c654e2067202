// Stand-in for the sync/account server: the data file (accounts, notices, referral programme,
// releases, sports) it serves from. The format is described in README.md beside this file.
using System.Text.Json;

namespace SyncServer;

public sealed class DataFile
{
    public List<AccountData> Accounts { get; init; } = [];
    public List<AnnouncementData> Announcements { get; init; } = [];
    public string? Support { get; init; }
    public string? RenewUrl { get; init; }
    public ReferralProgramData ReferralProgram { get; init; } = new();
    public List<ReleaseData> Releases { get; init; } = [];
    public List<ProviderVersionData> ProviderVersions { get; init; } = [];
    public SportsData Sports { get; init; } = new();

    /// <summary>When the file was last written; standings report it as their update time.</summary>
    public DateTimeOffset UpdatedAt { get; private set; }

    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public static DataFile Load(string path)
    {
        using var stream = File.OpenRead(path);
        var data = JsonSerializer.Deserialize<DataFile>(stream, Options)
            ?? throw new InvalidDataException($"{path}: el archivo de datos está vacío.");
        data.UpdatedAt = File.GetLastWriteTimeUtc(path);
        data.Validate(path);
        return data;
    }

    /// <summary>
    /// Every account needs a username, a password and an expiry: an account without an expiry
    /// would never expire, which the account check must not allow.
    /// </summary>
    private void Validate(string path)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var account in Accounts)
        {
            if (string.IsNullOrWhiteSpace(account.Username) || string.IsNullOrEmpty(account.Password))
                throw new InvalidDataException($"{path}: cada cuenta necesita usuario y contraseña.");
            if (account.ExpiresAt is null)
                throw new InvalidDataException($"{path}: la cuenta «{account.Username}» no tiene fecha de vencimiento.");
            if (account.MaxConnections < 1)
                throw new InvalidDataException($"{path}: la cuenta «{account.Username}» necesita al menos una conexión.");
            if (!seen.Add(account.Username.Trim()))
                throw new InvalidDataException($"{path}: la cuenta «{account.Username}» está repetida.");
        }
    }
}

public sealed class AccountData
{
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string? DisplayName { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public int MaxConnections { get; init; } = 1;
    /// <summary>False marks an account the distributor has switched off.</summary>
    public bool Active { get; init; } = true;
    public List<ProfileData> Profiles { get; init; } = [];
    public ReferralData? Referral { get; init; }
}

public sealed class ProfileData
{
    public string Name { get; init; } = "";
    public string? Avatar { get; init; }
    public string? AccentColor { get; init; }
    public bool IsGuest { get; init; }
    public bool IsKids { get; init; }
    public int? KidsMaxAge { get; init; }
    public string? Pin { get; init; }
}

public sealed class ReferralData
{
    public string Code { get; init; } = "";
    public List<ReferredData> Referred { get; init; } = [];
    /// <summary>Free months already added to the account; only the rest are still due.</summary>
    public int MonthsApplied { get; init; }
}

/// <summary>One person the account recommended; Status is "paid" once they bought a plan, else "pending".</summary>
public sealed class ReferredData
{
    public string? Name { get; init; }
    public string Status { get; init; } = "pending";
    public DateTimeOffset? At { get; init; }
}

public sealed class ReferralProgramData
{
    public int Goal { get; init; } = 4;
    public int MaxRewardsPerYear { get; init; } = 6;
    /// <summary>Share link with "{code}" where the account's code goes.</summary>
    public string? ShareUrl { get; init; }
}

public sealed class AnnouncementData
{
    public string? Id { get; init; }
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public string Kind { get; init; } = "info";
    public string? ActionLabel { get; init; }
    public string? ActionUrl { get; init; }
    public DateTimeOffset? StartsAt { get; init; }
    public DateTimeOffset? EndsAt { get; init; }
    /// <summary>Platforms ("windows", "tv", …) that see it; empty means all.</summary>
    public List<string> Platforms { get; init; } = [];
}

public sealed class ReleaseData
{
    public string Platform { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>Absolute, or a path resolved against the address the request came to.</summary>
    public string? DownloadUrl { get; init; }
    public string? Notes { get; init; }
    public bool Mandatory { get; init; }
    public string? MinimumVersion { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
}

public sealed class ProviderVersionData
{
    public string Version { get; init; } = "";
    public bool Beta { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Message { get; init; }
    public string? Notes { get; init; }
    public bool Mandatory { get; init; }
}

public sealed class SportsData
{
    /// <summary>The zone (a label such as "UTC-6") in which matches' Day and Time are written.</summary>
    public string? UtcOffset { get; init; }
    public List<LeagueData> Leagues { get; init; } = [];
    public List<MatchData> Matches { get; init; } = [];
    public List<StandingsData> Standings { get; init; } = [];
}

public sealed class LeagueData
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string SportKind { get; init; } = "soccer";
    public string EspnPath { get; init; } = "";
}

/// <summary>
/// A match is placed either at StartsAt, or on Day (days from today) at Time ("HH:mm"), both in
/// the sports zone, so a shipped agenda never goes stale.
/// </summary>
public sealed class MatchData
{
    public string Id { get; init; } = "";
    public string? Title { get; init; }
    public string LeagueKey { get; init; } = "";
    public DateTimeOffset? StartsAt { get; init; }
    public int Day { get; init; }
    public string? Time { get; init; }
    public int DurationMinutes { get; init; } = 110;
    public string HomeTeam { get; init; } = "";
    public string AwayTeam { get; init; } = "";
    public string? HomeTeamLogo { get; init; }
    public string? AwayTeamLogo { get; init; }
    /// <summary>The score once the match has started; no score is given before.</summary>
    public int? HomeScore { get; init; }
    public int? AwayScore { get; init; }
    public string? PosterUrl { get; init; }
    public string Source { get; init; } = "espn";
    public int? Popularity { get; init; }
    public List<ChannelData> Channels { get; init; } = [];
    public MatchDetailData? Detail { get; init; }
}

public sealed class ChannelData
{
    public string ChannelId { get; init; } = "";
    public string ChannelName { get; init; } = "";
    public string ChannelNumber { get; init; } = "";
    public string? Category { get; init; }
    public string? Language { get; init; }
    public string? Signal { get; init; }
    public string? Quality { get; init; }
}

public sealed class MatchDetailData
{
    public string Venue { get; init; } = "";
    public int? Attendance { get; init; }
    public List<JsonElement> Stats { get; init; } = [];
    public List<JsonElement> Events { get; init; } = [];
    public JsonElement? HomeLineup { get; init; }
    public JsonElement? AwayLineup { get; init; }
    public List<JsonElement> HomeForm { get; init; } = [];
    public List<JsonElement> AwayForm { get; init; } = [];
    public List<JsonElement> Leaders { get; init; } = [];
}

public sealed class StandingsData
{
    public string League { get; init; } = "";
    public string Season { get; init; } = "";
    public List<StandingsGroupData> Groups { get; init; } = [];
}

public sealed class StandingsGroupData
{
    public string Name { get; init; } = "";
    public List<StandingsTeamData> Teams { get; init; } = [];
}

/// <summary>A team's record; played, points, difference, rank and games behind are worked out from it.</summary>
public sealed class StandingsTeamData
{
    public string Team { get; init; } = "";
    public string? Abbreviation { get; init; }
    public string? LogoUrl { get; init; }
    public int Wins { get; init; }
    public int Ties { get; init; }
    public int Losses { get; init; }
    public int GoalsFor { get; init; }
    public int GoalsAgainst { get; init; }
    public string? Streak { get; init; }
}
