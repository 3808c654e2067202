using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Construye la lista de eventos deportivos en vivo de la sección Deportes.
/// Función PURA (sin estado ni I/O): recibe los eventos, los canales de la guía y,
/// opcionalmente, el canal reproducido. Deja un evento en vivo por <c>ChannelId</c>
/// y AGREGA alternativas reales: otros canales que emiten los mismos equipos dentro
/// de la ventana de partido (el mismo partido emitido por varios canales). El evento
/// se normaliza con <see cref="SportsEventsService.ToLiveChannel"/>; el canal de la
/// guía aporta la identidad.
/// </summary>
public static class SportsLiveList
{
    /// <summary>Clave de <see cref="Channel.Extra"/> que marca un canal como deportivo.</summary>
    public const string SportsExtraKey = "sports";

    /// <summary>¿El evento está en vivo en <paramref name="now"/>?</summary>
    public static bool IsLiveAt(this SportsEventInfo info, DateTimeOffset now) =>
        info.StartsAt <= now && info.EndsAt > now;

    /// <param name="events">Eventos deportivos; solo se listan los que están en vivo en <paramref name="now"/>.</param>
    /// <param name="guide">Canales de la guía, indexados por <c>Id</c> (gana el primero de cada Id).</param>
    /// <param name="currentChannelId">El canal reproducido, si lo hay: si no está ya en la lista y existe
    /// en la guía, se incluye al principio.</param>
    /// <param name="now">Reloj inyectable.</param>
    public static IReadOnlyList<LiveChannel> Build(
        IEnumerable<SportsEventInfo> events,
        IEnumerable<LiveChannel> guide,
        string? currentChannelId,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(guide);

        // Ids match case-insensitively, and TryAdd keeps the first channel for each Id, so later
        // duplicates in the guide are ignored.
        var guideById = new Dictionary<string, LiveChannel>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in guide)
            guideById.TryAdd(channel.Id, channel);

        // Un evento por canal (gana el de inicio más reciente).
        var deduped = events
            .Where(info => !string.IsNullOrWhiteSpace(info.ChannelId) && info.IsLiveAt(now))
            .GroupBy(info => info.ChannelId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(info => info.StartsAt).First())
            .OrderBy(info => info.StartsAt)
            .ThenBy(info => info.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Alternativas: otros eventos del mismo partido emitidos por otros canales
        // (ventana de partido + mismos equipos).
        var all = events.ToList();
        // Alternates are searched across every event, live or not, so the start-time window in
        // WithAlternates is their only time filter.
        var list = deduped.Select(info => WithAlternates(FromEvent(info, guideById.GetValueOrDefault(info.ChannelId)), info, all)).ToList();

        // Incluir el canal reproducido de la guía si no está ya en la lista.
        if (!string.IsNullOrWhiteSpace(currentChannelId)
            && !list.Any(channel => string.Equals(channel.Id, currentChannelId, StringComparison.OrdinalIgnoreCase))
            && guideById.TryGetValue(currentChannelId, out var current))
            list.Insert(0, current);

        // The inserted current channel is the guide entry as it stands, with no event data and no
        // alternates.
        return list;
    }

    /// <summary>¿Es una entrada de la sección Deportes?</summary>
    public static bool IsSportsEntry(LiveChannel channel) =>
        channel.Channel.Extra?.TryGetValue(SportsExtraKey, out var value) == true
        && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    // IDs de otros canales que emiten el mismo partido (máx. 8), guardados en el
    // Extra "alt" como texto separado por comas.
    private static LiveChannel WithAlternates(LiveChannel channel, SportsEventInfo info, IReadOnlyList<SportsEventInfo> all)
    {
        if (string.IsNullOrWhiteSpace(info.HomeTeam) || string.IsNullOrWhiteSpace(info.AwayTeam))
            return channel;

        // Start times are compared as an absolute difference, so kickoffs at 20:00 and 20:30 match
        // in either order when MatchWindow is at least 30 minutes. Ids keep the event-list order,
        // are deduplicated case-insensitively and are capped at 8.
        var alternates = all
            .Where(other =>
                !string.IsNullOrWhiteSpace(other.ChannelId)
                && !string.Equals(other.ChannelId, info.ChannelId, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(other.HomeTeam)
                && !string.IsNullOrWhiteSpace(other.AwayTeam)
                && (other.StartsAt - info.StartsAt).Duration() <= SportsMatchBuilder.MatchWindow
                && SportsTeamNames.SamePair(info.HomeTeam, info.AwayTeam, other.HomeTeam, other.AwayTeam))
            .Select(other => other.ChannelId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();

        // With no alternates the channel is returned untouched, so no "alt" key is written.
        if (alternates.Length == 0)
            return channel;

        // A copy is edited so the incoming Extra is not mutated, and any existing "alt" value is
        // overwritten.
        var extra = new Dictionary<string, string>(channel.Channel.Extra ?? [], StringComparer.OrdinalIgnoreCase)
        {
            ["alt"] = string.Join(',', alternates)
        };
        return channel with { Channel = channel.Channel with { Extra = extra } };
    }

    private static LiveChannel FromEvent(SportsEventInfo info, LiveChannel? guide)
    {
        var normalized = SportsEventsService.ToLiveChannel(info);
        // Without a guide entry, the event's own channel is used.
        if (guide is null) return normalized;

        // El Extra del evento gana al de la guía; la liga del evento, si la trae,
        // fija la clave "league".
        var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The merge order sets precedence: guide values go in first, event values replace them,
        // and then the event league replaces both.
        if (guide.Channel.Extra is { } guideExtra)
            foreach (var kv in guideExtra)
                extra[kv.Key] = kv.Value;
        foreach (var kv in normalized.Channel.Extra)
            extra[kv.Key] = kv.Value;
        if (!string.IsNullOrWhiteSpace(info.League))
            extra["league"] = info.League;
        // Identity comes from the guide channel, and the programme list comes from the event.
        return new LiveChannel(guide.Channel with { Extra = extra }, normalized.Programs);
    }
}
