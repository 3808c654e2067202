/*
 * Renders a navigation rail whose "more" panel is tracked by _moreOpen and offers switching the
 * active profile. On initialization it subscribes to profile, rail and location change events,
 * each re-rendering through InvokeAsync, and Dispose unsubscribes them. Navigating closes the
 * panel, and on TV devices opening it moves focus into it.
 */
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace SeltaRel.Shared.Layout;

public partial class NavRail : ComponentBase, IDisposable
{
    private bool _moreOpen;
    /// <summary>
    /// Blocks overlapping switch requests; the finally block resets it even when the switch throws.
    /// </summary>
    private bool _switchingProfile;

    private string ProfileInitial
    {
        get
        {
            var name = Profiles.ActiveProfile.Name?.Trim();
            // A null, empty or whitespace-only name yields "?"; " ana" trims to "ana" and gives
            // "A".
            return string.IsNullOrEmpty(name) ? "?" : char.ToUpperInvariant(name[0]).ToString();
        }
    }

    private async Task OpenProfilesAsync()
    {
        _moreOpen = true;
        if (Device.IsTv) await FocusMoreAsync();
    }

    protected override void OnInitialized()
    {
        Profiles.Changed += OnProfilesChanged;
        NavigationRail.Changed += OnNavigationRailChanged;
        Nav.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// Events may be raised off the renderer's context, so re-rendering is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnProfilesChanged() => _ = InvokeAsync(StateHasChanged);

    private void OnNavigationRailChanged() => _ = InvokeAsync(StateHasChanged);

    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
        => _ = InvokeAsync(() =>
        {
            _moreOpen = false;
            StateHasChanged();
        });

    private void ToggleMore()
    {
        _moreOpen = !_moreOpen;
        if (_moreOpen && Device.IsTv) _ = FocusMoreAsync();
    }

    private async Task FocusMoreAsync()
    {
        // The short pause gives the just-opened panel time to render before focus is attempted.
        await Task.Delay(50);
        await Interop.FocusAsync(".nav-more__profile-option.is-active, .nav-more__profile-option, .nav-more__item");
    }

    private void CloseMore() => _moreOpen = false;

    private async Task SwitchProfileAsync(string profileId)
    {
        // Choosing the already active profile, or choosing during a switch, only closes the panel.
        if (_switchingProfile || profileId == Profiles.ActiveProfile.Id)
        {
            CloseMore();
            return;
        }

        _switchingProfile = true;
        try
        {
            await ProfileSessions.SwitchToProfileAsync(profileId);
            CloseMore();
            // A completed switch with a recorded error is reported as a warning, not a failure.
            if (!string.IsNullOrWhiteSpace(ProfileSessions.Error))
                Toasts.Warning("Perfil cambiado. La sincronización se activará al recuperar la conexión.");
        }
        catch (ProfileSessionInUseException ex)
        {
            var error = Core.Models.ClientErrorInfo.FromException(ex);
            Toasts.Error(error.Message + error.SupportSuffix);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Toasts.Error("No se pudo cambiar de perfil. Inténtalo de nuevo.");
        }
        finally
        {
            _switchingProfile = false;
        }
    }

    public void Dispose()
    {
        Profiles.Changed -= OnProfilesChanged;
        NavigationRail.Changed -= OnNavigationRailChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
