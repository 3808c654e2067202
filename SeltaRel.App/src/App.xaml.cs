/*
 * Hosts the app's single window and keeps background work going behind it: on start it uploads
 * pending crash reports and watches connectivity, and each created window starts a two-minute loop
 * that syncs and periodically checks for updates. Resuming after a long enough absence revalidates
 * the session and syncs under a 25-second timeout, with the semaphore letting only one
 * revalidation run at a time. Sync always goes through EnsureRemoteSyncAsync, so the profile
 * session is started before any sync. Destroying the window unsubscribes every handler and cancels
 * both token sources.
 */
using SeltaRel.Core.Services;
using SeltaRel.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace SeltaRel.App;

public partial class App : Application
{
    private readonly BootstrapService _bootstrap;
    private readonly AppLifecycleService _lifecycle;
    private readonly ProfileSessionClient _profileSession;
    private readonly SyncCoordinator _sync;
    private readonly AppUpdateService _updates;
    private readonly IAppUpdateInstaller _installer;
    private readonly IDeviceEnvironment _device;
    private readonly IAppSettings _settings;
    private readonly ILogger<App> _logger;
    /// <summary>
    /// Holds the timeout token of the current resume revalidation, replaced on each one and
    /// cancelled when the window is destroyed.
    /// </summary>
    private CancellationTokenSource? _resumeCts;
    /// <summary>
    /// Holds the sync loop's token; while it is null, connectivity events are ignored.
    /// </summary>
    private CancellationTokenSource? _syncLoopCts;
    /// <summary>
    /// Set while an install runs, so a later loop tick does not start a second one.
    /// </summary>
    private bool _updating;
    private readonly SemaphoreSlim _revalidationGate = new(1, 1);
    private DateTimeOffset _deactivatedAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastUpdateCheck = DateTimeOffset.MinValue;

    public App(
        BootstrapService bootstrap,
        AppLifecycleService lifecycle,
        ProfileSessionClient profileSession,
        SyncCoordinator sync,
        AppUpdateService updates,
        IAppUpdateInstaller installer,
        IDeviceEnvironment device,
        IAppSettings settings,
        SeltaRelOptions options,
        ILogger<App> logger)
    {
        InitializeComponent();
        UserAppTheme = AppTheme.Dark;
        _bootstrap = bootstrap;
        _lifecycle = lifecycle;
        _profileSession = profileSession;
        _sync = sync;
        _updates = updates;
        _installer = installer;
        _device = device;
        _settings = settings;
        _logger = logger;
        // Starts the update clock at construction, so no update check happens in the first 15
        // minutes.
        _lastUpdateCheck = DateTimeOffset.UtcNow;
        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        Services.AppCrashReporting.UploadPendingInBackground(options.SyncApiBaseUrl);
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage()) { Title = "RaltaTec" };
        window.Resumed += OnWindowResumed;
        window.Deactivated += OnWindowDeactivated;
        window.Destroying += OnWindowDestroying;
        // The loop is started without being awaited; it ends only when this token is cancelled on
        // Destroying.
        _syncLoopCts = new CancellationTokenSource();
        _ = RunSyncLoopAsync(_syncLoopCts.Token);

