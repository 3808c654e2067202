/*
 * Startup page that runs the bootstrap service once when it initializes and shows a four-step
 * progress list while it runs. When booting ends, the page either navigates to a route chosen from
 * the boot result or shows an error panel with retry and demo options. BootAsync starts
 * Bootstrap.BootAsync and AnimateAsync together, and both write _stage, which only ever grows
 * through Math.Max. The render tree reads _stage, _error and Session.IsDemo. Dispose unsubscribes
 * from Session.Changed and cancels _cts, which stops pending delays and skips navigation and
 * re-rendering once the page is gone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Layout;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Pantalla de bienvenida: limpia, centrada y con una barra de progreso suave
/// mientras se prepara el dispositivo y se valida la licencia.
/// </summary>
[Layout(typeof(BlankLayout))]
[Route("/")]
public class Splash : ComponentBase, IDisposable
{
    /// <summary>
    /// The step count drives the list loop, and BootAsync uses Steps.Length - 1 (3) as the final
    /// stage once booting returns.
    /// </summary>
    private static readonly string[] Steps =
    {
        "Leyendo tu código de suscriptor",
        "Comprobando la versión de la aplicación",
        "Validando la licencia",
        "Preparando tu catálogo"
    };

    /// <summary>
    /// Cancelled only in Dispose; its token goes to the boot call and every delay, and it is
    /// checked after awaits before touching state or navigating.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private int _stage;                 // 0..Steps.Length-1 (paso que se está mostrando)
    /// <summary>
    /// Guards BootAsync against re-entry, for example a retry clicked while a boot is already
    /// running.
    /// </summary>
    private bool _booting;
    /// <summary>
    /// Any non-null value switches the render tree from the progress view to the error panel.
    /// </summary>
    private string? _error;
    private string? _errorDetails;

    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDeviceEnvironment Device { get; set; } = default!;
    [Inject] private IAppSettings Settings { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;
    [Inject] private BootstrapService Bootstrap { get; set; } = default!;

    // El destino inicial se resuelve desde los ajustes en tiempo de ejecución.
    private string StartScreenRoute => Settings.StartScreen switch
    {
        "live" => "/live",
        "sports" => "/sports",
        "catalog" => "/movies",
        _ => "/home",
    };

    /// <summary>
    /// Only stages 0 to 3 are ever reached, so the default arm is the title for the final stage 3.
    /// </summary>
    private string StageTitle => _stage switch
    {
        0 => "Preparando tu dispositivo",
        1 => "Buscando actualizaciones",
        2 => "Verificando tu licencia",
        _ => "Todo listo",
    };

    private string StageDescription => _stage switch
    {
        0 => "Estamos leyendo la información segura de esta pantalla.",
        1 => "Conectando con los servidores de RalvedorTv.",
        2 => "Comprobando el estado de tu suscripción.",
        _ => "Abriendo tu entretenimiento…",
    };

    /// <summary>
    /// Sequence numbers are fixed literals, and the loop body reuses 22 to 33 for every item, which
    /// keeps Blazor's diffing stable; they must not be computed from the loop index.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "RalvedorTv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "boot-screen");
        builder.AddMarkupContent(6, "<div class=\"boot-screen__glow boot-screen__glow--one\"></div>\n    <div class=\"boot-screen__glow boot-screen__glow--two\"></div>\n\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "boot-card");
        builder.AddMarkupContent(9, "<div class=\"boot-brand\"><span class=\"boot-brand__mark\">J</span>\n            <div class=\"boot-brand__text\"><span class=\"boot-brand__name\">RALVEDOR<span>TV</span></span>\n                <span class=\"boot-brand__tagline\">Tu estadio, en cualquier pantalla</span></div></div>");

        if (_error == null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "boot-progress");
            builder.AddMarkupContent(12, "<div class=\"boot-orbit\"><div class=\"boot-orbit__ring\"></div>\n                    <div class=\"boot-orbit__core\">JP</div></div>\n                ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "boot-progress__text");
            builder.OpenElement(15, "h1");
            builder.AddContent(16, StageTitle);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n                    ");
            builder.OpenElement(18, "p");
            builder.AddContent(19, StageDescription);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "ol");
            builder.AddAttribute(21, "class", "boot-steps");
            for (int i = 0; i < Steps.Length; i++)
            {
                int index = i;
                builder.OpenElement(22, "li");
                builder.AddAttribute(23, "class", "boot-step " + StepClass(index));
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "boot-step__icon");
                // Icon rule, matching StepClass: with _stage = 2, steps 0 and 1 get a check, step
                // 2 a spinner and step 3 a dot.
                if (index < _stage)
                {
                    builder.OpenComponent<Icon>(26);
                    builder.AddComponentParameter(27, "Name", "check");
                    builder.AddComponentParameter(28, "Size", 14);
                    builder.CloseComponent();
                }
                else if (index == _stage)
                {
                    builder.AddMarkupContent(29, "<span class=\"spinner spinner--sm\"></span>");
                }
                else
                {
                    builder.AddMarkupContent(30, "<span class=\"boot-step__dot\"></span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n                        ");
                builder.OpenElement(32, "span");
                builder.AddContent(33, Steps[index]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(34, "<div class=\"boot-skeleton\"><div class=\"skeleton skeleton--bar\"></div>\n                <div class=\"skeleton skeleton--bar skeleton--short\"></div></div>");
        }
        else
        {
            builder.OpenComponent<ErrorPanel>(35);
            builder.AddComponentParameter(36, "Title", "No pudimos iniciar RalvedorTv");
            builder.AddComponentParameter(37, "Message", _error);
            builder.AddComponentParameter(38, "Details", _errorDetails);
            builder.AddComponentParameter(39, "Busy", _booting);
            builder.AddComponentParameter(40, "OnRetry", EventCallback.Factory.Create(this, RetryAsync));
            builder.AddComponentParameter(41, "SecondaryText", "Probar modo demostración");
            builder.AddComponentParameter(42, "OnSecondary", EventCallback.Factory.Create(this, StartDemoAsync));
            builder.CloseComponent();

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "boot-error-note");
            builder.OpenComponent<Icon>(45);
            builder.AddComponentParameter(46, "Name", "shield");
            builder.AddComponentParameter(47, "Size", 18);
            builder.CloseComponent();
            builder.AddMarkupContent(48, "\n                ");
            builder.AddMarkupContent(49, "<span>El modo demostración usa un catálogo ficticio y no requiere conexión ni licencia.</span>");
            builder.CloseElement();
        }

        builder.OpenElement(50, "footer");
        builder.AddAttribute(51, "class", "boot-footer");
        builder.OpenElement(52, "span");
        builder.AddContent(53, "v");
        builder.AddContent(54, Device.AppVersion);
        builder.AddContent(55, " (");
        builder.AddContent(56, Device.AppBuild);
        builder.AddContent(57, ")");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n            ");
        builder.AddMarkupContent(59, "<span class=\"boot-footer__sep\">·</span>\n            ");
        builder.OpenElement(60, "span");
        builder.AddContent(61, Device.PlatformName);
        builder.CloseElement();
        // Kept current during the page's life because the Session.Changed handler re-renders.
        if (Session.IsDemo)
        {
            builder.AddMarkupContent(62, "<span class=\"chip chip--demo\">DEMO</span>");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before booting means session changes raised during the boot already trigger
        // a re-render.
        Session.Changed += OnSessionChanged;
        await BootAsync();
    }

    private async Task BootAsync()
    {
        // Un reintento mientras el arranque sigue en curso se descarta.
        if (_booting)
        {
            return;
        }
        // Resetting error, details and stage before the first await clears any previous error
        // panel, so a retry shows the progress view from step 0.
        _booting = true;
        _error = null;
        _errorDetails = null;
        _stage = 0;
        await InvokeAsync(StateHasChanged);

        try
        {
            // The boot call and the animation run concurrently, and AnimateAsync polls bootTask to
            // decide whether to advance.
            var bootTask = Bootstrap.BootAsync(false, _cts.Token);
            var animation = AnimateAsync(bootTask);

            var result = await bootTask;
            // Waiting for the animation after the boot means no delayed stage update can land
            // after the final stage is set; this can add up to one 520 ms delay.
            await animation;
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            // Jumps straight to stage 3, so every earlier step shows as done even when the boot
            // finished before the animation advanced.
            _stage = Math.Max(_stage, Steps.Length - 1);
            StateHasChanged();

            switch (result.Status)
            {
                case BootStatus.Ready:
                    // The short pause lets the final state paint before navigating; if the page is
                    // disposed, the delay throws OperationCanceledException, which is caught below
                    // and navigation is skipped.
                    await Task.Delay(80, _cts.Token);
                    Nav.NavigateTo(StartScreenRoute);
                    break;
                case BootStatus.NeedsLogin:
                    await Task.Delay(60, _cts.Token);
                    Nav.NavigateTo("/activation");
                    break;
                case BootStatus.UpdateRequired:
                    await Task.Delay(60, _cts.Token);
                    Nav.NavigateTo("/update");
                    break;
                case BootStatus.Error:
                    // Message precedence: the result's message first, then the session's, then
                    // fixed text.
                    _error = result.ErrorMessage ?? Session.ErrorMessage
                             ?? "No se pudo conectar con los servidores de RalvedorTv.";
                    _errorDetails = BuildErrorDetails();
                    break;
                default:
                    // Any other status lands here; _errorDetails stays null because it was reset
                    // at the start.
                    _error = "El inicio no terminó correctamente. Inténtalo de nuevo.";
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Navegación cancelada: nada que hacer.
        }
        catch (Exception ex)
        {
            // Only the exception message is shown as details, not the exception type or stack.
            _error = "Ocurrió un error inesperado al iniciar la aplicación.";
            _errorDetails = ex.Message;
        }
        finally
        {
            // Clearing the flag in finally lets a retry run after every outcome, including
            // cancellation and exceptions.
            _booting = false;
            // After disposal, the page skips the final render.
            if (!_cts.IsCancellationRequested)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Advances at most twice: to stage 1 after about 520 ms and to stage 2 after about 1040 ms,
    /// each only if the boot is still running. For a 700 ms boot, stage 1 appears at 520 ms, the
    /// second delay runs to 1040 ms, the loop sees completion and stops, and BootAsync then sets
    /// stage 3.
    /// </summary>
    private async Task AnimateAsync(Task bootTask)
    {
        try
        {
            // Avanza los pasos intermedios mientras el arranque sigue en curso.
            for (int step = 1; step <= 2; step++)
            {
                if (bootTask.IsCompleted)
                {
                    break;
                }
                await Task.Delay(520, _cts.Token);
                if (bootTask.IsCompleted)
                {
                    break;
                }
                // A per-iteration copy for the lambda passed to InvokeAsync.
                int next = step;
                // Marshalled through InvokeAsync because the continuation may run off the
                // renderer's context; Math.Max stops a late update from lowering a stage that
                // BootAsync already raised.
                await InvokeAsync(() => { _stage = Math.Max(_stage, next); StateHasChanged(); });
            }
        }
        catch (OperationCanceledException) { /* navegación cancelada */ }
    }

    /// <summary>
    /// Reruns the full boot, but it is silently ignored while a boot is already in progress.
    /// </summary>
    private async Task RetryAsync()
    {
        await BootAsync();
    }

    private async Task StartDemoAsync()
    {
        // Both demo flags are set before the boot reruns, so the new boot starts with demo mode
        // already enabled.
        Settings.DemoMode = true;
        Settings.DemoLicenseValid = true;
        Toasts.Show("Modo demostración activado.", ToastKind.Success);
        await BootAsync();
    }

    /// <summary>
    /// Builds the details as newline-joined lines: the session error if it is not blank, then
    /// platform and version, then a fixed note. The session message can therefore appear in both
    /// the message and the details.
    /// </summary>
    private string BuildErrorDetails()
    {
        var lines = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(Session.ErrorMessage))
        {
            lines.Add(Session.ErrorMessage);
        }
        lines.Add("Plataforma: " + Device.PlatformName + " · v" + Device.AppVersion);
        lines.Add("Se intentaron todos los servidores configurados.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Pending steps get an empty class, which leaves a trailing space in "boot-step ".
    /// </summary>
    private string StepClass(int index) => index < _stage ? "is-done"
                                            : index == _stage ? "is-active" : string.Empty;

    /// <summary>
    /// The task from InvokeAsync is discarded on purpose, because the event handler is synchronous.
    /// </summary>
    private void OnSessionChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// The handler is removed first so no re-render is queued for a disposed page, and cancelling
    /// before disposing lets pending delays observe the cancellation.
    /// </summary>
    public void Dispose()
    {
        Session.Changed -= OnSessionChanged;
        _cts.Cancel();
        _cts.Dispose();
    }
}
