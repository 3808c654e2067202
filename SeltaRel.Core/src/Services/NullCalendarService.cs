namespace SeltaRel.Core.Services;

/// <summary>Implementación inerte: los proyectos sin plataforma concreta no ofrecen el acceso.</summary>
internal sealed class NullCalendarService : ICalendarService
{
    public bool IsSupported => false;

    /// <summary>
    /// Always returns false and never uses the entry.
    /// </summary>
    public Task<bool> AddAsync(CalendarEntry entry, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
