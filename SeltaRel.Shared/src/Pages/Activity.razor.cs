/*
 * Shows the active profile's notifications as a page that moves through three render states: a
 * loading view while _loading is set, an error panel when _error holds a message, and otherwise
 * the list or an empty state. OnInitializedAsync subscribes to the workspace's Changed event and
 * then loads. Every later load, whether from retry, marking an item read or a change event, goes
 * through ReloadAsync, which clears _loading when it ends. Dispose removes the subscription.
 */
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Centro de actividad: notificaciones del perfil activo,
/// marcables como leídas.
/// </summary>
[Route("/activity")]
public class Activity : ComponentBase, IDisposable
{
    [Inject]
    private ProfileWorkspaceService Workspace { get; set; } = default!;

    /// <summary>
    /// Starts empty so the first render never sees null. Each successful reload replaces it whole;
    /// a failed reload leaves the previous items in place behind the error panel.
    /// </summary>
    private IReadOnlyList<ProfileNotification> _items = [];
    /// <summary>
    /// Starts true so the first render, before the initial load finishes, shows the loading view
    /// instead of an empty list.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// A non-null value selects the error panel, which takes precedence over the list but not over
    /// the loading view.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Actividad · RalvedorTv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<section class=\"settings-hero\"><div><span class=\"eyebrow\">Centro de actividad</span><h1>Actividad y avisos</h1><p>Notificaciones del perfil activo y sincronización.</p></div></section>");

        // The loading and error branches return early, so only one of the three states is rendered
        // under the header.
        if (_loading)
        {
            builder.OpenComponent<LoadingView>(5);
            builder.AddComponentParameter(6, "Variant", "page");
            builder.AddComponentParameter(7, "Message", "Cargando actividad…");
            builder.AddComponentParameter(8, "Rows", 2);
            builder.AddComponentParameter(9, "ShowSkeleton", false);
            builder.CloseComponent();
            return;
        }

        if (_error != null)
        {
            builder.OpenComponent<ErrorPanel>(10);
            builder.AddComponentParameter(11, "Title", "No pudimos cargar la actividad");
            builder.AddComponentParameter(12, "Message", _error);
            // Created with this component as receiver, so the page re-renders after the retry
            // handler runs.
            builder.AddComponentParameter(13, "OnRetry", EventCallback.Factory.Create(this, RetryAsync));
            builder.AddComponentParameter(14, "SecondaryText", "Volver al inicio");
            builder.AddComponentParameter(15, "SecondaryHref", "/home");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(16, "section");
        builder.AddAttribute(17, "class", "activity-list");
        builder.AddAttribute(18, "aria-label", "Notificaciones");
        if (_items.Count == 0)
        {
            builder.OpenComponent<EmptyState>(19);
            builder.AddComponentParameter(20, "Icon", "bell");
            builder.AddComponentParameter(21, "Title", "Sin notificaciones");
            builder.AddComponentParameter(22, "Message", "Aquí aparecerán los avisos importantes de tu perfil.");
            builder.CloseComponent();
        }
        else
        {
            foreach (var item in _items)
            {
                builder.OpenElement(23, "article");
                // Unread items get the extra is-unread class that marks them as unread.
                builder.AddAttribute(24, "class", "activity-item " + (item.IsRead ? string.Empty : "is-unread"));
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "activity-item__icon");
                builder.OpenComponent<Icon>(27);
                // Maps the notification type to an icon name, for example "sync" gives "refresh".
                // Any other value, null included, falls to the bell icon.
                builder.AddComponentParameter(28, "Name", item.Type switch
                {
                    "download" => "download",
                    "sync" => "refresh",
                    _ => "bell"
                });
                builder.AddComponentParameter(29, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n                ");
                builder.OpenElement(31, "div");
                builder.OpenElement(32, "strong");
                builder.AddContent(33, item.Title);
                builder.CloseElement();
                builder.OpenElement(34, "p");
                builder.AddContent(35, item.Body);
                builder.CloseElement();
                builder.OpenElement(36, "time");
                // The timestamp is converted to local time and formatted with the current
                // culture's general short date and time pattern.
                builder.AddContent(37, item.CreatedAt.LocalDateTime.ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                if (!item.IsRead)
                {
                    builder.OpenElement(38, "button");
                    builder.AddAttribute(39, "class", "btn btn--subtle btn--sm");
                    // The lambda captures this iteration's item, so each button marks its own
                    // notification.
                    builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkReadAsync(item.Id)));
                    builder.AddMarkupContent(41, "Marcar leída");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load starts, so a change raised while that load is running
        // still reaches OnChanged.
        Workspace.Changed += OnChanged;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            // Clearing the error first lets a successful retry switch back from the error panel to
            // the list.
            _error = null;
            _items = await Workspace.GetNotificationsAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation becomes this fixed message. Cancellation propagates
            // to the caller, though the finally block still clears loading.
            _error = "Comprueba tu conexión e inténtalo de nuevo.";
        }
        finally
        {
            // Runs in finally so the loading view is left whether the load succeeds or fails.
            _loading = false;
        }
    }

    private async Task RetryAsync()
    {
        // Setting loading before the await lets the loading view replace the error panel while the
        // retry is in flight.
        _loading = true;
        await ReloadAsync();
    }

    private async Task MarkReadAsync(string id)
    {
        try
        {
            await Workspace.MarkNotificationReadAsync(id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure the list is not reloaded. The error panel replaces it, and its retry runs
            // a full reload.
            _error = "Comprueba tu conexión e inténtalo de nuevo.";
            return;
        }
        // Reloads after a successful mark so IsRead, and with it the class and the button, come
        // from the workspace's current data.
        await ReloadAsync();
    }

    /// <summary>
    /// The event may fire outside the renderer's synchronization context, so the reload is
    /// marshalled through InvokeAsync. StateHasChanged is needed because no event callback triggers
    /// a render on this path.
    /// </summary>
    private void OnChanged() =>
        _ = InvokeAsync(async () =>
        {
            await ReloadAsync();
            StateHasChanged();
        });

    /// <summary>
    /// Unsubscribing stops the service from holding and calling this component after it has been
    /// disposed.
    /// </summary>
    public void Dispose() => Workspace.Changed -= OnChanged;
}
