/*
 * Code-behind for a sign-in page that offers two ways in: a username and password form, or, on a
 * TV with a configured sync service, a QR device link that another device approves. Both paths end
 * the same way. After a successful login the page forces a fresh bootstrap and, by its status,
 * goes to home, goes to the update page, or shows an inline error. QR work is guarded by
 * `_qrGeneration`: starting a code, switching to credentials, completing a link or disposing the
 * page bumps it, and any start or poll loop that then sees a different value stops. One shared
 * cancellation source ends pending calls when the page is disposed.
 */
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Layout;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Sign-in screen. Authenticates the account with credentials or a QR device link.
/// </summary>
[Layout(typeof(BlankLayout))]
[Route("/activation")]
public partial class Activation : IDisposable
{
    /// <summary>
    /// A query value of "1" or "true" turns on account-change mode through IsChanging, the same as
    /// the `_changing` flag that StartChangeAsync sets.
    /// </summary>
    [SupplyParameterFromQuery(Name = "change")]
    public string? Change { get; set; }

    [Inject] private InteropService Interop { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDeviceEnvironment Device { get; set; } = default!;
    [Inject] private IAppSettings Settings { get; set; } = default!;
    [Inject] private ProfileSessionClient ProfileSessions { get; set; } = default!;
    [Inject] private UserProfileService Profiles { get; set; } = default!;
    [Inject] private SyncApiClient Sync { get; set; } = default!;
    [Inject] private AccountSessionService Accounts { get; set; } = default!;
    [Inject] private BootstrapService Bootstrap { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;

    /// <summary>
    /// Every network call, delay and poll loop uses this token. Dispose cancels it and then
    /// disposes it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private bool _busy, _obscure = true;
    private bool _changing, _credentialFocused;
    /// <summary>
    /// `_message` is assigned null! to mean "no message". The field is used as nullable despite its
    /// declared type.
    /// </summary>
    private string _username = string.Empty, _password = string.Empty, _message = null!;
    private bool _messageIsError = true;
    private DeviceLinkLoginStart? _qr;
    private string? _qrError;
    private string? _qrMessage;
    private bool _qrExpired, _qrStarting, _showCredentialForm;
    /// <summary>
    /// Each QR attempt increments this counter and keeps the value. Any later increment makes that
    /// attempt's continuations and its poll loop return without changing the screen.
    /// </summary>
    private int _qrGeneration;
    /// <summary>
    /// Copied from the link start. The poll loop's local expiry check and QrCountdown both read it.
    /// </summary>
    private DateTimeOffset _qrExpiresAt;
    private string? _qrRenderedUrl;
    private bool IsChanging => _changing || Change is "1" or "true";

    /// <summary>
    /// True only on a TV while a credential input has focus. OnCredentialBlur clears it after a
    /// short delay.
    /// </summary>
    private bool IsEditingCredentials => _credentialFocused && Device.IsTv;
    private bool IsAndroidTv => Device.IsTv
        && string.Equals(Device.PlatformName, "Android TV", StringComparison.Ordinal);
    /// <summary>
    /// The QR path is offered only on a TV with a base URL, and only until the user asks for the
    /// credential form. StartQrAsync returns at once when this is false.
    /// </summary>
    private bool UseQrLogin => Device.IsTv && Sync.HasBaseUrl && !_showCredentialForm;

    private string QrAddress
        => _qr is null ? string.Empty : Uri.TryCreate(_qr.VerificationUrl, UriKind.Absolute, out var uri)
            ? uri.Host + uri.AbsolutePath : _qr.VerificationUrl;

    private string QrCountdown
    {
        get
        {
            var remaining = _qrExpiresAt - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) return "0:00";
            // TotalMinutes is truncated and Seconds is padded. For example, 125.4 s left gives 2
            // minutes and 5 seconds, shown as "2:05".
            return $"{(int)remaining.TotalMinutes}:{remaining.Seconds:00}";
        }
    }

    /// <summary>
    /// The username length is checked after trimming, so "  ab " fails with 2 characters. The
    /// password length counts the raw characters.
    /// </summary>
    private bool CanSubmit => Sync.HasBaseUrl && _username.Trim().Length >= 3 && _password.Length >= 8;
    private string AccountLabel => Session.Account?.DisplayName ?? Session.Account?.Username ?? "tu cuenta";
    private string? ExpiryLabel => FormatDate(Session.AccountExpiresAt);

    private string Eyebrow => IsChanging ? "Cambiar de cuenta" : "Acceso";

    /// <summary>
    /// An Expired or Rejected account status takes priority over change mode. AsideHeading and
    /// AsideText use the same priority.
    /// </summary>
    private string PageHeading => Session.Account?.Status switch
    {
        AccountStatus.Expired => "Renueva tu acceso",
        AccountStatus.Rejected => "Vuelve a iniciar sesión",
        _ => IsChanging ? "Cambiar de cuenta" : "Inicia sesión"
    };

    private string AsideHeading => Session.Account?.Status switch
    {
        AccountStatus.Expired => "Tu cuenta venció. Renueva y vuelve a entrar.",
        AccountStatus.Rejected => "La sesión ya no es válida.",
        _ => IsChanging ? "Cambia la cuenta de este dispositivo." : "Tu cuenta, en todos tus dispositivos",
    };

    private string AsideText => Session.Account?.Status switch
    {
        AccountStatus.Expired =>
            "La vigencia se controla por cuenta. Cuando tu distribuidor la renueve, entra de nuevo " +
            "con tus credenciales.",
        AccountStatus.Rejected =>
            "Si crees que se trata de un error, contacta con tu distribuidor antes de volver a intentarlo.",
        _ when IsChanging =>
            "Introduce las credenciales de otra cuenta. Los perfiles y las cachés locales se limpian " +
            "para no mezclar datos.",
        _ =>
            "Entra con tu usuario, correo o teléfono y la contraseña de tu cuenta. Después podrás elegir " +
            "entre todos tus perfiles."
    };

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Interop setup runs once, after the first render, when the page's DOM is in place.
        if (firstRender)
        {
            await Interop.EnableTvNavigationAsync(Device.IsTv, IsAndroidTv);
            await Interop.EnableKeyboardAvoidanceAsync(".activation-screen");
            // StartQrAsync is not awaited here, so the first render returns at once. The method
            // catches its own failures. It is skipped when a session is already ready.
            if (Device.IsTv && Sync.HasBaseUrl && !Session.IsReady) StartQrAsync();
        }

        // The QR is drawn once per distinct URL. Resetting `_qrRenderedUrl` to null elsewhere
        // forces the next render to draw it again.
        if (_qr is not null && _qr.VerificationUrl != _qrRenderedUrl)
        {
            _qrRenderedUrl = _qr.VerificationUrl;
            await Interop.RenderQrCodeAsync("#activation-qr", _qr.VerificationUrl, _cts.Token);
        }
    }

