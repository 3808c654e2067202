/*
 * Shows a referral card: it loads referral data from the sync API, or a fixed demo record in demo
 * sessions, and after each render draws a QR code of a WhatsApp share link. Share and copy actions
 * all build the same share text and report their outcome through toasts, and native sharing falls
 * back to opening WhatsApp. One cancellation source is passed to every async call and is cancelled
 * on Dispose.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeltaRel.Shared.Components;

public partial class ReferralCard : ComponentBase, IDisposable
{
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IExternalLauncher Launcher { get; set; } = default!;
    [Inject] private InteropService Interop { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;
    [Inject] private SyncApiClient SyncApi { get; set; } = default!;

    private readonly CancellationTokenSource _cts = new();
    private ReferralInfo? _info;
    private bool _loading = true;
    /// <summary>
    /// Last URL drawn as a QR code, so a render only redraws it when the link changes.
    /// </summary>
    private string? _renderedQr;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        if (Session.IsDemo)
        {
            _info = new ReferralInfo(
                false, null, null, null, 4, 6, 0, 4, 0, 0, 0, 0, false,
                "Cuando contrates tu plan tendrás tu código para recomendar RaltaTec y ganar meses gratis.");
            _loading = false;
            return;
        }

        _loading = true;
        // Forces a render so the loading state shows while the request is awaited.
        StateHasChanged();
        try
        {
            _info = await SyncApi.GetReferralsAsync(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _loading = false;
        // Clearing this makes the next render draw the QR for the freshly loaded data.
        _renderedQr = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_info is { Available: true })
        {
            var url = WhatsAppShareUrl(_info);
            // Without this comparison the QR would be redrawn on every render.
            if (url is not null && _renderedQr != url)
            {
                _renderedQr = url;
                await Interop.RenderQrCodeAsync("#referralQr", url, _cts.Token);
            }
        }
    }

    private static string ShareText(ReferralInfo info) =>
        info.ShareText ?? $"Pide tu demo gratis de RaltaTec con mi código {info.Code}.";

    private static string? WhatsAppShareUrl(ReferralInfo info)
    {
        if (string.IsNullOrWhiteSpace(info.Code)) return null;
        // The share text is percent-encoded, so a space becomes %20 in the query.
        return "https://wa.me/?text=" + Uri.EscapeDataString(ShareText(info));
    }

    private async Task ShareWhatsAppAsync()
    {
        if (_info is null) return;
        var url = WhatsAppShareUrl(_info);
        if (url is null) return;
        var opened = await Launcher.OpenAsync(url, _cts.Token);
        if (!opened)
            Toasts.Warning("No se pudo abrir WhatsApp. Copia tu enlace y pégalo en el chat.");
    }

    private async Task ShareAsync()
    {
        if (_info is not { } info) return;
        var ok = await Interop.ShareTextAsync("RaltaTec", ShareText(info), _cts.Token);
        // If native sharing reports failure, the WhatsApp link is opened instead.
        if (!ok) await ShareWhatsAppAsync();
    }

    private async Task CopyCodeAsync()
    {
        if (_info?.Code is not { } code) return;
        Notify(await Interop.CopyTextAsync(code, _cts.Token), "Código copiado.");
    }

    private async Task CopyLinkAsync()
    {
        if (_info is null) return;
        Notify(await Interop.CopyTextAsync(ShareText(_info), _cts.Token), "Mensaje con tu enlace copiado.");
    }

    private void Notify(bool ok, string message)
    {
        if (ok) Toasts.Success(message);
        else Toasts.Warning("No se pudo copiar. Mantén pulsado el código para copiarlo.");
    }

    public void Dispose()
    {
        // Cancelling first lets any pending load, share or copy call stop before the source is
        // disposed.
        _cts.Cancel();
        _cts.Dispose();
    }
}
