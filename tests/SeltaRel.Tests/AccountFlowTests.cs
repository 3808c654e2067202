/*
 * Drives the Blazor app through bUnit to cover getting in: sign-in on /activation, the splash
 * after a refused or unreachable account, demo mode, and revoking another device. Each test builds
 * its own context with Ui.Create, usually pointing SyncApiBaseUrl at a SyncStandIn server, and
 * opens a route with ctx.Open. It then acts through CSS selectors and the visible Spanish text,
 * and asserts on services taken with ctx.Get and on the current path from ctx.At. SignInAsync is
 * the shared step that fills both inputs and submits the form. Navigation that follows an
 * asynchronous boot is awaited with WaitForAssertion, bounded by Ui.Wait.
 */
using Bunit;
using Xunit;
using Microsoft.AspNetCore.Components;
using SeltaRel.Core.Services;
using SeltaRel.Shared;

namespace SeltaRel.Tests;

/// <summary>Getting in: the splash, sign-in on /activation, demo mode and the devices page.</summary>
public class AccountFlowTests
{
    [Fact]
    public async Task Activation_TypedCredentialsSignInAndTheLicenceRefusalIsShown()
    {
        // The server is disposed by await using when the test ends, after the UI context declared
        // below it has been disposed.
        await using var server = await SyncStandIn.StartAsync();
        await using var ctx = Ui.Create(options => options.SyncApiBaseUrl = server.Url);
        var cut = ctx.Open("/activation");
        await SignInAsync(cut, SyncStandIn.User, SyncStandIn.Password);
        cut.Find(".inline-message--error", "El proveedor no ha habilitado el contenido para esta cuenta.");
        // The account status is Active, so the credentials were accepted and the error comes from
        // the licence step. IsActivated staying false, with the path still /activation, shows that
        // signing in to the account alone does not open the app.
        Assert.Equal(AccountStatus.Active, ctx.Get<AccountSessionService>().GetState().Status);
        Assert.False(ctx.Get<SessionState>().IsActivated);
        Assert.Equal("/activation", ctx.At());
        // At the next start the splash sends the stored, refused account back here.
        ctx.Get<NavigationManager>().NavigateTo("/");
        // WaitForAssertion re-runs the check on each render until it passes or Ui.Wait runs out,
        // because the splash redirects only after its own asynchronous boot.
        cut.WaitForAssertion(() => Assert.Equal("/activation", ctx.At()), Ui.Wait);
    }

    // The account's own expiry stands in for the licence only while the provider has not refused it.
    [Fact]
    public async Task Activation_RefusedLicenceIsNotPassedWhenTheServerIsDownAtTheNextBoot()
    {
        // This is plain var, not await using, because the server is disposed partway through at
        // the call below to make it unreachable for the second boot.
        var server = await SyncStandIn.StartAsync();
        await using var ctx = Ui.Create(options => options.SyncApiBaseUrl = server.Url);
        var cut = ctx.Open("/activation");
        await SignInAsync(cut, SyncStandIn.User, SyncStandIn.Password);
        cut.Find(".inline-message--error", "El proveedor no ha habilitado el contenido para esta cuenta.");
        await server.DisposeAsync();
        // BootAsync is called on the service directly with forceRefresh, so no splash is rendered.
        // Any status other than Ready passes, because the test only pins that the refused licence
        // is not waived while the server is down.
        var boot = await ctx.Get<BootstrapService>().BootAsync(forceRefresh: true);
        Assert.NotEqual(BootStatus.Ready, boot.Status);
        Assert.False(ctx.Get<SessionState>().IsActivated);
    }

    [Fact]
    public async Task Activation_ShortInputWrongPasswordAndExpiredAccountAreRefused()
    {
        await using var server = await SyncStandIn.StartAsync();
        await using var ctx = Ui.Create(options => options.SyncApiBaseUrl = server.Url);
        var cut = ctx.Open("/activation");
        // "corta" has five characters, below the minimum of eight that the expected message names.
        await SignInAsync(cut, "ana", "corta");
        cut.Find(".inline-message--error", "Escribe tu usuario, correo o teléfono, y una contraseña de al menos 8 caracteres.");
        // The user name is right but the password is wrong, so the message carries the
        // INVALID_CREDENTIALS code.
        await SignInAsync(cut, "ana", "otra-clave-9");
        cut.Find(".inline-message--error", "Usuario o contraseña incorrectos. (código: INVALID_CREDENTIALS)");
        await SignInAsync(cut, "luis", "clave-luis");
        // The message goes on with the expiry date, so only its fixed start is matched here, and
        // the error code is checked in the markup on the next line.
        cut.Find(".inline-message--error", "La cuenta venció el");
        Assert.Contains("(código: ACCOUNT_EXPIRED)", cut.Markup);
        // None of the three refused attempts may leave an access token on the client.
        Assert.False(ctx.Get<SyncApiClient>().HasAccessToken);
    }

