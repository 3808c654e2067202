/*
 * Shows the account's linked devices and lets the user sign other devices out. OnInitializedAsync
 * reads the local device id and, when an access token is present, has RefreshAsync load the list
 * from SyncApiClient into _devices. BuildRenderTree draws the page from that list and from the
 * loading, offline and message fields. Each sign-out goes through one shared confirmation dialog:
 * an Ask method fills its title, message and _confirmAction and opens it, then ConfirmAsync runs
 * that action or CancelConfirmAsync drops it. Results reach the user as toasts and, for errors, as
 * the inline _message.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;

namespace SeltaRel.Shared.Pages;

[Route("/settings/devices")]
public class Devices : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private SyncApiClient Sync { get; set; } = null!;

    /// <summary>
    /// Working copy of the server's device list; it starts empty and keeps its last contents when a
    /// refresh fails.
    /// </summary>
    private List<SyncDeviceDto> _devices = [];
    private bool _loading;
    private bool _offline;
    private string? _message;
    /// <summary>
    /// Id of the device this page runs on, fetched before any list load so IsCurrent can mark and
    /// protect that entry.
    /// </summary>
    private Guid _currentDeviceId;

    private bool _confirmOpen;
    private string _confirmTitle = string.Empty;
    private string _confirmMessage = string.Empty;
    /// <summary>
    /// Action the dialog runs on confirm; it is set by AskRevokeAsync or AskRevokeOthersAsync and
    /// cleared on cancel.
    /// </summary>
    private Func<Task>? _confirmAction;

    /// <summary>
    /// Sequence numbers are fixed literals, one per source position, even inside the device loop,
    /// so Blazor's diff can match elements between renders; keep them constant and unique when
    /// editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Dispositivos · RaltaTec")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<section class=\"settings-hero\"><div><span class=\"eyebrow\">Cuenta y dispositivos</span>\n        <h1>Dispositivos vinculados</h1>\n        <p>Consulta y cierra sesiones en otros dispositivos.</p></div></section>\n\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "settings-card");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "settings-card__header");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "settings-card__icon");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "devices");
        builder.AddComponentParameter(13, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "div");
        builder.AddMarkupContent(16, "<h2>Tus dispositivos</h2>\n            ");
        builder.OpenElement(17, "p");
        // With three devices loaded this reads "3 registrado(s)"; an empty list shows a dash.
        builder.AddContent(18, _devices.Count == 0 ? "—" : $"{_devices.Count} registrado(s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Branch order sets priority: the spinner wins, then the missing-token note, then the
        // offline note, then the empty note, and only then the list.
        if (_loading)
        {
            builder.OpenComponent<LoadingView>(19);
            builder.CloseComponent();
        }
        else if (!Sync.HasAccessToken)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "settings-note");
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "info");
            builder.AddComponentParameter(24, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\n            ");
            builder.AddMarkupContent(26, "<span>Inicia sesión con tu cuenta para gestionar dispositivos.</span>");
            builder.CloseElement();
        }
        else if (_offline)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "settings-note");
            builder.OpenComponent<Icon>(29);
            builder.AddComponentParameter(30, "Name", "wifi-off");
            builder.AddComponentParameter(31, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(32, "\n            ");
            builder.AddMarkupContent(33, "<span>Sin conexión. Comprueba tu red y vuelve a intentarlo.</span>");
            builder.CloseElement();
        }
        else if (_devices.Count == 0)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "settings-note");
            builder.OpenComponent<Icon>(36);
            builder.AddComponentParameter(37, "Name", "info");
            builder.AddComponentParameter(38, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(39, "\n            ");
            builder.AddMarkupContent(40, "<span>No hay dispositivos vinculados a esta cuenta.</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(41, "ul");
            builder.AddAttribute(42, "class", "device-list");
            foreach (var device in _devices)
            {
                builder.OpenElement(43, "li");
                // Active devices get an extra modifier class; inactive ones keep the base class
                // plus a trailing space.
                builder.AddAttribute(44, "class", "device-list__item " + (device.IsActive ? "device-list__item--active" : ""));

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "device-list__icon");
                builder.OpenComponent<Icon>(47);
                builder.AddComponentParameter(48, "Name", "device");
                builder.AddComponentParameter(49, "Size", 24);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                    ");

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "device-list__info");
                builder.OpenElement(53, "strong");
                builder.AddContent(54, device.DeviceName);
                builder.CloseElement();
                builder.AddMarkupContent(55, "\n                        ");
                builder.OpenElement(56, "span");
                builder.AddContent(57, device.Platform);
                builder.AddMarkupContent(58, " · ");
                // LastSeenAt is converted to local time and printed in the current culture's short
                // date-and-time pattern.
                builder.AddContent(59, device.LastSeenAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                builder.CloseElement();
                // The current-device badge takes precedence over the active/inactive badge, so the
                // current device never shows "Activo".
                if (IsCurrent(device))
                    builder.AddMarkupContent(60, "<span class=\"device-list__badge device-list__badge--current\">Este dispositivo</span>");
                else if (device.IsActive)
                    builder.AddMarkupContent(61, "<span class=\"device-list__badge device-list__badge--active\">Activo</span>");
                else
                    builder.AddMarkupContent(62, "<span class=\"device-list__badge\">Inactivo</span>");
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n                    ");

                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "class", "btn btn--ghost btn--sm");
                builder.AddAttribute(66, "type", "button");
                // The sign-out button is disabled for the current device; AskRevokeAsync repeats
                // the same check for calls that still arrive.
                builder.AddAttribute(67, "disabled", IsCurrent(device));
                // The lambda captures this iteration's device so each button asks about its own
                // entry.
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRevokeAsync(device)));
                builder.AddMarkupContent(69, "\n                        Cerrar sesión\n                    ");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "settings-actions settings-actions--wrap");

        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(74, "type", "button");
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddAttribute(76, "disabled", _loading);
        builder.OpenComponent<Icon>(77);
        builder.AddComponentParameter(78, "Name", "refresh");
        builder.AddComponentParameter(79, "Size", 15);
        builder.CloseComponent();
        builder.AddMarkupContent(80, " Actualizar\n        ");
        builder.CloseElement();

        // The sign-out-others button appears only when more than one device is listed.
        if (_devices.Count > 1)
        {
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "class", "btn btn--subtle btn--sm");
            builder.AddAttribute(83, "type", "button");
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskRevokeOthersAsync));
            builder.AddAttribute(85, "disabled", _loading);
            builder.OpenComponent<Icon>(86);
            builder.AddComponentParameter(87, "Name", "logout");
            builder.AddComponentParameter(88, "Size", 15);
            builder.CloseComponent();
            builder.AddMarkupContent(89, " Cerrar otros dispositivos\n            ");
            builder.CloseElement();
        }

        builder.OpenElement(90, "a");
        builder.AddAttribute(91, "class", "btn btn--subtle btn--sm");
        builder.AddAttribute(92, "href", "/settings/sync");
        builder.OpenComponent<Icon>(93);
        builder.AddComponentParameter(94, "Name", "chevron-left");
        builder.AddComponentParameter(95, "Size", 15);
        builder.CloseComponent();
        builder.AddMarkupContent(96, " Volver a sincronización\n        ");
        builder.CloseElement();

        builder.CloseElement();

        // _message is set by failed loads or sign-outs and cleared at the start of each refresh.
        if (_message is not null)
        {
            builder.OpenElement(97, "p");
            builder.AddContent(98, _message);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(99, "\n\n");

        builder.OpenComponent<ConfirmDialog>(100);
        builder.AddComponentParameter(101, "IsOpen", _confirmOpen);
        builder.AddComponentParameter(102, "Title", _confirmTitle);
        builder.AddComponentParameter(103, "Message", _confirmMessage);
        builder.AddComponentParameter(104, "ConfirmText", "Cerrar sesión");
        builder.AddComponentParameter(105, "CancelText", "Cancelar");
        // The dialog's confirm and cancel callbacks feed back into the shared _confirmAction flow.
        builder.AddComponentParameter(106, "OnConfirm", EventCallback.Factory.Create(this, ConfirmAsync));
        builder.AddComponentParameter(107, "OnCancel", EventCallback.Factory.Create(this, CancelConfirmAsync));
        builder.CloseComponent();
    }

    /// <summary>
    /// The device id is read even without a token; with no token no list is fetched and the render
    /// shows the sign-in note.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _currentDeviceId = await Sync.GetDeviceIdAsync();
        if (!Sync.HasAccessToken)
            return;

        await RefreshAsync();
    }

    private bool IsCurrent(SyncDeviceDto device) => device.DeviceId == _currentDeviceId;

    private async Task RefreshAsync()
    {
        // Resetting the flags first lets a retry clear an earlier offline state or error message.
        _loading = true;
        _message = null;
        _offline = false;

        try
        {
            var list = await Sync.GetDevicesAsync();
            // The result is copied into a List so RevokeAsync can replace single entries in place.
            _devices = list.ToList();
        }
        catch (HttpRequestException)
        {
            // A network-level failure only sets the offline note, with no toast, and leaves
            // _devices unchanged.
            _offline = true;
        }
        catch (Exception ex)
        {
            // Any other failure is shown both inline and as an error toast.
            _message = ex.Message;
            Toasts.Error(_message);
        }
        finally
        {
            // The spinner is cleared in finally so the page leaves the loading state on every
            // outcome.
            _loading = false;
        }
    }

    /// <summary>
    /// Prepares the dialog for signing out one device; it opens nothing for the current device and
    /// shows an error toast instead.
    /// </summary>
    private void AskRevokeAsync(SyncDeviceDto device)
    {
        if (IsCurrent(device))
        {
            Toasts.Error("No puedes cerrar la sesión del dispositivo actual desde aquí. Usa cerrar sesión si lo necesitas.");
            return;
        }

        _confirmTitle = "Cerrar sesión";
        _confirmMessage = $"¿Cerrar sesión en \"{device.DeviceName}\"? Se invalidarán sus tokens.";
        // The lambda captures the chosen device, so the dialog acts on that entry even if the list
        // changes before confirmation.
        _confirmAction = () => RevokeAsync(device);
        _confirmOpen = true;
    }

    /// <summary>
    /// Prepares the dialog for signing out every other device. Example: three listed devices, one
    /// of them current, gives others = 2 and a message naming 2 devices.
    /// </summary>
    private void AskRevokeOthersAsync()
    {
        var others = _devices.Count(d => !IsCurrent(d));
        // With no other devices the dialog stays closed.
        if (others == 0)
            return;

        _confirmTitle = "Cerrar otros dispositivos";
        _confirmMessage = $"Vas a cerrar sesión en {others} dispositivo(s) diferente(s) al actual. ¿Continuar?";
        _confirmAction = RevokeOthersAsync;
        _confirmOpen = true;
    }

    /// <summary>
    /// The dialog is closed before the action awaits, so it is already hidden during the network
    /// call.
    /// </summary>
    private async Task ConfirmAsync()
    {
        _confirmOpen = false;
        if (_confirmAction is not null)
            await _confirmAction();
    }

    /// <summary>
    /// Clearing the action here means a later confirm cannot run the cancelled one.
    /// </summary>
    private void CancelConfirmAsync()
    {
        _confirmOpen = false;
        _confirmAction = null;
    }

    /// <summary>
    /// Signs out one device on the server and then updates the local list without reloading it.
    /// </summary>
    private async Task RevokeAsync(SyncDeviceDto device)
    {
        try
        {
            await Sync.RevokeDeviceAsync(device.DeviceId);
            // The entry is found again by id because the list may have been replaced since the
            // dialog opened; when it is gone (index -1) only the toast is shown.
            var idx = _devices.FindIndex(d => d.DeviceId == device.DeviceId);
            if (idx >= 0)
                _devices[idx] = device with { IsActive = false };
            Toasts.Success($"Sesión cerrada en {device.DeviceName}.");
        }
        catch (Exception ex)
        {
            _message = ex.Message;
            Toasts.Error(_message);
        }
    }

    private async Task RevokeOthersAsync()
    {
        try
        {
            // The current device id is sent with the request. A returned count of zero reloads the
            // list and shows a success toast; any other count shows a warning toast and leaves the
            // list as it was.
            var count = await Sync.RevokeOtherDevicesAsync(_currentDeviceId);
            if (count == 0)
            {
                await RefreshAsync();
                Toasts.Success("Sesiones cerradas en el resto de dispositivos.");
            }
            else
            {
                // On this path the list is not reloaded, so the badges keep their earlier state
                // until the next refresh.
                Toasts.Warning("No se pudieron cerrar todas las sesiones. Inténtalo de nuevo.");
            }
        }
        catch (Exception ex)
        {
            // Errors are shown inline and as a toast without changing _devices.
            _message = ex.Message;
            Toasts.Error(_message);
        }
    }
}
