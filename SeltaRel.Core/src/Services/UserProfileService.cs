/*
 * Keeps the user profiles in memory, loads them lazily from a key-value store as JSON, and writes
 * the whole list back after each change; the active profile id is stored under its own key. Every
 * access to the list runs under one lock through EnsureLoaded, so the first access either reads
 * the stored list or seeds a single "default" profile. Most mutators raise Changed after releasing
 * the lock. SyncFromRemote reconciles the local profiles with a remote list using a
 * local-to-remote id map kept in the same store. Depending on the match, it updates, adopts,
 * creates or removes profiles, and it can set a flag asking for a full pull.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;

namespace SeltaRel.Core.Services;

public sealed class UserProfileService
{
    private const string ProfilesKey = "seltarel.profiles";

    public const string ActiveProfileKey = "seltarel.activeProfileId";
    public const string FullPullRequestedKey = "seltarel.syncApi.fullPullRequested";

    private readonly IKeyValueStore _store;
    private readonly TimeProvider _time;
    /// <summary>
    /// Null until EnsureLoaded or ClearAll assigns it, and never null afterwards, which is why
    /// members use the null-forgiving operator; it is only touched while holding _gate.
    /// </summary>
    private List<UserProfile>? _profiles;
    private readonly object _gate = new();

    public UserProfileService(IKeyValueStore store, TimeProvider time)
    {
        _store = store;
        _time = time;
    }

    public event Action? Changed;

    public IReadOnlyList<UserProfile> Profiles
    {
        // Returns an array copy, so callers never see later changes to the internal list and
        // cannot modify it.
        get { lock (_gate) { EnsureLoaded(); return _profiles!.ToArray(); } }
    }

    public UserProfile ActiveProfile
    {
        get
        {
            lock (_gate)
            {
                EnsureLoaded();
                var profiles = _profiles!;
                if (profiles.Count == 0)
                {
                    throw new InvalidOperationException("No hay perfiles. Crea un perfil antes de continuar.");
                }

                // If the stored id is missing or matches no profile, the first profile is
                // returned, but that choice is not written back to the store.
                var activeId = _store.Get(ActiveProfileKey);
                return profiles.FirstOrDefault(profile => profile.Id == activeId) ?? profiles[0];
            }
        }
    }

    /// <summary>
    /// Goes through Profiles, so it takes the lock and copies the list just to count it.
    /// </summary>
    public bool HasProfiles => Profiles.Count > 0;

    public UserProfile Create(string name, string avatar = "user", string accentColor = "#6C63FF")
    {
        // A blank name becomes "Perfil", otherwise it is trimmed; a blank avatar or accent falls
        // back to the same defaults used throughout the class.
        var cleanName = string.IsNullOrWhiteSpace(name) ? "Perfil" : name.Trim();
        UserProfile profile;
        lock (_gate)
        {
            EnsureLoaded();
            var now = _time.GetUtcNow();
            // The id is a new GUID in "N" format (32 hex digits, no hyphens), the same format
            // SyncFromRemote uses for stable ids, so GetRemoteProfileId can parse it directly.
            profile = new UserProfile(
                Guid.NewGuid().ToString("N"),
                cleanName,
                string.IsNullOrWhiteSpace(avatar) ? "user" : avatar,
                string.IsNullOrWhiteSpace(accentColor) ? "#6C63FF" : accentColor,
                now,
                now);
            _profiles!.Add(profile);
            SaveProfiles();
        }

        Changed?.Invoke();
        return profile;
    }

    public bool Activate(string profileId)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var profiles = _profiles!;
            var profile = profiles.FirstOrDefault(item => item.Id == profileId);
            if (profile is null)
            {
                return false;
            }

            // Records are immutable, so the list slot is overwritten with a copy stamped with the
            // current time as LastUsedAt.
            _store.Set(ActiveProfileKey, profile.Id);
            var active = profile with { LastUsedAt = _time.GetUtcNow() };
            profiles[profiles.IndexOf(profile)] = active;
            SaveProfiles();
        }

        Changed?.Invoke();
        return true;
    }

    public bool Rename(string profileId, string name)
    {
        // A null name gives a null clean value, which is rejected just like a blank one.
        var clean = name?.Trim();
        if (string.IsNullOrWhiteSpace(clean))
        {
            return false;
        }

        lock (_gate)
        {
            EnsureLoaded();
            var index = _profiles!.FindIndex(item => item.Id == profileId);
            if (index < 0)
            {
                return false;
            }

            _profiles![index] = _profiles[index] with { Name = clean };
            SaveProfiles();
        }

        Changed?.Invoke();
        return true;
    }

    public UserProfile? UpdateKids(string profileId, bool isKids, int? maxAge)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var index = _profiles!.FindIndex(item => item.Id == profileId);
            if (index < 0)
            {
                return null;
            }

            // When isKids is true, a null maxAge defaults to 12 and is clamped to 0–18 (25 becomes
            // 18, -3 becomes 0); when it is false, KidsMaxAge is cleared.
            var updated = _profiles[index] with
            {
                IsKids = isKids,
                KidsMaxAge = isKids ? Math.Clamp(maxAge ?? 12, 0, 18) : null,
            };
            _profiles[index] = updated;
            SaveProfiles();
            // Unlike the other mutators, Changed fires while the lock is still held, so its
            // handlers run inside _gate.
            Changed?.Invoke();
            return updated;
        }
    }

    public Guid? GetRemoteProfileId(string localId)
    {
        // Reads the map from the store without taking the lock. An unmapped id that parses as a
        // GUID, such as one made by Create, is returned as is; "default" yields null.
        var map = ProfileRemoteMap.Load(_store);
        if (map.TryGetValue(localId, out var remote))
        {
            return remote;
        }

        return Guid.TryParse(localId, out var guid) ? guid : null;
    }

    public bool SetHasPin(string profileId, bool hasPin)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var index = _profiles!.FindIndex(item => item.Id == profileId);
            if (index < 0)
            {
                return false;
            }

            // If the flag is already set to the requested value, returns true without saving or
            // raising Changed.
            if (_profiles[index].HasPin == hasPin)
            {
                return true;
            }

            _profiles[index] = _profiles[index] with { HasPin = hasPin };
            SaveProfiles();
        }

        Changed?.Invoke();
        return true;
    }

    public bool Delete(string profileId)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // Refuses to delete when one profile or none remains, even for an unknown id, so the
            // list is not emptied this way.
            if (_profiles!.Count <= 1)
            {
                return false;
            }

            if (_profiles!.RemoveAll(profile => profile.Id == profileId) <= 0)
            {
                return false;
            }

            // If the deleted profile was the active one, the first remaining profile becomes
            // active.
            if (_store.Get(ActiveProfileKey) == profileId)
            {
                _store.Set(ActiveProfileKey, _profiles[0].Id);
            }

            SaveProfiles();
        }

        Changed?.Invoke();
        return true;
    }

    public IReadOnlyList<UserProfile> SyncFromRemote(IReadOnlyList<SyncProfileDto> remote)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var map = ProfileRemoteMap.Load(_store);
            var remoteIds = remote.Select(item => item.ProfileId).ToHashSet();

            // Removes each mapped local profile whose remote id is absent from the remote list,
            // together with its map entry. An empty remote list removes every mapped profile.
            // ToArray snapshots the entries because the map is modified inside the loop.
            foreach (var pair in map.Where(pair => !remoteIds.Contains(pair.Value)).ToArray())
            {
                map.Remove(pair.Key);
                _profiles!.RemoveAll(profile => profile.Id == pair.Key);
            }

            var now = _time.GetUtcNow();
            foreach (var item in remote)
            {
                // A reverse lookup in the map. When nothing matches, FirstOrDefault yields a
                // default pair whose Key is null, which leads to index -1.
                var localId = map.FirstOrDefault(pair => pair.Value == item.ProfileId).Key;
                int index = localId is null ? -1 : _profiles!.FindIndex(profile => profile.Id == localId);
                // The profile is already linked: fields are overwritten from the remote item,
                // keeping Id, CreatedAt and LastUsedAt. The remote name is copied as is, with no
                // "Perfil" fallback.
                if (index >= 0)
                {
                    _profiles![index] = _profiles[index] with
                    {
                        Name = item.Name,
                        Avatar = string.IsNullOrWhiteSpace(item.Avatar) ? "user" : item.Avatar,
                        AccentColor = string.IsNullOrWhiteSpace(item.AccentColor) ? "#6C63FF" : item.AccentColor,
                        IsGuest = item.IsGuest,
                        HasPin = item.HasPin,
                        IsKids = item.IsKids,
                        KidsMaxAge = item.KidsMaxAge,
                    };
                    continue;
                }

                // Second match: a local profile whose id equals the remote GUID in "N" form,
                // compared ignoring case, is updated and then linked in the map.
                var stableId = item.ProfileId.ToString("N");
                index = _profiles!.FindIndex(profile => profile.Id.Equals(stableId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    _profiles![index] = _profiles[index] with
                    {
                        Name = item.Name,
                        Avatar = string.IsNullOrWhiteSpace(item.Avatar) ? "user" : item.Avatar,
                        AccentColor = string.IsNullOrWhiteSpace(item.AccentColor) ? "#6C63FF" : item.AccentColor,
                        IsGuest = item.IsGuest,
                        HasPin = item.HasPin,
                        IsKids = item.IsKids,
                        KidsMaxAge = item.KidsMaxAge,
                    };
                    map[stableId] = item.ProfileId;
                    continue;
                }

                // Third match: an unmapped local profile whose name equals the remote name
                // ignoring case is adopted, so a local "Kids" picks up a remote "kids".
                var adopt = _profiles!.FirstOrDefault(profile =>
                    !map.ContainsKey(profile.Id) &&
                    profile.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));

                // Because of ??, a new profile is only constructed when no profile was adopted.
                var created = adopt ?? new UserProfile(
                    stableId,
                    string.IsNullOrWhiteSpace(item.Name) ? "Perfil" : item.Name,
                    string.IsNullOrWhiteSpace(item.Avatar) ? "user" : item.Avatar,
                    string.IsNullOrWhiteSpace(item.AccentColor) ? "#6C63FF" : item.AccentColor,
                    now,
                    now,
                    item.IsGuest,
                    item.HasPin,
                    item.IsKids,
                    item.KidsMaxAge);

                if (adopt is null)
                {
                    _profiles!.Add(created);
                    // Only a brand-new profile sets the full-pull flag to "1"; updates and
                    // adoptions leave it untouched.
                    _store.Set(FullPullRequestedKey, "1");
                }
                else
                {
                    var idx = _profiles!.IndexOf(adopt);
                    if (idx >= 0)
                    {
                        // An adopted profile keeps its local id, name, avatar, accent and guest
                        // flag, and takes only the PIN and kids settings from the remote item.
                        created = adopt with
                        {
                            HasPin = item.HasPin,
                            IsKids = item.IsKids,
                            KidsMaxAge = item.KidsMaxAge,
                        };
                        _profiles![idx] = created;
                    }
                }

                // The map is keyed by local id; for an adopted profile that is its existing id,
                // not stableId.
                map[created.Id] = item.ProfileId;
            }

            // When the remote list is non-empty, unmapped profiles named "Perfil 1" or "Perfil
            // principal" are dropped unless a remote profile has the same name. For example, a
            // seeded "default" profile disappears once real remote profiles arrive.
            if (remote.Count > 0)
            {
                var remoteNames = remote
                    .Select(item => item.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var stale in _profiles!.Where(profile =>
                             !map.ContainsKey(profile.Id) &&
                             !remoteNames.Contains(profile.Name) &&
                             IsPlaceholderProfileName(profile.Name)).ToArray())
                {
                    _profiles!.Remove(stale);
                }
            }

            // If nothing survives, a default profile is reseeded and made active.
            if (_profiles!.Count == 0)
            {
                _profiles.Add(new UserProfile("default", "Perfil 1", "user", "#6C63FF", now, now));
                _store.Set(ActiveProfileKey, "default");
            }
            else
            {
                var activeId = _store.Get(ActiveProfileKey);
                // The active id is reassigned when it points at a missing profile or at "default",
                // preferring the first mapped profile and otherwise the first profile in the list.
                if (!_profiles!.Any(profile => profile.Id == activeId) || activeId == "default")
                {
                    var preferred = _profiles.FirstOrDefault(profile => map.ContainsKey(profile.Id)) ?? _profiles[0];
                    _store.Set(ActiveProfileKey, preferred.Id);
                }
            }

            // The list and the map are both persisted before Changed fires; the returned snapshot
            // comes from Profiles, which takes the lock again.
            SaveProfiles();
            ProfileRemoteMap.Save(_store, map);
        }

        Changed?.Invoke();
        return Profiles;
    }

    private static bool IsPlaceholderProfileName(string name) =>
        name.Equals("Perfil 1", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Perfil principal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Skips EnsureLoaded and replaces the list directly, so any stored profiles are overwritten
    /// along with the remote map.
    /// </summary>
    public void ClearAll()
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            _profiles = [new UserProfile("default", "Perfil 1", "user", "#6C63FF", now, now)];
            _store.Set(ActiveProfileKey, "default");
            SaveProfiles();
            ProfileRemoteMap.Save(_store, new Dictionary<string, Guid>());
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Callers must already hold _gate. A missing or blank value, a JSON "null" or malformed JSON
    /// all give an empty list; only JsonException is caught.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_profiles is not null)
        {
            return;
        }

        try
        {
            var raw = _store.Get(ProfilesKey);
            _profiles = string.IsNullOrWhiteSpace(raw)
                ? []
                : JsonSerializer.Deserialize<List<UserProfile>>(raw) ?? [];
        }
        catch (JsonException)
        {
            _profiles = [];
        }

        // An empty result is seeded with "default", made active and saved immediately, so later
        // callers never see an empty list after loading.
        if (_profiles.Count == 0)
        {
            var now = _time.GetUtcNow();
            _profiles.Add(new UserProfile("default", "Perfil 1", "user", "#6C63FF", now, now));
            _store.Set(ActiveProfileKey, "default");
            SaveProfiles();
            return;
        }

        // If the stored active id matches no profile, the first profile becomes active; the store
        // is read once per profile checked.
        if (_profiles.All(profile => profile.Id != _store.Get(ActiveProfileKey)))
        {
            _store.Set(ActiveProfileKey, _profiles[0].Id);
        }
    }

    private void SaveProfiles()
    {
        _store.Set(ProfilesKey, JsonSerializer.Serialize(_profiles));
    }
}