        // En escritorio se usa una PROPORCIÓN fija del área útil con mínimos
        // y máximos seguros, para que arranque grande pero siempre contenida.
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop)
        {
            var display = DeviceDisplay.Current.MainDisplayInfo;
            // A density of zero or less would divide by zero below, so 1 is used instead.
            var density = display.Density <= 0 ? 1 : display.Density;
            var widthDip = display.Width / density;
            var heightDip = display.Height / density;
            // Example: a 1920x1080 display at density 1.5 is 1280x720 DIP, giving 1203.2 wide
            // (1280 × 0.94) and 648 high; at density 1, 1804.8 is capped to 1440 and 972 to 900.
            window.Width = Math.Min(1440, Math.Max(960, widthDip * 0.94));
            window.Height = Math.Min(900, Math.Max(600, heightDip * 0.90));
            // The minimums never exceed the display itself, so a screen smaller than 960x600 still
            // fits the window.
            window.MinimumWidth = Math.Min(960, widthDip);
            window.MinimumHeight = Math.Min(600, heightDip); 
        }
        
        return window;
    }

    private void OnWindowResumed(object? sender, EventArgs e) => _ = HandleWindowResumedAsync();

    private void OnWindowDeactivated(object? sender, EventArgs e) => _deactivatedAt = DateTimeOffset.Now;

    private async Task HandleWindowResumedAsync()
    {
        // If no deactivation was recorded, the absence counts as unlimited and revalidation runs;
        // the stamp is then cleared so the next resume needs a new deactivation.
        var deactivatedFor = _deactivatedAt == DateTimeOffset.MinValue
            ? TimeSpan.MaxValue
            : DateTimeOffset.Now - _deactivatedAt;
        _deactivatedAt = DateTimeOffset.MinValue;
        _lifecycle.NotifyResumed();
        // El alt-tab rápido entre dos apps también activa el evento "Resumed".
        // Sólo tras una ausencia notable la autorización debe volver a comprobarse.
        if (deactivatedFor < TimeSpan.FromSeconds(90))
        {
            return;
        }
        // Sólo una revalidación a la vez; un fallo o una espera excesiva
        // se registran y no cierran la app.
        if (!await _revalidationGate.WaitAsync(0))
        {
            return;
        }
        try
        {
            _resumeCts?.Cancel();
            _resumeCts?.Dispose();
            // The single 25-second budget covers both revalidation and the sync after it.
            _resumeCts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var result = await _bootstrap.RevalidateAsync(_resumeCts.Token);
            await EnsureRemoteSyncAsync(_resumeCts.Token);
            // NeedsLogin is only logged here; nothing in this method asks for a new code.
            if (result.Status == BootStatus.NeedsLogin)
            {
                _logger.LogInformation(
                    "La revalidación al volver al primer plano requiere un código nuevo");
            }
        }
        catch (OperationCanceledException)
        {
            // The 25-second timeout ends up here too, as a cancellation.
            _logger.LogDebug("La revalidación al volver al primer plano tardó demasiado");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo revalidar el código al volver al primer plano");
        }
        finally
        {
            _revalidationGate.Release();
        }
    }

    private void OnWindowDestroying(object? sender, EventArgs e)
    {
        Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
        if (sender is Window window)
        {
            window.Resumed -= OnWindowResumed;
            window.Deactivated -= OnWindowDeactivated;
            window.Destroying -= OnWindowDestroying;
        }
        _syncLoopCts?.Cancel();
        _syncLoopCts?.Dispose();
        _syncLoopCts = null;
        _resumeCts?.Cancel();
        _resumeCts?.Dispose();
        _resumeCts = null;
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // Reacts only when internet access is reported and a window's sync loop is running.
        if (e.NetworkAccess != NetworkAccess.Internet || _syncLoopCts is null)
        {
            return;
        }
        _ = HandleConnectivityChangedAsync();
    }

    private async Task HandleConnectivityChangedAsync()
    {
        // Checked again because the window may have been destroyed before this runs.
        if (_syncLoopCts is null)
        {
            return;
        }
        try
        {
            await EnsureRemoteSyncAsync(_syncLoopCts.Token);
        }
        catch (OperationCanceledException) when (_syncLoopCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "La sincronización al recuperar conectividad no pudo completarse");
        }
    }

    private async Task RunSyncLoopAsync(CancellationToken ct)
    {
        try
        {
            // PeriodicTimer's first tick comes after two minutes, not at once.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(2));
            // Cancellation makes this wait throw, which the outer catch absorbs to end the loop.
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    await EnsureRemoteSyncAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Sync is best-effort; the network may be down temporarily.
                    _logger.LogDebug(ex, "La sincronización periódica no pudo completarse");
                }
                // Comprueba si hay actualización, como mucho cada 15 minutos de ejecución.
                if (DateTimeOffset.UtcNow - _lastUpdateCheck >= TimeSpan.FromMinutes(15))
                {
                    // Stamped before the check, so a failed check also waits another 15 minutes.
                    _lastUpdateCheck = DateTimeOffset.UtcNow;
                    try
                    {
                        await CheckForAppUpdateAsync(ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "No se pudo comprobar la actualización");
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task CheckForAppUpdateAsync(CancellationToken ct)
    {
        if (_updating || !_installer.IsSupported)
        {
            return;
        }
        var info = await _updates.CheckAsync(
            _device.PlatformName, _device.AppVersion, forceRefresh: true, ct);
        // A missing result, no newer release or an empty download URL all leave the app as it is.
        if (info is null || !info.HasUpdate || string.IsNullOrWhiteSpace(info.Release.DownloadUrl))
        {
            return;
        }
        // An optional release whose version matches the ignored one (case-insensitive) is skipped;
        // a required release is installed regardless.
        if (!info.IsRequired &&
            string.Equals(_settings.IgnoredUpdateVersion, info.Release.Version, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _updating = true;
        try
        {
            await _installer.DownloadAndInstallAsync(info.Release.DownloadUrl, info.Release.Version, null, ct);
        }
        finally
        {
            // Cleared in finally so a failed install does not block later checks.
            _updating = false;
        }
    }

    private async Task EnsureRemoteSyncAsync(CancellationToken ct)
    {
        // The session for the active profile is started before the sync, and both take the same
        // token, so cancellation stops either step.
        await _profileSession.StartForActiveProfileAsync(ct);
        await _sync.SyncNowAsync(ct, false);
    }
}
