// Stand-in for the MAUI BlazorWebView host: the Windows head's MauiExternalLauncher asks the OS to
// open a URL; here the browser the user sits at opens it, through InteropService's "openExternal".
using Microsoft.AspNetCore.Components.Server.Circuits;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Services;

namespace SeltaRel.Host.Services;

/// <summary>
/// Registered as a singleton, like the Windows launcher. <see cref="InteropService"/> is scoped to a
/// circuit, so the launcher takes the one of the circuit whose event is running, which
/// <see cref="CircuitServicesAccessor"/> carries.
/// </summary>
public sealed class HostExternalLauncher(CircuitServicesAccessor circuit) : IExternalLauncher
{
    public async Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return false;

        var interop = circuit.Services?.GetService<InteropService>();
        if (interop is null)
            return false;

        // InteropService turns interop failures into a no-op, so reaching here counts as opened.
        await interop.OpenExternalAsync(url, cancellationToken);
        return true;
    }
}

/// <summary>The service provider of the circuit whose inbound activity (an event, a JS call) is running.</summary>
public sealed class CircuitServicesAccessor
{
    private static readonly AsyncLocal<IServiceProvider?> Current = new();

    public IServiceProvider? Services
    {
        get => Current.Value;
        set => Current.Value = value;
    }
}

/// <summary>Sets <see cref="CircuitServicesAccessor.Services"/> around each inbound activity of its circuit.</summary>
public sealed class CircuitServicesHandler(IServiceProvider services, CircuitServicesAccessor accessor) : CircuitHandler
{
    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(
        Func<CircuitInboundActivityContext, Task> next) =>
        async context =>
        {
            accessor.Services = services;
            await next(context);
            accessor.Services = null;
        };
}
