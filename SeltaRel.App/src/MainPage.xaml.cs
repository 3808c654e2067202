/*
 * Records every WebView2 process failure as a crash report once the Blazor web view is ready, and
 * reloads the web view when a renderer died or stopped responding.
 */
using Microsoft.Web.WebView2.Core;

namespace SeltaRel.App;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
        blazorWebView.BlazorWebViewInitialized += (_, args) =>
        {
            // Un proceso renderer caído deja la ventana en blanco; se registra
            // (diagnóstico) y se recarga esa WebView2 sobre el hilo de UI.
            args.WebView.CoreWebView2.ProcessFailed += (sender, failure) =>
            {
                Services.AppCrashReporting.Record(
                    new InvalidOperationException($"WebView2: {failure.ProcessFailedKind}"),
                    $"motivo={failure.Reason} código={failure.ExitCode} proceso={failure.ProcessDescription}");
                // Other failure kinds are recorded but not reloaded.
                if (failure.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
                    or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                    or CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Errors from Reload are swallowed so this callback never throws.
                        try { sender.Reload(); } catch { }
                    });
                }
            };
        };
    }
}
