/*
 * Builds the page header from the current address, the sync coordinator, the profile workspace,
 * the session and the profile service, and redraws it when any of them signals a change. The path
 * of the current address picks the eyebrow and title texts, while the sync state picks the chip's
 * CSS modifier and label, and the chip is drawn only while work is pending or has failed. Search
 * text is held in a field bound to the input and becomes a navigation to the search page on
 * submit. Handlers attached in OnInitialized are detached in Dispose, so the two lists must stay
 * paired.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Services;
using SeltaRel.Shared.Components;

namespace SeltaRel.Shared.Layout;

/// <summary>
/// Cabecera de contenido: marca en móvil, contexto de la página, búsqueda, estado de
/// sincronización, centro de actividad, estado de la cuenta y selector de perfil.
/// </summary>
public class TopBar : ComponentBase, IDisposable
{
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IDeviceEnvironment Device { get; set; } = default!;
    [Inject] private ProfileWorkspaceService Workspace { get; set; } = default!;
    [Inject] private SyncOutboxService SyncOutbox { get; set; } = default!;
    [Inject] private SyncCoordinator SyncCoordinator { get; set; } = default!;
    [Inject] private ProfileSessionClient ProfileSessions { get; set; } = default!;
    [Inject] private UserProfileService Profiles { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private TimezoneService Timezone { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;

    /// <summary>
    /// Holds the search box text, written back by the onchange binder below and emptied by Submit
    /// after a successful navigation.
    /// </summary>
    private string _query = string.Empty;
    /// <summary>
    /// Number of workspace notifications not yet read; the badge on the activity chip appears only
    /// when this is above zero.
    /// </summary>
    private int UnreadNotifications { get; set; }
    private bool IsAndroidTv => Device.IsTv && string.Equals(Device.PlatformName, "Android TV", StringComparison.Ordinal);

    private string Path => new Uri(Nav.Uri).AbsolutePath.TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// Each integer passed to the builder is a fixed sequence number the renderer uses to diff
    /// frames; the conditional blocks (sync chip, counters, demo chip) keep their own numbers, so
    /// showing or hiding them does not shift their siblings.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "header"); __builder.AddAttribute(1, "class", "top-bar");
        {
            __builder.AddMarkupContent(2, "<a class=\"mobile-brand\" href=\"/home\" aria-label=\"RalvedorTv, ir al inicio\"><span class=\"mobile-brand__mark\">J</span>\n        <span class=\"mobile-brand__word\">Ralvedor<span>Tv</span></span></a>\n\n    ");
            __builder.OpenElement(3, "div"); __builder.AddAttribute(4, "class", "top-bar__heading");
            {
                __builder.OpenElement(5, "span"); __builder.AddAttribute(6, "class", "eyebrow"); __builder.AddContent(7, Eyebrow); __builder.CloseElement();
                __builder.AddMarkupContent(8, "\n        ");
                __builder.OpenElement(9, "span"); __builder.AddAttribute(10, "class", "top-bar__title"); __builder.AddContent(11, Title); __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\n\n    ");
            __builder.OpenElement(13, "div"); __builder.AddAttribute(14, "class", "top-bar__actions");
            {
                __builder.OpenElement(15, "a"); __builder.AddAttribute(16, "class", "mobile-search-link"); __builder.AddAttribute(17, "href", "/search"); __builder.AddAttribute(18, "aria-label", "Buscar"); __builder.AddAttribute(19, "title", "Buscar");
                {
                    __builder.OpenComponent<SeltaRel.Shared.Components.Icon>(20);
                    __builder.AddComponentParameter(21, "Name", "search");
                    __builder.AddComponentParameter(22, "Size", 19);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(23, "\n\n        ");

                // Default form submission is suppressed so the browser does not post and reload
                // the page; Submit performs the navigation instead.
                __builder.OpenElement(24, "form"); __builder.AddAttribute(25, "class", "quick-search"); __builder.AddAttribute(26, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Submit)); __builder.AddEventPreventDefaultAttribute(27, "onsubmit", true);
                {
                    __builder.OpenComponent<SeltaRel.Shared.Components.Icon>(28);
                    __builder.AddComponentParameter(29, "Name", "search");
                    __builder.AddComponentParameter(30, "Size", 16);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(31, "\n            ");
                    __builder.OpenElement(32, "input"); __builder.AddAttribute(33, "type", "search"); __builder.AddAttribute(34, "placeholder", "Buscar títulos o canales…"); __builder.AddAttribute(35, "aria-label", "Buscar"); __builder.AddAttribute(36, "accesskey", "/");
                    // The value is formatted from _query and the binder writes it back on the
                    // change event rather than on each keystroke; SetUpdatesAttributeName tells
                    // the renderer that the browser edits "value" itself.
                    __builder.AddAttribute(37, "value", BindConverter.FormatValue(_query));
                    __builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, __value => _query = __value, _query));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                }
                __builder.CloseElement();

                // El chip de sincronización solo aparece cuando hay algo pendiente o que revisar.
                if (SyncCoordinator.State is ProfileSyncState.Pending or ProfileSyncState.Error)
                {
                    // Inside this branch the state is Pending or Error, so the modifier is "warn"
                    // or "danger" and the label is "Pendiente" or "Revisar".
                    __builder.OpenElement(39, "a"); __builder.AddAttribute(40, "class", "sync-chip sync-chip--" + SyncStateClass); __builder.AddAttribute(41, "href", "/settings/sync"); __builder.AddAttribute(42, "title", "Estado de sincronización"); __builder.AddAttribute(43, "aria-label", "Estado de sincronización");
                    {
                        __builder.OpenElement(44, "span"); __builder.AddAttribute(45, "class", "status-dot status-dot--" + SyncStateClass); __builder.CloseElement();
                        __builder.AddMarkupContent(46, "\n                ");
                        __builder.OpenElement(47, "span"); __builder.AddAttribute(48, "class", "sync-chip__text"); __builder.AddContent(49, SyncStateLabel); __builder.CloseElement();
                        // The count badge reads the outbox size at render time and is left out
                        // when the outbox is empty.
                        if (SyncOutbox.Items.Count > 0)
                        {
                            __builder.OpenElement(50, "span"); __builder.AddAttribute(51, "class", "sync-chip__count"); __builder.AddContent(52, SyncOutbox.Items.Count); __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                }

                __builder.OpenElement(53, "a"); __builder.AddAttribute(54, "class", "activity-chip"); __builder.AddAttribute(55, "href", "/activity"); __builder.AddAttribute(56, "title", "Centro de actividad"); __builder.AddAttribute(57, "aria-label", "Centro de actividad");
                {
                    __builder.OpenComponent<SeltaRel.Shared.Components.Icon>(58);
                    __builder.AddComponentParameter(59, "Name", "bell");
                    __builder.AddComponentParameter(60, "Size", 15);
                    __builder.CloseComponent();
                    if (UnreadNotifications > 0)
                    {
                        __builder.OpenElement(61, "span"); __builder.AddAttribute(62, "class", "activity-chip__count"); __builder.AddContent(63, UnreadNotifications); __builder.CloseElement();
                    }
                }
                __builder.CloseElement();

                if (Session.IsDemo)
                {
                    __builder.AddMarkupContent(64, "<a class=\"chip chip--demo\" href=\"/settings\" title=\"Modo demostración activo\">DEMO</a>");
                }

                __builder.OpenElement(65, "a"); __builder.AddAttribute(66, "class", "account-chip"); __builder.AddAttribute(67, "href", "/settings"); __builder.AddAttribute(68, "title", "Estado de la cuenta"); __builder.AddAttribute(69, "aria-label", "Estado de la cuenta");
                {
                    // The dot turns "ok" for an activated session and "warn" otherwise.
                    __builder.OpenElement(70, "span"); __builder.AddAttribute(71, "class", "status-dot " + (Session.IsActivated ? "status-dot--ok" : "status-dot--warn")); __builder.CloseElement();
                    __builder.AddMarkupContent(72, "\n            ");
                    __builder.OpenElement(73, "span"); __builder.AddAttribute(74, "class", "account-chip__text");
                    {
                        __builder.OpenElement(75, "span"); __builder.AddAttribute(76, "class", "account-chip__label"); __builder.AddContent(77, Session.StatusLabel); __builder.CloseElement();
                        __builder.AddMarkupContent(78, "\n                ");
                        // Falls back to a dash when the session has no user code.
                        __builder.OpenElement(79, "span"); __builder.AddAttribute(80, "class", "account-chip__code"); __builder.AddContent(81, Session.UserCode?.MaskedCode ?? "—"); __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(82, "\n            ");
                    __builder.OpenComponent<SeltaRel.Shared.Components.Icon>(83);
                    __builder.AddComponentParameter(84, "Name", "chevron-down");
                    __builder.AddComponentParameter(85, "Size", 12);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(86, "\n\n        ");

                // The selector receives the active profile and the profile list on every render,
                // and reports the chosen id through OnChanged to ChangeProfileAsync.
                __builder.OpenComponent<SeltaRel.Shared.Components.ProfileSelector>(87);
                __builder.AddComponentParameter(88, "Variant", "header");
                __builder.AddComponentParameter(89, "ActiveProfile", Profiles.ActiveProfile);
                __builder.AddComponentParameter(90, "Profiles", Profiles.Profiles);
                __builder.AddComponentParameter(91, "OnChanged", EventCallback.Factory.Create<string>(this, ChangeProfileAsync));
                __builder.AddComponentParameter(92, "IconSize", 13);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Exact paths are matched first, then prefix guards in order, so "/title/42" gives "Detalle",
    /// while "/settings/other" matches nothing and takes the default; any prefix case must stay
    /// after the exact ones it could shadow.
    /// </summary>
    private string Eyebrow => Path switch
    {
        "/home" or "" => "Tu entretenimiento",
        "/live" => "Guía de programación",
        "/movies" => "Catálogo VOD",
        "/series" => "Temporadas y episodios",
        "/mylist" => "Guardado para ti",
        "/search" => "Encuentra algo nuevo",
        "/settings" => "Configuración",
        "/settings/sync" => "Cuenta y dispositivos",
        _ when Path.StartsWith("/title") => "Detalle",
        _ when Path.StartsWith("/watch") => "Reproducción",
        _ => "JADATV",
    };

    // Clase y etiqueta del chip de sincronización (al día / pendiente / revisar).
    private string SyncStateClass => SyncCoordinator.State switch
    {
        ProfileSyncState.Synchronized => "ok",
        ProfileSyncState.Error => "danger",
        ProfileSyncState.Syncing => "syncing",
        _ => "warn",
    };

    /// <summary>
    /// Any state not listed gets "Sin sincronizar"; in the rendered chip only the Pending and Error
    /// labels can appear.
    /// </summary>
    private string SyncStateLabel => SyncCoordinator.State switch
    {
        ProfileSyncState.Synchronized => "Al día",
        ProfileSyncState.Syncing => "Sincronizando",
        ProfileSyncState.Pending => "Pendiente",
        ProfileSyncState.Error => "Revisar",
        _ => "Sin sincronizar",
    };

    /// <summary>
    /// Mirrors the cases of Eyebrow, so a new route needs an entry in both switches to show a
    /// matching eyebrow and title.
    /// </summary>
    private string Title => Path switch
    {
        "/home" or "" => "Inicio",
        "/live" => "TV en Vivo",
        "/movies" => "Películas",
        "/series" => "Series",
        "/mylist" => "Mi lista",
        "/search" => "Buscar",
        "/settings" => "Ajustes",
        "/settings/sync" => "Sincronización",
        _ when Path.StartsWith("/title") => "Ficha del contenido",
        _ when Path.StartsWith("/watch") => "Reproductor",
        _ => "RalvedorTv",
    };

    private void Submit()
    {
        // Trimming makes a whitespace-only query count as empty, and an empty query leaves the
        // page where it is.
        var text = _query.Trim();
        if (text.Length == 0) return;
        // Escaping keeps reserved characters inside the q value, so "tom & jerry" becomes
        // "tom%20%26%20jerry" and the ampersand cannot start a new query parameter.
        Nav.NavigateTo($"/search?q={Uri.EscapeDataString(text)}");
        _query = string.Empty;
    }

    private async Task ChangeProfileAsync(string id)
    {
        // Blank ids are ignored without contacting the session client.
        if (string.IsNullOrWhiteSpace(id)) return;
        try
        {
            await ProfileSessions.SwitchToProfileAsync(id);
            // A completed switch that still leaves an error on the client is reported as a
            // warning, because the profile did change and only sync is delayed.
            if (!string.IsNullOrWhiteSpace(ProfileSessions.Error))
            {
                Toasts.Warning("Perfil cambiado. La sincronización se activará al recuperar la conexión.");
            }
        }
        catch (ProfileSessionInUseException capacityError)
        {
            // The message and the support suffix built from the exception are shown as a single
            // error toast.
            var info = SeltaRel.Core.Models.ClientErrorInfo.FromException(capacityError, null);
            Toasts.Error(info.Message + info.SupportSuffix);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any other failure gets a generic message; cancellation is excluded by the filter and
            // propagates to the caller.
            Toasts.Error("No se pudo cambiar de perfil. Inténtalo de nuevo.");
        }
    }

    protected override void OnInitialized()
    {
        // Each subscription here has a matching removal in Dispose; adding a handler without
        // removing it would leave the service calling into a disposed component.
        SyncCoordinator.Changed += OnSyncChanged;
        Workspace.Changed += OnWorkspaceChanged;
        Nav.LocationChanged += OnLocationChanged;
        // The notification count is fetched without awaiting, so initialization does not wait on
        // the workspace.
        _ = RefreshNotificationsAsync();
    }

    /// <summary>
    /// Location events may arrive outside the renderer's context, so the redraw is marshalled
    /// through InvokeAsync; the new render recomputes Path, and with it the title and eyebrow.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs args) => InvokeAsync(StateHasChanged);

    private async Task RefreshNotificationsAsync()
    {
        var items = await Workspace.GetNotificationsAsync();
        UnreadNotifications = items.Count(item => !item.IsRead);
    }

    private void OnWorkspaceChanged()
    {
        // Refreshing and redrawing run together on the renderer's dispatcher, so the count is
        // updated before the render that displays it.
        _ = InvokeAsync(async () =>
        {
            await RefreshNotificationsAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// A sync state change only needs a redraw, since the chip's class, label and visibility are
    /// all read from the coordinator during rendering.
    /// </summary>
    private void OnSyncChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaching the same handlers removes the services' references to this component, so it can be
    /// collected and no longer receives events after disposal.
    /// </summary>
    public void Dispose()
    {
        SyncCoordinator.Changed -= OnSyncChanged;
        Workspace.Changed -= OnWorkspaceChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
