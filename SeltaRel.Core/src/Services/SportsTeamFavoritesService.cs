using System.Text.Json;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Equipos seguidos en Deportes. El servidor manda (se comparte entre aparatos); una copia local
/// por perfil sirve cuando no hay servicio configurado o no responde, y un cambio hecho sin
/// conexión se sube la próxima vez que el servidor contesta.
/// </summary>
public sealed class SportsTeamFavoritesService
{
    /// <summary>The picker promises "hasta 12 equipos".</summary>
    public const int MaxTeams = 12;
    private const string Prefix = "seltarel.";

    private readonly SyncApiClient _sync;
    private readonly IKeyValueStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SportsTeamFavoritesService(SyncApiClient sync, IKeyValueStore store)
    {
        _sync = sync;
        _store = store;
    }

    /// <summary>
    /// The comparison key for a team name: the same form SportsTeamNames uses to match teams
    /// (no accents, punctuation or stop words, aliases folded), so "Club América" and "America"
    /// are one team.
    /// </summary>
    public static string Normalize(string? name) => SportsTeamNames.Normalize(name ?? string.Empty);

    public async Task<IReadOnlyList<FavoriteTeamInfo>> GetAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Follows or unfollows the team and returns whether it is followed afterwards.</summary>
    public async Task<bool> ToggleAsync(FavoriteTeamInfo team, CancellationToken cancellationToken = default)
    {
        var key = Normalize(team.Name);
        if (key.Length == 0) return false;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var teams = (await LoadAsync(cancellationToken)).ToList();
            var following = teams.RemoveAll(item => Normalize(item.Name) == key) == 0;
            if (following)
            {
                if (teams.Count >= MaxTeams)
                    throw new InvalidOperationException($"Puedes seguir hasta {MaxTeams} equipos.");
                teams.Add(team with { Name = team.Name.Trim() });
            }
            SaveLocal(teams);
            // Without a session the change stays local only; with one, a failed write is retried by
            // the next GetAsync.
            if (_sync.HasAccessToken && !await _sync.SetSportsFavoritesAsync(teams, cancellationToken))
                _store.Set(PendingKey, "1");
            return following;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<FavoriteTeamInfo>> LoadAsync(CancellationToken cancellationToken)
    {
        var local = ReadLocal();
        if (!_sync.HasAccessToken) return local;
        if (_store.Get(PendingKey) is not null)
        {
            // A change made offline wins over the server copy once it has been written there.
            if (!await _sync.SetSportsFavoritesAsync(local, cancellationToken)) return local;
            _store.Remove(PendingKey);
            return local;
        }
        var remote = await _sync.GetSportsFavoritesAsync(cancellationToken);
        if (remote is null) return local;
        SaveLocal(remote);
        return remote;
    }

    private string ProfileKey(string name)
        => $"{Prefix}profile.{_store.Get(Prefix + "activeProfileId") ?? "default"}.{name}";

    private string LocalKey => ProfileKey("sportsFavorites");
    private string PendingKey => ProfileKey("sportsFavoritesPending");

    private List<FavoriteTeamInfo> ReadLocal()
    {
        var json = _store.Get(LocalKey);
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<FavoriteTeamInfo>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void SaveLocal(IReadOnlyList<FavoriteTeamInfo> teams)
        => _store.Set(LocalKey, JsonSerializer.Serialize(teams));
}