    // The splash's error panel: once the server answers again, "Reintentar" boots on; the demo button boots the demo.
    [Theory]
    [InlineData("Reintentar", "/activation")]
    [InlineData("Probar modo demostración", "/home")]
    public async Task Splash_ErrorPanelButtonsBootAgain(string button, string expected)
    {
        // The port is free, so nothing listens yet and the first boot from the splash fails.
        var url = $"http://127.0.0.1:{LoopbackServer.FreePort()}/";
        await using var ctx = Ui.Create(options => options.SyncApiBaseUrl = url);
        // A stored user name and access token give the splash a signed-in account to boot, so the
        // unreachable server leads to the error panel rather than straight to activation.
        ctx.Get<IAppSettings>().AccountUsername = "ana";
        ctx.Get<IKeyValueStore>().Set("seltarel.syncApi.accessToken", "token");
        var cut = ctx.Open("/");
        cut.Find(".error-panel", "No pudimos iniciar");
        // The server starts on the very URL the app already holds, so pressing a panel button
        // boots against a live server.
        await using var server = await SyncStandIn.StartAsync(url: url);
        await cut.ClickAsync(".error-panel__actions button", button);
        cut.WaitForAssertion(() => Assert.Equal(expected, ctx.At()), Ui.Wait);
    }

    [Fact]
    public async Task DemoMode_EnteredFromActivationAndLeftFromSettings()
    {
        // Demo mode needs no server, so the context is created without a sync URL.
        await using var ctx = Ui.Create();
        var cut = ctx.Open("/activation");
        await cut.ClickAsync("#demo-button", "Explorar en modo demo");
        cut.WaitForAssertion(() => Assert.Equal("/home", ctx.At()), Ui.Wait);
        Assert.True(ctx.Get<SessionState>().IsDemo);
        ctx.Get<NavigationManager>().NavigateTo("/settings");
        // Unticking the switch sends a change event with false, which leaves demo mode.
        cut.Find("label.switch-row", "Activar modo demostración").QuerySelector("input")!.Change(false);
        cut.WaitForAssertion(() => Assert.Equal("/activation", ctx.At()), Ui.Wait);
        Assert.False(ctx.Get<SessionState>().IsDemo);
        // Both the session flag and the stored DemoMode setting must be cleared, or the next start
        // would return to demo.
        Assert.False(ctx.Get<IAppSettings>().DemoMode);
    }

    [Fact]
    public async Task Devices_SignOutOfTheOtherDeviceRevokesIt()
    {
        await using var server = await SyncStandIn.StartAsync();
        // A second context signs in as the same user, so the account holds two devices: this one
        // and the one the test revokes.
        await using var other = Ui.Create(options => options.SyncApiBaseUrl = server.Url);
        Assert.True((await other.Get<AccountSessionService>().LoginAsync(SyncStandIn.User, SyncStandIn.Password)).Success);
        // The other device's id is kept to find its record on the server after the revocation.
        var otherId = await other.Get<SyncApiClient>().GetDeviceIdAsync();
        await using var ctx = await Ui.SignedInAsync(server);
        var cut = ctx.Open("/settings/devices");
        cut.Find(".device-list__item", "Este dispositivo");
        // The selector skips the item carrying the current-device badge, so the button pressed
        // belongs to the other device.
        await cut.ClickAsync(".device-list__item:not(:has(.device-list__badge--current)) button", "Cerrar sesión");
        await cut.ClickAsync(".confirm-dialog__actions button.btn--primary", "Cerrar sesión");
        cut.Find(".toast", "Sesión cerrada en");
        cut.Find(".device-list__badge", "Inactivo");
        // The server's endpoints read and write this state under the same Gate lock, so the test
        // takes it before reading the device record.
        lock (server.State.Gate)
            Assert.NotNull(server.State.Accounts[SyncStandIn.User].Devices[otherId].RevokedAt);
    }

    /// <summary>
    /// Find is given empty text, so only the selector picks the element. The form is submitted
    /// through cut.InvokeAsync so that the submit handler runs on the renderer's dispatcher.
    /// </summary>
    private static async Task SignInAsync(IRenderedComponent<Routes> cut, string username, string password)
    {
        cut.Find("#account-username", "").Input(username);
        cut.Find("#account-password", "").Input(password);
        await cut.InvokeAsync(() => cut.Find("form.code-form", "").SubmitAsync());
    }
}
