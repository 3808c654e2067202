namespace SeltaRel.Core.Services;

/// <summary>The teams, competition, time, signal, quality and language pieces of an event line.</summary>
public sealed record SportsEventName(
    string Teams,
    string? League,
    string Time,
    string? Signal,
    string? Quality = null,
    string? Language = null)
{
    /// <summary>Teams, competition, time and signal, skipping the empty ones.</summary>
    public string Display => string.Join(" · ", new[] { Teams, League, Time, Signal }.Where(part => !string.IsNullOrWhiteSpace(part)));
}
