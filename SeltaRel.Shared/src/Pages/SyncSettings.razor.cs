/*
 * A Blazor page at /settings/sync, built by hand through a RenderTreeBuilder, that shows the sync
 * state, the account details and a row of sync actions. Each render reads live values from the
 * injected coordinator, outbox, session and sync client, so nothing is copied into fields apart
 * from the last action's outcome. OnInitialized subscribes to the coordinator's and session's
 * Changed events so that outside changes trigger a re-render, and Dispose removes both
 * subscriptions. The three action handlers catch every exception and store it in _lastError and
 * _message, which the bottom of the tree renders next to a toast.
 */
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages
{
    [Route("/settings/sync")]
    public class SyncSettings : ComponentBase, IDisposable
    {
        /// <summary>
        /// Outcome text of the most recent action, set on success and on failure alike; it stays
        /// null until a button is used, so no message paragraph renders before that.
        /// </summary>
        private string? _message;
        /// <summary>
        /// Set only by a failing action handler and cleared by the next one that succeeds.
        /// </summary>
        private Core.Models.ClientErrorInfo? _lastError;

        /// <summary>
        /// The page's own error wins; otherwise the profile session's LastError is shown, but only
        /// while the coordinator is in Error, so that error disappears as soon as the coordinator
        /// leaves that state.
        /// </summary>
        private Core.Models.ClientErrorInfo? VisibleError => _lastError ?? (Coordinator.State == Core.Services.ProfileSyncState.Error ? ProfileSession.LastError : null);

        /// <summary>
        /// Gates the sync, restore, flush and retry buttons: demo sessions and clients without an
        /// access token cannot use any of them.
        /// </summary>
        private bool CanSync => !Session.IsDemo && Sync.HasAccessToken;

        private string AccountName => Session.Account?.DisplayName is { Length: > 0 } name && !string.Equals(name, Session.Account?.Username, StringComparison.OrdinalIgnoreCase)
            ? $"{name} · @{Session.AccountUsername}"
            : string.IsNullOrWhiteSpace(Session.AccountUsername) ? "—" : Session.AccountUsername!;

        /// <summary>
        /// A null Account gives a null Status, which falls to the default label, as does any status
        /// not listed.
        /// </summary>
        private string AccountStatusLabel => Session.Account?.Status switch
        {
            Core.Services.AccountStatus.Active => "Activa",
            Core.Services.AccountStatus.Expired => "Vencida",
            Core.Services.AccountStatus.Rejected => "Rechazada por el servicio",
            _ => "Sin sesión",
        };

        /// <summary>
        /// Without an expiry date the row reads "Sin fecha" instead of a formatted date.
        /// </summary>
        private string AccountExpiryLabel => Session.AccountExpiresAt is { } expiresAt
            ? TimeDisplay.DateAndClock(expiresAt)
            : "Sin fecha";

        /// <summary>
        /// Any state not matched here, including future enum values, reads as "Sin sincronizar".
        /// </summary>
        private string SyncStateLabel => Coordinator.State switch
        {
            ProfileSyncState.Synchronized => "Sincronizado",
            ProfileSyncState.Syncing => "Sincronizando…",
            ProfileSyncState.Pending => "Cambios pendientes",
            ProfileSyncState.Error => "Error temporal",
            _ => "Sin sincronizar",
        };

        /// <summary>
        /// Zero has its own wording; otherwise the count is prefixed, e.g. 3 gives "3 cambios
        /// pendientes".
        /// </summary>
        private string PendingLabel => Outbox.Items.Count == 0 ? "Sin cambios pendientes" : $"{Outbox.Items.Count} cambios pendientes";

        [Inject] private ToastService Toasts { get; set; } = default!;
        [Inject] private UserProfileService Profiles { get; set; } = default!;
        /// <summary>
        /// Both ProfileSessions and ProfileSession have the same type; the first is used by
        /// FlushAsync, the second only by VisibleError.
        /// </summary>
        [Inject] private ProfileSessionClient ProfileSessions { get; set; } = default!;
        [Inject] private SyncCoordinator Coordinator { get; set; } = default!;
        [Inject] private ProfileSessionClient ProfileSession { get; set; } = default!;
        [Inject] private SyncOutboxService Outbox { get; set; } = default!;
        [Inject] private SyncApiClient Sync { get; set; } = default!;
        [Inject] private SessionState Session { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are fixed constants that the diffing relies on to match nodes between
        /// renders, so each must stay tied to its source position. The helpers consume ranges:
        /// RenderIcon takes three numbers and RenderDetail four, which is why 30 is followed by 33
        /// and 47 by 51.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sincronización · RalvedorTv")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            // Hero with the current sync summary
            builder.OpenElement(4, "section");
            builder.AddAttribute(5, "class", "settings-hero");
            builder.AddMarkupContent(6, "<div><span class=\"eyebrow\">Cuenta y dispositivos</span>\n        <h1>Sincronización</h1>\n        <p>Perfiles y datos de tu cuenta en todos los dispositivos.</p></div>\n\n    ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sync-summary");
            // A polite live region lets assistive technology announce changes to the state label
            // and counts without interrupting.
            builder.AddAttribute(9, "aria-live", "polite");

            // Only Synchronized gets the ok dot and Error the danger dot; Syncing, Pending and
            // anything else get the warning dot.
            var dotModifier = Coordinator.State switch
            {
                ProfileSyncState.Synchronized => "status-dot--ok",
                ProfileSyncState.Error => "status-dot--danger",
                _ => "status-dot--warn",
            };
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "status-dot " + dotModifier);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n        ");

            builder.OpenElement(13, "span");
            builder.AddContent(14, SyncStateLabel);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n        ");

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "sync-summary__detail");
            builder.AddContent(18, PendingLabel);
            builder.CloseElement();

            // The last sync time renders only once the coordinator reports one.
            if (Coordinator.LastSyncAt is { } lastSyncAt)
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "sync-summary__detail");
                builder.AddMarkupContent(21, "Última: ");
                builder.AddContent(22, TimeDisplay.Clock(lastSyncAt));
                builder.CloseElement();
            }

            // Closes the summary div, then the hero section.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n\n");

            // Account card
            builder.OpenElement(24, "section");
            builder.AddAttribute(25, "class", "settings-card settings-card--account");

            builder.OpenElement(26, "header");
            builder.AddAttribute(27, "class", "settings-card__header");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "settings-card__icon");
            RenderIcon(builder, 30, "user", 22);
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n        ");
            builder.OpenElement(34, "div");
            builder.AddMarkupContent(35, "<h2>Cuenta</h2>\n            ");
            builder.OpenElement(36, "p");
            // This line depends only on the access token, so a demo session can still read "Sesión
            // iniciada" if it holds one.
            builder.AddContent(37, Sync.HasAccessToken ? "Sesión iniciada" : "Sin sesión iniciada");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Demo mode replaces the account detail list with a note, so the list never renders
            // for demo sessions.
            if (Session.IsDemo)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "settings-note");
                RenderIcon(builder, 40, "info", 16);
                builder.AddMarkupContent(43, "\n            ");
                builder.AddMarkupContent(44, "<span>El modo demostración no se sincroniza. Inicia sesión con tu cuenta para usar perfiles y sincronización.</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(45, "dl");
                builder.AddAttribute(46, "class", "detail-list");
                RenderDetail(builder, 47, "Usuario", AccountName);
                builder.AddMarkupContent(51, "\n            ");
                RenderDetail(builder, 52, "Estado", AccountStatusLabel);
                builder.AddMarkupContent(56, "\n            ");
                RenderDetail(builder, 57, "Vence", AccountExpiryLabel);
                builder.AddMarkupContent(61, "\n            ");
                // The count goes through RenderDetail as an object and is rendered by AddContent
                // as text.
                RenderDetail(builder, 62, "Perfiles", Profiles.Profiles.Count);
                builder.CloseElement();
            }

            // Actions
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "settings-actions settings-actions--wrap");

            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn btn--ghost btn--sm");
            builder.AddAttribute(70, "type", "button");
            // Creating the callback with this as receiver makes Blazor re-render the component
            // after the handler's task finishes, which is how _message and _lastError reach the
            // screen without an explicit StateHasChanged.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
            // A false boolean attribute value is omitted from the element, so the button is
            // enabled whenever CanSync is true.
            builder.AddAttribute(72, "disabled", !CanSync);
            builder.AddContent(73, "Sincronizar ahora");
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n        ");

            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "btn btn--subtle btn--sm");
            builder.AddAttribute(77, "type", "button");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreAsync));
            builder.AddAttribute(79, "disabled", !CanSync);
            RenderIcon(builder, 80, "refresh", 15);
            builder.AddMarkupContent(83, " Restaurar datos\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n        ");

            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "btn btn--subtle btn--sm");
            builder.AddAttribute(87, "type", "button");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FlushAsync));
            // Flushing is additionally blocked when the outbox holds nothing.
            builder.AddAttribute(89, "disabled", !CanSync || Outbox.Items.Count == 0);
            builder.AddContent(90, "Enviar pendientes (");
            builder.AddContent(91, Outbox.Items.Count);
            builder.AddContent(92, ")");
            builder.CloseElement();

            // The retry button appears only in the Error state and calls the same handler as
            // "Sincronizar ahora".
            if (Coordinator.State == ProfileSyncState.Error)
            {
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "btn btn--subtle btn--sm");
                builder.AddAttribute(95, "type", "button");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
                builder.AddAttribute(97, "disabled", !CanSync);
                RenderIcon(builder, 98, "refresh", 15);
                builder.AddMarkupContent(101, " Reintentar\n            ");
                builder.CloseElement();
            }

            builder.OpenElement(102, "a");
            builder.AddAttribute(103, "class", "btn btn--subtle btn--sm");
            builder.AddAttribute(104, "href", "/settings/devices");
            RenderIcon(builder, 105, "devices", 15);
            builder.AddMarkupContent(108, " Dispositivos\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n        ");

            builder.OpenElement(110, "a");
            builder.AddAttribute(111, "class", "btn btn--subtle btn--sm");
            builder.AddAttribute(112, "href", "/settings");
            RenderIcon(builder, 113, "settings", 15);
            builder.AddMarkupContent(116, " Volver a ajustes\n        ");
            builder.CloseElement();

            // Closes the actions div; the account section is still open, so the message and error
            // paragraphs below render inside the account card.
            builder.CloseElement();

            if (_message != null)
            {
                builder.OpenElement(117, "p");
                builder.AddContent(118, _message);
                builder.CloseElement();
            }

            if (VisibleError is { } error)
            {
                builder.OpenElement(119, "p");
                builder.AddAttribute(120, "class", "hint");
                builder.OpenElement(121, "strong");
                builder.AddContent(122, error.Title);
                builder.CloseElement();
                // The code line is added only when the error asks for it to be shown.
                if (error.ShowCode)
                {
                    builder.AddMarkupContent(123, " · ");
                    builder.OpenElement(124, "code");
                    builder.AddContent(125, error.CodeLine);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n        ");
                builder.OpenElement(127, "p");
                builder.AddAttribute(128, "class", "hint");
                builder.AddContent(129, error.Message);
                builder.CloseElement();
            }

            // Closes the account section opened with sequence 24.
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence, sequence + 1 and sequence + 2, so callers must leave a gap of three
        /// before their next number.
        /// </summary>
        private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
        {
            builder.OpenComponent<Icon>(sequence);
            builder.AddComponentParameter(sequence + 1, "Name", name);
            builder.AddComponentParameter(sequence + 2, "Size", size);
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence through sequence + 3. The label is inserted as raw markup inside the dt
        /// element, while the value is added as content in the dd element.
        /// </summary>
        private static void RenderDetail(RenderTreeBuilder builder, int sequence, string label, object? value)
        {
            builder.OpenElement(sequence, "div");
            builder.AddMarkupContent(sequence + 1, $"<dt>{label}</dt>\n                ");
            builder.OpenElement(sequence + 2, "dd");
            builder.AddContent(sequence + 3, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Both events share one handler, since either change only requires a fresh render.
            Coordinator.Changed += OnCoordinatorChanged;
            Session.Changed += OnCoordinatorChanged;
        }

        /// <summary>
        /// InvokeAsync dispatches StateHasChanged onto the component's dispatcher, whichever thread
        /// raised the event; the returned task is discarded, so this line never observes its
        /// failure.
        /// </summary>
        private void OnCoordinatorChanged() => _ = InvokeAsync(StateHasChanged);

        /// <summary>
        /// Without these unsubscriptions the services would keep a reference to the component and
        /// keep calling it after the page is gone.
        /// </summary>
        public void Dispose()
        {
            Coordinator.Changed -= OnCoordinatorChanged;
            Session.Changed -= OnCoordinatorChanged;
        }

        /// <summary>
        /// Failures never propagate. They become _lastError, the inline message and an error toast;
        /// a later success clears _lastError.
        /// </summary>
        private async Task SyncNowAsync()
        {
            try
            {
                var result = await Coordinator.SyncNowAsync();
                // Per-item failures counted in Failed do not throw, so a partial failure still
                // produces a success toast; e.g. 4 pulled, 2 pushed and 1 failed read "4
                // recibidos, 2 enviados, 1 con error."
                _message = $"Sincronización completada: {result.Pulled} recibidos, {result.Pushed} enviados, {result.Failed} con error.";
                _lastError = null;
                Toasts.Success(_message);
            }
            catch (Exception exception)
            {
                _lastError = Core.Models.ClientErrorInfo.FromException(exception);
                _message = _lastError.Message;
                Toasts.Error(_message);
            }
        }

        /// <summary>
        /// Requests a full restore from the coordinator and drops empty snapshots from the outbox,
        /// and only then runs the same sync as SyncNowAsync, so that run follows both steps.
        /// Failures, including those of the first two calls, are handled as in SyncNowAsync.
        /// </summary>
        private async Task RestoreAsync()
        {
            try
            {
                Coordinator.RequestFullRestore();
                Outbox.DropEmptySnapshots();
                var result = await Coordinator.SyncNowAsync();
                // Only Pulled and Failed are reported; pushed items are not mentioned in the
                // restore message.
                _message = $"Restauración completada: {result.Pulled} datos recuperados, {result.Failed} con error.";
                _lastError = null;
                Toasts.Success(_message);
            }
            catch (Exception exception)
            {
                _lastError = Core.Models.ClientErrorInfo.FromException(exception);
                _message = _lastError.Message;
                Toasts.Error(_message);
            }
        }

        private async Task FlushAsync()
        {
            try
            {
                // A profile session is started first only when none is current and the sync client
                // is configured; otherwise the outbox is flushed with whatever session exists.
                if (ProfileSessions.Current is null && Sync.IsConfigured) await ProfileSessions.StartForActiveProfileAsync();
                // The flush returns the number of changes sent, which the message reports, e.g. "5
                // cambios enviados."
                var flushed = await Outbox.FlushAsync();
                _message = $"{flushed} cambios enviados.";
                _lastError = null;
                Toasts.Success(_message);
            }
            catch (Exception exception)
            {
                // Same failure handling as the other two actions: error stored, message set and
                // error toast shown.
                _lastError = Core.Models.ClientErrorInfo.FromException(exception);
                _message = _lastError.Message;
                Toasts.Error(_message);
            }
        }
    }
}