    /// <summary>
    /// Dispose removes this subscription.
    /// </summary>
    protected override void OnInitialized() => Session.Changed += OnSessionChanged;

    private void OnUsernameInput(ChangeEventArgs args)
    {
        // The username is trimmed as it is typed. The password is kept exactly as entered.
        _username = args.Value?.ToString()?.Trim() ?? string.Empty;
        _message = null!;
    }

    private void OnPasswordInput(ChangeEventArgs args)
    {
        _password = args.Value?.ToString() ?? string.Empty;
        _message = null!;
    }

    private async Task OnUsernameKeyDown(KeyboardEventArgs args)
    {
        // Enter in the username field moves focus to the password field. Only Enter in the
        // password field submits.
        if (args.Key is "Enter" or "NumpadEnter") await Interop.FocusAsync("#account-password");
    }

    private async Task OnPasswordKeyDown(KeyboardEventArgs args)
    {
        if (args.Key is "Enter" or "NumpadEnter") await SubmitAsync();
    }

    private void OnCredentialFocus(FocusEventArgs _) => _credentialFocused = true;
    private async Task OnCredentialBlur(FocusEventArgs _)
    {
        // The flag is cleared 150 ms after blur. StateHasChanged goes through InvokeAsync because
        // this continuation runs after the event's own render.
        await Task.Delay(150);
        _credentialFocused = false; await InvokeAsync(StateHasChanged);
    }

    private void ToggleObscure() => _obscure = !_obscure;

