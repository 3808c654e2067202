using System.Runtime.InteropServices;

namespace SeltaRel.App;

/// <summary>SetThreadExecutionState keeps display/system awake without
/// simulating input. The state is always set from the main thread.</summary>
public sealed class WindowsScreenAwake : SeltaRel.Core.Services.IScreenAwake
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint executionState);

    public bool IsSupported => true;

    /// <summary>
    /// Execution state belongs to the calling thread, so clearing must run on the same thread that
    /// set it. Passing EsContinuous alone drops the display and system requirements.
    /// </summary>
    public void Set(bool active) =>
        MainThread.BeginInvokeOnMainThread(() => SetThreadExecutionState(
            active ? EsContinuous | EsDisplayRequired | EsSystemRequired : EsContinuous));
}
