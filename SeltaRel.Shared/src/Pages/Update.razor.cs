/*
 * Renders the update screen from the version details held in SessionState. It compares the
 * installed version with the available one and shows the server message and up to eight release
 * notes. It offers three actions: download, skip (shown only when the update is not mandatory) and
 * check again. When the installer reports support, the first render starts the in-app download and
 * install on its own and shows a progress bar; otherwise downloading hands the URL to the external
 * launcher. Skip and check-again ask BootstrapService for a new boot result, and Route turns its
 * status into a navigation target. One shared _busy flag disables every button while any action
 * runs.
 */
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Layout;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Routed at /update inside the blank layout. The markup is built by hand in BuildRenderTree, so
/// each call site keeps a fixed sequence number.
/// </summary>
[Layout(typeof(BlankLayout))]
                [Route("/update")]
                public class Update : ComponentBase
                {
                    [Inject] private ToastService Toasts { get; set; } = default!;
                    [Inject] private NavigationManager Nav { get; set; } = default!;
                    [Inject] private IDeviceEnvironment Device { get; set; } = default!;
                    [Inject] private IAppUpdateInstaller Installer { get; set; } = default!;
                    [Inject] private IExternalLauncher Launcher { get; set; } = default!;
                    [Inject] private IAppSettings Settings { get; set; } = default!;
                    [Inject] private BootstrapService Bootstrap { get; set; } = default!;
                    [Inject] private SessionState Session { get; set; } = default!;

                    /// <summary>
                    /// True while an action runs. It disables all buttons, adds the spinner to the
                    /// skip button and, for in-app installs, shows the progress bar.
                    /// </summary>
                    private bool _busy;
                    /// <summary>
                    /// Records that the automatic install was already started, so
                    /// OnAfterRenderAsync launches it at most once.
                    /// </summary>
                    private bool _autoStarted;
                    /// <summary>
                    /// Fraction from 0 to 1 reported by the installer, rendered as a whole
                    /// percentage.
                    /// </summary>
                    private double _progress;
                    /// <summary>
                    /// Last message from InstallAsync. It stays null until an install is attempted
                    /// and is rendered only when not blank.
                    /// </summary>
                    private string? _status;

                    /// <summary>
                    /// A missing Version counts as not mandatory, so the skip button and the softer
                    /// texts are shown.
                    /// </summary>
                    private bool IsMandatory => Session.Version?.Mandatory ?? false;

                    /// <summary>
                    /// Exact string match on the platform name; any other value, including a
                    /// differently spelled one, gets the generic label.
                    /// </summary>
                    private string DownloadLabel => Device.PlatformName switch
                    {
                        "Windows" => "Descargar para Windows",
                        "Android" or "Android TV" => "Descargar APK",
                        _ => "Descargar actualización"
                    };

                    /// <summary>
                    /// Splits on CR or LF separately, so "\r\n" first yields an empty piece, which
                    /// RemoveEmptyEntries drops along with lines that are blank after trimming. For
                    /// example, "A\r\n\r\n B \nC" gives ["A", "B", "C"]. At most the first eight
                    /// lines are kept.
                    /// </summary>
                    private IReadOnlyList<string> Notes
                    {
                        get
                        {
                            // Passing this check means Version is non-null, which is why the next
                            // line dereferences it without a null check.
                            if (string.IsNullOrWhiteSpace(Session.Version?.Notes)) return Array.Empty<string>();
                            return Session.Version.Notes
                                .Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                .Take(8).ToArray();
                        }
                    }

                    /// <summary>
                    /// Sequence numbers are constants tied to source position so the renderer can
                    /// diff frames. AddIcon consumes three consecutive numbers, which explains the
                    /// gaps such as 12 jumping to 15.
                    /// </summary>
                    protected override void BuildRenderTree(RenderTreeBuilder builder)
                    {
                        builder.OpenComponent<PageTitle>(0);
                        // The title text is supplied as the PageTitle child fragment, with its own
                        // sequence number inside that fragment.
                        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Actualización disponible · RaltaTec")));
                        builder.CloseComponent();
                        builder.AddMarkupContent(3, "\n\n");

                        builder.OpenElement(4, "div");
                        builder.AddAttribute(5, "class", "update-screen");
                        builder.OpenElement(6, "div");
                        builder.AddAttribute(7, "class", "update-card");

                        builder.OpenElement(8, "div");
                        builder.AddAttribute(9, "class", "update-card__header");
                        builder.OpenElement(10, "span");
                        builder.AddAttribute(11, "class", "update-card__icon");
                        // Takes sequence numbers 12, 13 and 14.
                        AddIcon(builder, 12, "download", 30);
                        builder.CloseElement();
                        builder.AddMarkupContent(15, "\n            ");
                        builder.OpenElement(16, "div");
                        builder.OpenElement(17, "span");
                        builder.AddAttribute(18, "class", "eyebrow");
                        builder.AddContent(19, IsMandatory ? "Actualización obligatoria" : "Nueva versión disponible");
                        builder.CloseElement();
                        builder.AddMarkupContent(20, "\n                ");
                        builder.OpenElement(21, "h1");
                        builder.AddContent(22, IsMandatory ? "Actualiza para continuar" : "Hay una nueva versión de RaltaTec");
                        builder.CloseElement();
                        builder.AddMarkupContent(23, "\n                ");
                        builder.OpenElement(24, "p");
                        builder.AddContent(25, IsMandatory
                            ? "Esta versión ya no recibe soporte. Instala la nueva para volver a entrar a tu contenido."
                            : "Actualiza para disfrutar de las últimas mejoras y correcciones.");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(26, "\n\n        ");

                        builder.OpenElement(27, "div");
                        builder.AddAttribute(28, "class", "version-compare");
                        builder.OpenElement(29, "div");
                        builder.AddAttribute(30, "class", "version-compare__item");
                        builder.AddMarkupContent(31, "<span>Instalada</span>\n                ");
                        builder.OpenElement(32, "strong");
                        builder.AddContent(33, "v");
                        builder.AddContent(34, Device.AppVersion);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(35, "\n            ");
                        AddIcon(builder, 36, "chevron-right", 22);
                        builder.AddMarkupContent(39, "\n            ");
                        builder.OpenElement(40, "div");
                        builder.AddAttribute(41, "class", "version-compare__item version-compare__item--new");
                        builder.AddMarkupContent(42, "<span>Disponible</span>\n                ");
                        builder.OpenElement(43, "strong");
                        builder.AddContent(44, "v");
                        // Shows a dash when the session holds no version. The "v" prefix is
                        // emitted either way, so the text reads "v—".
                        builder.AddContent(45, Session.Version?.Version ?? "—");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        // The message paragraph is omitted entirely when the server sent no
                        // message or only whitespace.
                        if (!string.IsNullOrWhiteSpace(Session.Version?.Message))
                        {
                            builder.OpenElement(46, "p");
                            builder.AddAttribute(47, "class", "update-card__message");
                            builder.AddContent(48, Session.Version.Message);
                            builder.CloseElement();
                        }

                        // Read once, because the Notes property re-splits the text on every
                        // access.
                        var notes = Notes;
                        if (notes.Count > 0)
                        {
                            builder.OpenElement(49, "div");
                            builder.AddAttribute(50, "class", "update-notes");
                            builder.AddMarkupContent(51, "<h2>Qué hay de nuevo</h2>\n                ");
                            builder.OpenElement(52, "ul");
                            // Each note reuses sequence numbers 53 to 59. With no keys, items are
                            // matched by position between renders.
                            foreach (var note in notes)
                            {
                                builder.OpenElement(53, "li");
                                AddIcon(builder, 54, "check", 15);
                                builder.AddMarkupContent(57, "\n                            ");
                                builder.OpenElement(58, "span");
                                builder.AddContent(59, note);
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.OpenElement(60, "div");
                        builder.AddAttribute(61, "class", "update-actions");
                        builder.OpenElement(62, "button");
                        builder.AddAttribute(63, "class", "btn btn--primary btn--lg");
                        builder.AddAttribute(64, "type", "button");
                        // The callback is created with this component as its receiver, so the
                        // component re-renders once the handler's task completes, showing the
                        // reset _busy state.
                        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
                        builder.AddAttribute(66, "disabled", _busy);
                        AddIcon(builder, 67, "download", 20);
                        builder.AddMarkupContent(70, "\n                ");
                        builder.AddContent(71, DownloadLabel);
                        builder.CloseElement();

                        // Mandatory updates get no way past this screen except downloading or
                        // checking again.
                        if (!IsMandatory)
                        {
                            builder.OpenElement(72, "button");
                            builder.AddAttribute(73, "class", "btn btn--ghost");
                            builder.AddAttribute(74, "type", "button");
                            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipAsync));
                            builder.AddAttribute(76, "disabled", _busy);
                            // Only the skip button shows a spinner while busy; the other buttons
                            // are just disabled.
                            if (_busy)
                                builder.AddMarkupContent(77, "<span class=\"spinner spinner--sm\"></span>");
                            builder.AddMarkupContent(78, "                    Ahora no\n                ");
                            builder.CloseElement();
                        }

                        builder.OpenElement(79, "button");
                        builder.AddAttribute(80, "class", "btn btn--subtle btn--sm");
                        builder.AddAttribute(81, "type", "button");
                        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAgainAsync));
                        builder.AddAttribute(83, "disabled", _busy);
                        AddIcon(builder, 84, "refresh", 16);
                        builder.AddMarkupContent(87, "\n                Comprobar de nuevo\n            ");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(88, "\n\n        ");

                        builder.OpenElement(89, "p");
                        builder.AddAttribute(90, "class", "update-hint");
                        builder.AddContent(91, IsMandatory
                            ? "Esta actualización es obligatoria: la app seguirá bloqueada hasta que instales la nueva versión."
                            : "Si eliges «Ahora no» la aplicación seguirá funcionando, pero podrías perder acceso a contenido nuevo.");
                        builder.CloseElement();

                        // The progress bar appears only for the in-app installer path. The
                        // launcher path reports no progress. For example, 0.456 renders as value
                        // "46".
                        if (_busy && Installer.IsSupported)
                        {
                            builder.OpenElement(92, "progress");
                            builder.AddAttribute(93, "max", "100");
                            builder.AddAttribute(94, "value", (_progress * 100d).ToString("0"));
                            builder.AddAttribute(95, "style", "width:100%; accent-color:#38bdf8; margin-top:14px;");
                            builder.CloseElement();
                        }

                        // Carries the install outcome or error text set by InstallAsync.
                        if (!string.IsNullOrWhiteSpace(_status))
                        {
                            builder.OpenElement(96, "p");
                            builder.AddAttribute(97, "class", "update-hint");
                            builder.AddContent(98, _status);
                            builder.CloseElement();
                        }

                        builder.OpenElement(99, "footer");
                        builder.AddAttribute(100, "class", "update-footer");
                        AddIcon(builder, 101, "shield", 16);
                        builder.AddMarkupContent(104, "\n            ");
                        builder.AddMarkupContent(105, "<span>Descarga oficial desde el servidor de RaltaTec.</span>");
                        builder.CloseElement();

                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    /// <summary>
                    /// Emits an Icon component using sequence, sequence + 1 and sequence + 2.
                    /// Callers must leave those three numbers free.
                    /// </summary>
                    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
                    {
                        builder.OpenComponent<Icon>(sequence);
                        builder.AddComponentParameter(sequence + 1, "Name", name);
                        builder.AddComponentParameter(sequence + 2, "Size", size);
                        builder.CloseComponent();
                    }

                    /// <summary>
                    /// Lifecycle methods do not re-render on their own after completing. The
                    /// explicit StateHasChanged after the awaited download shows the final _status
                    /// and clears the disabled state.
                    /// </summary>
                    protected override async Task OnAfterRenderAsync(bool firstRender)
                    {
                        if (firstRender && Installer.IsSupported && !_autoStarted)
                        {
                            // Set before awaiting, so the flag is already true while the install
                            // runs.
                            _autoStarted = true;
                            await DownloadAsync();
                            StateHasChanged();
                        }
                    }

                    /// <summary>
                    /// Chooses between the in-app installer and opening the URL externally. With
                    /// the installer, all state handling happens inside InstallAsync.
                    /// </summary>
                    private async Task DownloadAsync()
                    {
                        // Returns right after the install, so the launcher branch below never runs
                        // on supported devices.
                        if (Installer.IsSupported) { await InstallAsync(); return; }

                        var url = Session.Version?.DownloadUrl;
                        if (string.IsNullOrWhiteSpace(url))
                        {
                            Toasts.Warning("El servidor no publicó un enlace de descarga. Contacta con tu distribuidor.");
                            return;
                        }
                        // Set only after the URL check, so a missing link leaves the buttons
                        // enabled and just shows a warning.
                        _busy = true;
                        try
                        {
                            var opened = await Launcher.OpenAsync(url);
                            // If the launcher reports false, it retries once with the same URL.
                            // The success toast follows whenever neither call throws.
                            if (!opened) await Launcher.OpenAsync(url);
                            Toasts.Success("Abriendo la descarga de la actualización…");
                        }
                        catch (Exception ex) { Toasts.Error("No se pudo abrir la descarga: " + ex.Message); }
                        finally { _busy = false; }
                    }

                    /// <summary>
                    /// Downloads and opens the platform installer while reporting progress. The
                    /// outcome is written to both _status and a toast, and _busy is cleared in
                    /// every case.
                    /// </summary>
                    private async Task InstallAsync()
                    {
                        var url = Session.Version?.DownloadUrl;
                        if (string.IsNullOrWhiteSpace(url))
                        {
                            // Stored in _status as well as toasted, so the hint stays on the card
                            // after the toast goes away.
                            _status = "El servidor no publicó un enlace de descarga. Reintenta en unos minutos.";
                            Toasts.Warning(_status);
                            return;
                        }

                        _busy = true;
                        // Reset so a retry starts the bar from zero instead of the previous
                        // attempt's value.
                        _progress = 0;
                        _status = "Descargando actualización…";
                        try
                        {
                            // Values are clamped, so 1.2 shows as 1 and -0.1 as 0. InvokeAsync
                            // queues the re-render on the component's dispatcher instead of
                            // rendering from the reporting thread.
                            var progress = new Progress<double>(value =>
                            {
                                _progress = Math.Clamp(value, 0, 1);
                                InvokeAsync(StateHasChanged);
                            });

                            // The version string may be null when the session has no version; it
                            // is passed through as is.
                            var opened = await Installer.DownloadAndInstallAsync(url, Session.Version?.Version, progress);
                            // A false result is treated as the installer not opening, and the hint
                            // points to the unknown-apps install permission.
                            if (opened)
                            {
                                _status = "Instalador abierto. Confirma la instalación para terminar.";
                                Toasts.Success("Instalador abierto. Confirma la instalación.");
                            }
                            else
                            {
                                _status = "No se pudo abrir el instalador. Activa «Instalar apps desconocidas» para RaltaTec y reintenta.";
                                Toasts.Warning(_status);
                            }
                        }
                        catch (Exception ex)
                        {
                            _status = "No se pudo actualizar: " + ex.Message;
                            Toasts.Error(_status);
                        }
                        finally { _busy = false; }
                    }

                    /// <summary>
                    /// Asks the bootstrapper to carry on past the update and navigates by the
                    /// result. Failures surface as an error toast, and the page stays where it is.
                    /// </summary>
                    private async Task SkipAsync()
                    {
                        _busy = true;
                        try { Route(await Bootstrap.ContinueAfterUpdateAsync()); }
                        catch (Exception ex) { Toasts.Error("No se pudo continuar: " + ex.Message); }
                        finally { _busy = false; }
                    }

                    /// <summary>
                    /// Forces a fresh boot check. This method has no catch, so an exception from
                    /// BootAsync propagates after _busy is reset in finally.
                    /// </summary>
                    private async Task CheckAgainAsync()
                    {
                        _busy = true;
                        try
                        {
                            var result = await Bootstrap.BootAsync(forceRefresh: true);
                            // Only UpdateRequired counts as still outdated; any other status
                            // produces the up-to-date toast.
                            if (result.Status != BootStatus.UpdateRequired)
                                Toasts.Success("La aplicación ya está actualizada.");
                            else
                                Toasts.Warning("Sigue disponible una versión más reciente.");
                            // onlyWhenDifferent stops an UpdateRequired result from navigating to
                            // /update while already on it.
                            Route(result, onlyWhenDifferent: true);
                        }
                        finally { _busy = false; }
                    }

                    /// <summary>
                    /// Maps a boot status to a route: Ready goes to /home, NeedsLogin to
                    /// /activation and Error to the root. UpdateRequired goes to /update unless
                    /// suppressed.
                    /// </summary>
                    private void Route(BootResult result, bool onlyWhenDifferent = false)
                    {
                        string? where = result.Status switch
                        {
                            BootStatus.Ready => "/home",
                            BootStatus.NeedsLogin => "/activation",
                            BootStatus.UpdateRequired => onlyWhenDifferent ? null : "/update",
                            BootStatus.Error => "/",
                            _ => null
                        };
                        // A null target, from an unlisted status or a suppressed UpdateRequired,
                        // leaves the user on this page.
                        if (where is not null) Nav.NavigateTo(where);
                    }
                }
