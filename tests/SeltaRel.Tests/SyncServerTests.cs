/*
 * Each test starts a SyncStandIn server and signs one or two fresh installations into the same
 * account through SignedInDeviceAsync. It then drives the Core services against that server,
 * checking the one-connection limit, the outbox push on one device and the pull on the other, and
 * the sports endpoints. The devices share nothing but the server, so whatever the second device
 * sees must have gone through it. Because disposal with await using runs in reverse order, the
 * devices are disposed before the server they talk to.
 */
using Bunit;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>
/// The program's own Core services on two devices against the sync-server stand-in, with eva's
/// account (one connection, profiles Principal and Invitados).
/// </summary>
public sealed class SyncServerTests
{
    [Fact]
    public async Task ConnectionLimit_RefusesASecondProfileSession()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var first = await SignedInDeviceAsync(server);
        await using var second = await SignedInDeviceAsync(server);
        var profiles = second.Get<UserProfileService>();
        // The second device switches to Invitados, so the two sessions are for different profiles.
        // The refusal checked below still carries the account-wide code and a limit of 1.
        Assert.True(profiles.Activate(profiles.Profiles.Single(profile => profile.Name == "Invitados").Id));

        var opened = await first.Get<ProfileSessionClient>().StartForActiveProfileAsync();
        // The session is bound to the installation that opened it: its DeviceId must equal the id
        // SyncApiClient reports for the first device.
        Assert.Equal(await first.Get<SyncApiClient>().GetDeviceIdAsync(), opened.DeviceId);

        // The refusal surfaces as ProfileSessionInUseException rather than as a result value, and
        // the test reads its Code and Limit.
        var refused = await Assert.ThrowsAsync<ProfileSessionInUseException>(
            () => second.Get<ProfileSessionClient>().StartForActiveProfileAsync());
        Assert.Equal("account_connection_limit", refused.Code);
        Assert.Equal(1, refused.Limit);

        // Once the first device closes its session, the connection is free again.
        await first.Get<ProfileSessionClient>().StopAsync();
        // Starting the same call again succeeds only after StopAsync, and the new session now
        // belongs to the second device.
        var reopened = await second.Get<ProfileSessionClient>().StartForActiveProfileAsync();
        Assert.Equal(await second.Get<SyncApiClient>().GetDeviceIdAsync(), reopened.DeviceId);
    }

    [Fact]
    public async Task BackgroundSync_ProfileAndFavouriteMadeOnOneDeviceArriveOnTheOther()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var first = await SignedInDeviceAsync(server);
        await using var second = await SignedInDeviceAsync(server);

        // A profile made locally reaches the server on the next sync.
        first.Get<UserProfileService>().Create("Cocina");
        var item = new MediaItem { Id = "pelicula-1", Title = "Película de prueba", Kind = ContentKind.Movie };
        // On a fresh device the toggle must report true. Together with the profile created above,
        // it leaves queued entries in the outbox, which the next line checks.
        Assert.True(await first.Get<FavoritesService>().ToggleAsync(item));
        Assert.NotEmpty(first.Get<SyncOutboxService>().Items);
        // A positive Pushed count followed by an empty outbox shows the queued changes were sent
        // and then dropped from the queue.
        var pushed = await first.Get<SyncCoordinator>().SyncNowAsync();
        Assert.True(pushed.Pushed > 0);
        Assert.Empty(first.Get<SyncOutboxService>().Items);

        // The other device's pull brings both back.
        await second.Get<SyncCoordinator>().SyncNowAsync();
        Assert.Contains(second.Get<UserProfileService>().Profiles, profile => profile.Name == "Cocina");
        Assert.Contains(await second.Get<FavoritesService>().GetAllAsync(), favourite => favourite.Id == "pelicula-1");
    }

    [Fact]
    public async Task SportsAgendaAndStandings_ComeFromTheServer()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var device = await SignedInDeviceAsync(server);

        var today = await device.Get<SportsEventsService>().GetMatchesAsync(0);
        // Assert.Single with a predicate requires exactly one live match among the returned
        // matches, and returns that match so its title and score can be checked.
        var match = Assert.Single(today.Matches, item => item.IsLive);
        Assert.Equal("Locales vs Visitantes", match.Title);
        Assert.Equal(1, match.HomeScore);

        var api = device.Get<SyncApiClient>();
        // The standings are read straight through SyncApiClient: exactly one league, whose key is
        // then used to fetch its single group's rows.
        Assert.Equal("liga-prueba", Assert.Single(await api.GetSportsStandingsLeaguesAsync()).Key);
        var table = await api.GetSportsStandingsAsync("liga-prueba");
        Assert.NotNull(table);
        Assert.Contains(Assert.Single(table.Groups).Rows, row => row.Team == "Locales");
    }

    /// <summary>One installation of the program (its own data folder and device id) signed in to eva's account.</summary>
    private static async Task<BunitContext> SignedInDeviceAsync(SyncStandIn server)
    {
        // The client's base URL is set to this server's Url, so every call from this device
        // reaches the server started by the test.
        var device = Ui.Create(options => options.SyncApiBaseUrl = server.Url);
        var login = await device.Get<AccountSessionService>().LoginAsync("eva", "clave-eva");
        // On a failed login, login.Message becomes the assertion's failure text.
        Assert.True(login.Success, login.Message);
        return device;
    }
}
