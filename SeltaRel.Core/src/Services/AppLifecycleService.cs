/*
 * Relays app-resume notifications to subscribers of the Resumed event.
 */
namespace SeltaRel.Core.Services;

public sealed class AppLifecycleService
{
    public event Action? Resumed;

    public void NotifyResumed()
    {
        Resumed?.Invoke();
    }
}
