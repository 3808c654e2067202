namespace SeltaRel.Core.Services;

/// <summary>
/// Ligas del desplegable de la agenda de deportes. Es el catálogo de
/// <see cref="SportsStandings.Leagues"/> mapeado a su forma de agenda, más ligas
/// de calendario/resultados adicionales (Copa Libertadores, Europa League,
/// Ligue 1, torneos de selecciones…).
/// </summary>
public static class SportsAgendaLeagues
{
    /// <param name="Key">Identificador estable de la liga.</param>
    /// <param name="Name">Nombre del desplegable.</param>
    /// <param name="SportKind">Deporte genérico (p.ej. soccer).</param>
    /// <param name="EspnPath">Ruta del site API de ESPN.</param>
    public sealed record League(string Key, string Name, string SportKind, string EspnPath);

    /// <summary>
    /// Built once when the type initialises. Standings leagues come first in their catalogue order,
    /// then the extras below in the order listed. Keys are not deduplicated across the two parts.
    /// EspnPath has the form sport/league-code. Adding an extra league here leaves the standings
    /// catalogue unchanged.
    /// </summary>
    public static readonly IReadOnlyList<League> All =
    [
        .. SportsStandings.Leagues.Select(item => new League(item.Key, item.Name, item.SportKind, item.EspnPath)),
        new("libertadores", "Copa Libertadores", "soccer", "soccer/conmebol.libertadores"),
        new("europa", "Europa League", "soccer", "soccer/uefa.europa"),
        new("ligue-1", "Ligue 1", "soccer", "soccer/fra.1"),
        new("brasileirao", "Brasileirão", "soccer", "soccer/bra.1"),
        new("fifa-friendly", "Amistosos internacionales", "soccer", "soccer/fifa.friendly"),
        new("concacaf-nations", "Liga de Naciones Concacaf", "soccer", "soccer/concacaf.nations.league"),
        new("uefa-nations", "Liga de Naciones UEFA", "soccer", "soccer/uefa.nations"),
        new("concacaf-gold", "Copa Oro", "soccer", "soccer/concacaf.gold"),
        new("worldq-concacaf", "Eliminatorias Concacaf", "soccer", "soccer/fifa.worldq.concacaf"),
        new("worldq-conmebol", "Eliminatorias Conmebol", "soccer", "soccer/fifa.worldq.conmebol")
    ];
}
