namespace SeltaRel.Core.Models;

/// <summary>
/// One stat row of a sports match's summary panel (shots/fouls/corners/
/// possession/passes/…) as ESPN's public API serves it: <c>Label</c> is the
/// metric's English code from ESPN; <c>Home</c>/<c>Away</c> are ESPN's
/// <c>displayValue</c>.
/// </summary>
public sealed record SportsStatLine(string Label, string Home, string Away);
