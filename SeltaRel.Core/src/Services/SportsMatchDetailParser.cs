/*
 * Turns a parsed JSON game summary into a SportsMatchDetail with Spanish labels. The detail holds
 * state, venue, attendance, side-by-side team stats, key events, lineups, recent form and stat
 * leaders. Parse first resolves home and away team ids and names from the boxscore teams and hands
 * them to the event, form and leader readers; the stat and lineup readers check each entry's
 * homeAway flag themselves. All lookups go through Prop, Items and Text, which give a default
 * element, an empty sequence or null when a property is absent or of the wrong kind, so a missing
 * section yields an empty list or null.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public static class SportsMatchDetailParser
{
  /// <summary>
  /// The order here sets the order of the stat lines. A stat appears only if its key is listed and
  /// both teams report it. Hyphenated keys are matched as literal stat names. One table serves
  /// several sports, so "totalShots" and "shotsTotal" both map to "Tiros".
  /// </summary>
  private static readonly (string Key, string Label)[] Curated =
  [
    ("possessionPct", "Posesión"),
    ("totalShots", "Tiros"),
    ("shotsOnTarget", "Tiros a puerta"),
    ("wonCorners", "Córners"),
    ("foulsCommitted", "Faltas"),
    ("yellowCards", "Tarjetas amarillas"),
    ("redCards", "Tarjetas rojas"),
    ("offsides", "Fueras de juego"),
    ("saves", "Paradas"),
    ("passPct", "Precisión de pase"),
    ("fieldGoalsMade-fieldGoalsAttempted", "Tiros de campo"),
    ("fieldGoalPct", "% tiros de campo"),
    ("threePointFieldGoalsMade-threePointFieldGoalsAttempted", "Triples"),
    ("freeThrowsMade-freeThrowsAttempted", "Tiros libres"),
    ("totalRebounds", "Rebotes"),
    ("assists", "Asistencias"),
    ("steals", "Robos"),
    ("blocks", "Tapones"),
    ("totalTurnovers", "Pérdidas"),
    ("pointsInPaint", "Puntos en la pintura"),
    ("largestLead", "Mayor ventaja"),
    ("firstDowns", "Primeros downs"),
    ("totalYards", "Yardas totales"),
    ("netPassingYards", "Yardas por pase"),
    ("rushingYards", "Yardas por tierra"),
    ("turnovers", "Pérdidas de balón"),
    ("possessionTime", "Tiempo de posesión"),
    ("hits", "Hits"),
    ("errors", "Errores"),
    ("shotsTotal", "Tiros"),
    ("powerPlayGoals", "Goles en power play"),
    ("penaltyMinutes", "Minutos de castigo"),
    ("faceoffsWon", "Faceoffs ganados")
  ];

  public static SportsMatchDetail Parse(JsonElement root, string matchId)
  {
    var sides = TeamSides(root);
    // Attendance is kept only when it is a positive Int32; zero, negative, missing or non-integer
    // values become null.
    return new SportsMatchDetail(matchId, ReadState(root), Text(Prop(Prop(root, "gameInfo"), "venue"), "fullName"), Int(Prop(root, "gameInfo"), "attendance") is > 0 and var count ? count : null, ReadStats(root), ReadEvents(root, sides), ReadLineup(root, "home"), ReadLineup(root, "away"), ReadForm(root, sides.HomeId), ReadForm(root, sides.AwayId), ReadLeaders(root, sides));
  }

  public static string? ReadState(JsonElement root)
  {
    var competitions = Prop(Prop(root, "header"), "competitions");
    // Only the first competition is read; an absent or empty array gives a null state.
    if (competitions.ValueKind != JsonValueKind.Array || competitions.GetArrayLength() == 0) return null;
    return Text(Prop(Prop(competitions[0], "status"), "type"), "state");
  }

  /// <summary>
  /// Any entry whose homeAway is not exactly "home", including a missing flag, fills the away slot,
  /// and a later entry overwrites an earlier one for the same slot.
  /// </summary>
  private static Sides TeamSides(JsonElement root)
  {
    string? home = null, away = null, homeName = null, awayName = null;
    foreach (var item in Items(Prop(Prop(root, "boxscore"), "teams")))
    {
      var team = Prop(item, "team");
      if (Text(item, "homeAway") == "home") { home = Text(team, "id"); homeName = Text(team, "displayName"); }
      else { away = Text(team, "id"); awayName = Text(team, "displayName"); }
    }
    return new(home, away, homeName, awayName);
  }

  private static IReadOnlyList<SportsStatLine> ReadStats(JsonElement root)
  {
    Dictionary<string, string>? home = null, away = null;
    foreach (var item in Items(Prop(Prop(root, "boxscore"), "teams")))
    {
      // If a stat name repeats within a team, the last formatted value wins.
      var values = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var stat in Items(Prop(item, "statistics")))
      {
        var name = Text(stat, "name"); var value = Text(stat, "displayValue");
        if (name is not null && value is not null) values[name] = Format(name, value);
      }
      if (Text(item, "homeAway") == "home") home = values; else away = values;
    }
    // If either side has no boxscore entry, no stat lines are produced at all.
    if (home is null || away is null) return [];
    return Curated.Where(item => home.ContainsKey(item.Key) && away.ContainsKey(item.Key)).Select(item => new SportsStatLine(item.Label, home[item.Key], away[item.Key])).ToArray();
  }

  /// <summary>
  /// Names ending in "Pct" are parsed with the invariant culture, and values up to 1 are treated as
  /// fractions. For example, "0.527" becomes 52.7, then "53%", while "58.3" becomes "58%".
  /// Math.Round uses banker's rounding, so 52.5 gives "52%". Values that do not parse as numbers
  /// pass through unchanged.
  /// </summary>
  private static string Format(string name, string value) =>
    name.EndsWith("Pct", StringComparison.Ordinal) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
      ? $"{Math.Round(number <= 1 ? number * 100 : number):0}%"
      : value;

  private static IReadOnlyList<SportsKeyEvent> ReadEvents(JsonElement root, Sides sides)
  {
    var items = new List<SportsKeyEvent>();
    foreach (var item in Items(Prop(root, "keyEvents")))
    {
      var raw = Text(Prop(item, "type"), "text")?.ToLowerInvariant() ?? string.Empty;
      // The checks run in order on the lowercased text and the first match wins. For example, "own
      // goal" is tested before the "goal" prefix, so it is not counted as a plain goal. Penalty
      // text without "scored" falls through to the later checks.
      var kind = raw.Contains("own goal") ? "own-goal" : raw.Contains("penalty") && raw.Contains("scored") ? "penalty" : raw.StartsWith("goal", StringComparison.Ordinal) ? "goal" : raw.Contains("yellow") ? "yellow" : raw.Contains("red") ? "red" : null;
      if (kind is null) continue;
      var teamName = Text(Prop(item, "team"), "displayName");
      // The side is matched by team display name, ignoring case, rather than by id; events whose
      // team matches neither name are dropped.
      var side = string.Equals(teamName, sides.HomeName, StringComparison.OrdinalIgnoreCase) ? "home" : string.Equals(teamName, sides.AwayName, StringComparison.OrdinalIgnoreCase) ? "away" : null;
      if (side is null) continue;
      // Takes the first participant with a non-blank name, or null when none has one.
      var player = Items(Prop(item, "participants")).Select(participant => Text(Prop(participant, "athlete"), "displayName")).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
      items.Add(new(Text(Prop(item, "clock"), "displayValue") ?? string.Empty, kind, side, player));
    }
    return items;
  }

  /// <summary>
  /// Returns null when no roster carries the requested homeAway value; the default element from
  /// FirstOrDefault fails the Object check.
  /// </summary>
  private static SportsLineup? ReadLineup(JsonElement root, string side)
  {
    var entry = Items(Prop(root, "rosters")).FirstOrDefault(item => Text(item, "homeAway") == side);
    if (entry.ValueKind != JsonValueKind.Object) return null;
    var starters = new List<SportsLineupPlayer>(); var substitutes = new List<SportsLineupPlayer>();
    foreach (var item in Items(Prop(entry, "roster")))
    {
      var name = Text(Prop(item, "athlete"), "displayName");
      if (string.IsNullOrWhiteSpace(name)) continue;
      // A player without a true "starter" flag goes to the substitutes list, and a missing
      // "subbedIn" reads as false. Entries with blank names were skipped above.
      var player = new SportsLineupPlayer(name, Text(item, "jersey"), Text(Prop(item, "position"), "abbreviation"), Bool(item, "subbedIn"));
      (Bool(item, "starter") ? starters : substitutes).Add(player);
    }
    // A roster with no named players gives null rather than an empty lineup.
    return starters.Count == 0 && substitutes.Count == 0 ? null : new SportsLineup(Text(entry, "formation"), starters, substitutes);
  }

  private static IReadOnlyList<SportsFormGame> ReadForm(JsonElement root, string? teamId)
  {
    if (teamId is null) return [];
    // Ids compare as text; because Text returns raw text for numbers, a numeric id 123 still
    // matches "123".
    var entry = Items(Prop(root, "lastFiveGames")).FirstOrDefault(item => Text(Prop(item, "team"), "id") == teamId);
    var values = new List<SportsFormGame>();
    // At most the first five games are kept, in source order.
    values.AddRange(Items(Prop(entry, "events")).Select(game =>
    {
      var result = Text(game, "gameResult");
      // W, L and D/T map to G, P and E; any other code passes through as is, and a missing result
      // becomes "-".
      var code = result switch { "W" => "G", "L" => "P", "D" or "T" => "E", _ => result ?? "-" };
      // The game counts as home unless atVs is exactly "@", so a missing value reads as home.
      return new SportsFormGame(code, Text(game, "score"), Text(Prop(game, "opponent"), "displayName"), Text(game, "atVs") != "@");
    }).Take(5));
    return values;
  }

  /// <summary>
  /// Keys ignore case; leader categories not listed here are dropped from the output.
  /// </summary>
  private static readonly Dictionary<string, string> LeaderCategories = new(StringComparer.OrdinalIgnoreCase)
  {
    ["Points"] = "Puntos", ["Assists"] = "Asistencias", ["Rebounds"] = "Rebotes",
    ["Passing Yards"] = "Yardas de pase", ["Rushing Yards"] = "Yardas por tierra", ["Receiving Yards"] = "Yardas recibidas",
    ["Goals"] = "Goles", ["Batting Average"] = "Promedio de bateo", ["Home Runs"] = "Jonrones"
  };

  private static IReadOnlyList<SportsLeaderLine> ReadLeaders(JsonElement root, Sides sides)
  {
    // Maps each team id to its categories. The names list keeps category names in first-seen order
    // across all teams, deduplicated without regard to case.
    var teams = new Dictionary<string, Dictionary<string, (string? Player, string? Value)>>(StringComparer.Ordinal);
    var names = new List<string>();
    foreach (var item in Items(Prop(root, "leaders")))
    {
      var teamId = Text(Prop(item, "team"), "id"); if (teamId is null) continue;
      var categories = new Dictionary<string, (string? Player, string? Value)>(StringComparer.OrdinalIgnoreCase);
      foreach (var category in Items(Prop(item, "leaders")))
      {
        // Only the first leader listed in each category is used.
        var name = Text(category, "displayName"); var leader = Items(Prop(category, "leaders")).FirstOrDefault();
        if (name is null || leader.ValueKind != JsonValueKind.Object) continue;
        categories[name] = (Text(Prop(leader, "athlete"), "displayName"), Text(leader, "displayValue"));
        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
      }
      // A repeated team id replaces that team's earlier categories.
      teams[teamId] = categories;
    }
    // Both team ids are needed to pair the leaders, otherwise no lines are returned.
    if (sides.HomeId is null || sides.AwayId is null) return [];
    teams.TryGetValue(sides.HomeId, out var home); teams.TryGetValue(sides.AwayId, out var away);
    // Known categories are filtered first and the first four are taken; lines with no player on
    // either side are then dropped, so fewer than four can result. A team lacking a category reads
    // as a null player and value.
    return names.Where(LeaderCategories.ContainsKey).Take(4).Select(name => new SportsLeaderLine(LeaderCategories[name], home?.GetValueOrDefault(name).Player, home?.GetValueOrDefault(name).Value, away?.GetValueOrDefault(name).Player, away?.GetValueOrDefault(name).Value)).Where(line => line.HomePlayer is not null || line.AwayPlayer is not null).ToArray();
  }

  /// <summary>
  /// Yields a default (Undefined) element for non-objects or missing names, so chained Prop calls
  /// keep going down absent paths.
  /// </summary>
  private static JsonElement Prop(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
  private static IEnumerable<JsonElement> Items(JsonElement element) => element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : [];
  private static string? Text(JsonElement element, string name)
  {
    var value = Prop(element, name);
    // Numbers come back as their raw JSON text, so 123 gives "123"; booleans, nulls, objects and
    // arrays give null.
    return value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null };
  }
  /// <summary>
  /// Non-numbers and numbers outside the Int32 range give null.
  /// </summary>
  private static int? Int(JsonElement element, string name) { var value = Prop(element, name); return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null; }
  /// <summary>
  /// Only a JSON true counts; the string "true" or a missing value reads as false.
  /// </summary>
  private static bool Bool(JsonElement element, string name) => Prop(element, name).ValueKind == JsonValueKind.True;

  /// <summary>
  /// Each member is null when the boxscore has no entry for that side.
  /// </summary>
  private sealed record Sides(string? HomeId, string? AwayId, string? HomeName, string? AwayName);
}