    private async Task StartChangeAsync()
    {
        // The current account is logged out before any local state is reset. The forced boot then
        // runs without an account.
        await Accounts.LogoutAsync(_cts.Token);
        _changing = true;
        _username = string.Empty;
        _password = string.Empty;
        _message = null!;
        // The password field starts unmasked in change mode.
        _obscure = false;
        _showCredentialForm = false;
        _qr = null;
        _qrRenderedUrl = null;
        _qrError = null;
        _qrMessage = null;
        _qrExpired = false;

        // On a TV with a base URL, a new QR code is requested once the forced boot finishes.
        await Bootstrap.BootAsync(forceRefresh: true, _cts.Token);
        if (Device.IsTv && Sync.HasBaseUrl) await StartQrAsync();
    }

    private async Task SubmitAsync()
    {
        // `_busy` blocks a second submit, whether it comes from the Enter key or the button, while
        // one is in flight.
        if (_busy) return;
        if (!CanSubmit)
        {
            // The hint depends on the cause: missing or short input, or an installation with no
            // account service configured.
            _message = Sync.HasBaseUrl
                ? "Escribe tu usuario, correo o teléfono, y una contraseña de al menos 8 caracteres."
                : "Esta instalación no tiene configurado el servicio de cuentas. Pide asistencia a tu distribuidor.";
            _messageIsError = true;
            return;
        }

        _busy = true;
        _message = null!;
        _messageIsError = false;
        try
        {
            // When `_cts` is cancelled, the login is abandoned silently by the empty
            // OperationCanceledException handler below.
            var result = await Accounts.LoginAsync(_username, _password, ct: _cts.Token);

            if (!result.Success)
            {
                // Show the technical error code next to the (Spanish) server message so the user can
                // report it and support can pinpoint the exact failure.
                var errorCode = string.IsNullOrWhiteSpace(result.ErrorCode)
                    ? "LOGIN_FAILED"
                    : result.ErrorCode.ToUpperInvariant();
                _message = (result.Message ?? "No se pudo iniciar sesión.") + " (código: " + errorCode + ")";
                _messageIsError = true;
                return;
            }

            // The password is cleared only on success. On failure it stays, so the user can retry.
            _password = string.Empty;
            _message = result.ExpiresAt is { } expires
                ? $"Sesión iniciada. La cuenta vence el {FormatDate(expires)}."
                : "Sesión iniciada correctamente.";
            _messageIsError = false;

            // Routing depends on the boot status. Ready shows a toast and goes home.
            // UpdateRequired goes to the update page. Error and NeedsLogin keep the user here with
            // the boot's message or a fallback.
            var boot = await Bootstrap.BootAsync(forceRefresh: true, _cts.Token);
            switch (boot.Status)
            {
                case BootStatus.Ready:
                    Toasts.Success("Bienvenido a JadaTv.");
                    Nav.NavigateTo("/home");
                    break;
                case BootStatus.UpdateRequired:
                    Nav.NavigateTo("/update");
                    break;
                case BootStatus.Error:
                    _message = boot.ErrorMessage
                        ?? "La cuenta entró, pero el contenido aún no está disponible.";
                    _messageIsError = true;
                    break;
                case BootStatus.NeedsLogin:
                    _message = boot.ErrorMessage
                        ?? "La cuenta entró, pero no se pudo comprobar el contenido.";
                    _messageIsError = true;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure shows the exception message after a fixed prefix.
            _message = "No se pudo iniciar sesión: " + ex.Message;
            _messageIsError = true;
        }
        finally { _busy = false; }
    }

    private async Task StartQrAsync()
    {
        // A start already in progress, or a state where QR login is not offered, makes this call
        // return without doing anything.
        if (_qrStarting || !UseQrLogin) return;
        _qrStarting = true;
        // This attempt owns generation `generation`. Every later check compares against it.
        var generation = ++_qrGeneration;
        // The old code is kept so it can be cancelled on the server after the screen is cleared.
        var previous = _qr;
        _qr = null;
        _qrRenderedUrl = null;
        _qrError = null;
        _qrMessage = null;
        _qrExpired = false;
        try
        {
            // The cleared state is rendered before the network calls.
            await SafeStateChangedAsync();
            if (previous is not null)
                await Accounts.CancelDeviceLinkAsync(previous.DeviceCode, _cts.Token);
            var result = await Accounts.StartDeviceLinkAsync(_cts.Token);
            // If a later start, a switch to credentials or Dispose bumped the counter during the
            // await, this result is dropped.
            if (generation != _qrGeneration) return;
            if (result.Start is null)
            {
                _qrError = result.Error ?? "No se pudo generar el código de vinculación.";
                return;
            }
            _qr = result.Start;
            _qrExpiresAt = result.Start.ExpiresAt;
            _qrMessage = null;
            await SafeStateChangedAsync();
            // The poll loop is not awaited. It runs until it is superseded, expires, gets an
            // approval or is cancelled.
            _ = PollQrAsync(generation, result.Start);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Other failures are shown in the QR error slot. A cancellation caused by `_cts` is
            // ignored.
            _qrError = "No se pudo generar el código: " + ex.Message;
        }
        finally
        {
            _qrStarting = false;
            // Only the attempt that is still current re-renders, so a superseded start leaves the
            // newer state alone.
            if (generation == _qrGeneration) await SafeStateChangedAsync();
        }
    }

    private async Task PollQrAsync(int generation, DeviceLinkLoginStart start)
    {
        // The interval is at least 2 s. For example, an IntervalSeconds of 0 gives 2 s, and 5
        // gives 5 s.
        var interval = TimeSpan.FromSeconds(Math.Max(2, start.IntervalSeconds));
        // The first poll happens on the first one-second tick.
        var nextPoll = DateTimeOffset.UtcNow;
        while (!_cts.IsCancellationRequested && generation == _qrGeneration)
        {
            // The loop ticks every second so the countdown re-renders each second, but the server
            // is polled only once nextPoll passes. With a 5 s interval, polls go out at about 1 s,
            // 6 s and 11 s.
            try { await Task.Delay(TimeSpan.FromSeconds(1), _cts.Token); }
            catch (OperationCanceledException) { break; }
            if (generation != _qrGeneration) return;

            // Local expiry is checked before asking the server. Once it is reached, the loop stops
            // without a final poll.
            if (DateTimeOffset.UtcNow >= _qrExpiresAt)
            {
                _qrExpired = true;
                _qrMessage = null;
                await SafeStateChangedAsync();
                return;
            }

            if (DateTimeOffset.UtcNow >= nextPoll)
            {
                // nextPoll is set before the request, so the interval counts from the start of the
                // request.
                nextPoll = DateTimeOffset.UtcNow + interval;
                DeviceLinkLoginPoll poll;
                try { poll = await Accounts.PollDeviceLinkAsync(start.DeviceCode, _cts.Token); }
                catch (OperationCanceledException) { break; }
                if (generation != _qrGeneration) return;

                switch (poll.Status)
                {
                    case DeviceLinkLoginStatus.Approved:
                        // An Approved result is treated as carrying Login.
                        await CompleteQrLoginAsync(poll.Login!);
                        return;
                    case DeviceLinkLoginStatus.Expired:
                        _qrExpired = true;
                        _qrMessage = poll.Message;
                        await SafeStateChangedAsync();
                        return;
                    case DeviceLinkLoginStatus.Error:
                        // An Error keeps the loop polling and shows the server's message. Any
                        // other status clears the message.
                        _qrMessage = poll.Message;
                        break;
                    default:
                        _qrMessage = null;
                        break;
                }
            }

            // This re-render on every tick keeps QrCountdown current.
            await SafeStateChangedAsync();
        }
    }

    private async Task CompleteQrLoginAsync(AccountLoginResult login)
    {
        // Bumping the counter stops this loop and any other loop, so the login completes only
        // once.
        _qrGeneration++;
        if (!login.Success)
        {
            _qrError = login.Message ?? "No se pudo completar la vinculación.";
            await SafeStateChangedAsync();
            return;
        }

        // The form's password is cleared here as well, so no credential is left over from the
        // other path.
        _password = string.Empty;
        _message = login.ExpiresAt is { } expires
            ? $"TV vinculada. La cuenta vence el {FormatDate(expires)}."
            : "TV vinculada correctamente.";
        _messageIsError = false;
        try
        {
            var boot = await Bootstrap.BootAsync(forceRefresh: true, _cts.Token);
            switch (boot.Status)
            {
                case BootStatus.Ready:
                    Toasts.Success("Bienvenido a JadaTv.");
                    Nav.NavigateTo("/home");
                    break;
                case BootStatus.UpdateRequired:
                    Nav.NavigateTo("/update");
                    break;
                case BootStatus.Error:
                    _message = boot.ErrorMessage
                        ?? "La cuenta entró, pero el contenido aún no está disponible.";
                    _messageIsError = true;
                    // The boot error is moved into the QR slot, replacing the code.
                    ShowQrBootError();
                    break;
                case BootStatus.NeedsLogin:
                    _message = boot.ErrorMessage
                        ?? "La cuenta entró, pero no se pudo comprobar el contenido.";
                    _messageIsError = true;
                    ShowQrBootError();
                    break;
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _message = "La TV se vinculó, pero no se pudo abrir el catálogo: " + ex.Message;
            _messageIsError = true;
            ShowQrBootError();
        }
        await SafeStateChangedAsync();
    }

    private void ShowQrBootError()
    {
        // The code is hidden and the message already set in `_message` is shown as the QR error.
        // `_qrRenderedUrl` is reset so a later code gets drawn.
        _qr = null;
        _qrRenderedUrl = null;
        _qrError = _message;
        _qrMessage = null;
        _qrExpired = false;
    }

    private async Task UseCredentialsAsync()
    {
        // The device code is read before `_qr` is cleared, so it can be cancelled on the server.
        // The generation bump stops the running poll loop.
        var previousDeviceCode = _qr?.DeviceCode;
        _showCredentialForm = true;
        _qrGeneration++;
        _qr = null;
        _qrRenderedUrl = null;
        _qrError = null;
        _qrMessage = null;
        _qrExpired = false;
        if (previousDeviceCode is not null)
        {
            // Only cancellation is caught. Any other failure from the cancel call propagates to
            // the caller.
            try { await Accounts.CancelDeviceLinkAsync(previousDeviceCode, _cts.Token); }
            catch (OperationCanceledException) { }
        }
        await SafeStateChangedAsync();

        try
        {
            // The 80 ms wait gives the re-rendered credential form time to appear before focus
            // targets its username input.
            await Task.Delay(80, _cts.Token);
            await Interop.FocusAsync("#account-username", _cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Both credential fields and the message are cleared before a new code is requested.
    /// </summary>
    private async Task ShowQrAsync()
    {
        _showCredentialForm = false;
        _username = string.Empty;
        _password = string.Empty;
        _message = null!;
        await StartQrAsync();
    }

    private async Task SafeStateChangedAsync()
    {
        // The background loops can land here after the page is disposed, so disposal and renderer
        // exceptions are swallowed.
        try { await InvokeAsync(StateHasChanged); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private async Task StartDemoAsync()
    {
        // Demo mode sets both flags, runs a forced boot and goes home whatever the boot status.
        if (_busy) return;
        Settings.DemoMode = true;
        Settings.DemoLicenseValid = true;
        await Bootstrap.BootAsync(forceRefresh: true, _cts.Token);
        Toasts.Success("Modo demostración activado.");
        Nav.NavigateTo("/home");
    }

    /// <summary>
    /// A null value stays null, so ExpiryLabel is null when no expiry is known.
    /// </summary>
    private static string? FormatDate(DateTimeOffset? value) => value is { } d ? TimeDisplay.DateAndClock(d) : null;
    private void OnSessionChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Steps run in order. The event is unsubscribed and the generation is bumped so the loops
        // stop. The pending code is cancelled with CancellationToken.None, because `_cts` is
        // cancelled next. Finally keyboard avoidance is released without waiting.
        Session.Changed -= OnSessionChanged;
        _qrGeneration++;
        var deviceCode = _qr?.DeviceCode;
        if (deviceCode is not null)
            _ = Accounts.CancelDeviceLinkAsync(deviceCode, CancellationToken.None);
        _cts.Cancel();
        _cts.Dispose();
        _ = Interop.DisableKeyboardAvoidanceAsync();
    }
}
