/*
 * Brings team names from different feeds to one comparable form and decides whether two fixtures
 * are the same pairing. Normalize strips accents, punctuation, case and filler words, then maps
 * known nicknames and Spanish country names to a single canonical spelling. Match compares the
 * normalized names word by word, with prefix tolerance through TokenMatches. SamePair runs both
 * steps on four raw names and accepts the pairing in either home/away order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public static class SportsTeamNames
{
    /// <summary>
    /// Keys are looked up after normalization, so they are written in normalized form: lowercase,
    /// no accents or punctuation, no stop words. The PSG target reads 'paris saintgermain' because
    /// the hyphen is dropped without adding a space. Only an exact match on the whole name is
    /// replaced; single words inside a longer name are never rewritten.
    /// </summary>
    private static readonly Dictionary<string, string> TeamAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chivas"] = "guadalajara",
        ["chivas guadalajara"] = "guadalajara",
        ["rayados"] = "monterrey",
        ["xolos"] = "tijuana",
        ["pumas"] = "unam",
        ["aguilas"] = "america",
        ["wilas"] = "america",
        ["tigres"] = "tigres uanl",
        ["diablos rojos"] = "toluca",
        ["maquina cementera"] = "cruz azul",
        ["maquina"] = "cruz azul",
        ["at madrid"] = "atletico madrid",
        ["atm"] = "atletico madrid",
        ["atletico"] = "atletico madrid",
        ["barca"] = "barcelona",
        ["betis"] = "real betis",
        ["sociedad"] = "real sociedad",
        ["athletic bilbao"] = "athletic club",
        ["brasil"] = "brazil",
        ["cr flamengo"] = "flamengo",
        ["cologne"] = "koln",
        ["hamburg sv"] = "hamburger sv",
        ["bayern munich"] = "bayern munchen",
        ["sj earthquakes"] = "san jose earthquakes",
        ["psg"] = "paris saintgermain",
        ["man utd"] = "manchester united",
        ["man united"] = "manchester united",
        ["man city"] = "manchester city",
        ["aek fc"] = "aek athens",
        ["al khalidiya fc"] = "khalidiya",
        ["al khalidiya"] = "khalidiya",
        ["espana"] = "spain",
        ["inglaterra"] = "england",
        ["alemania"] = "germany",
        ["italia"] = "italy",
        ["francia"] = "france",
        ["belgica"] = "belgium",
        ["holanda"] = "netherlands",
        ["paises bajos"] = "netherlands",
        ["chipre"] = "cyprus",
        ["turquia"] = "turkey",
        ["bielorrusia"] = "belarus",
        ["finlandia"] = "finland",
        ["curazao"] = "curacao",
        ["croacia"] = "croatia",
        ["republica checa"] = "czechia",
        ["chequia"] = "czechia",
        ["japon"] = "japan",
        ["corea sur"] = "south korea",
        ["suecia"] = "sweden",
        ["noruega"] = "norway",
        ["dinamarca"] = "denmark",
        ["suiza"] = "switzerland",
        ["polonia"] = "poland",
        ["ucrania"] = "ukraine",
        ["rumania"] = "romania",
        ["grecia"] = "greece",
        ["escocia"] = "scotland",
        ["gales"] = "wales",
        ["irlanda"] = "ireland",
        ["islandia"] = "iceland",
        ["marruecos"] = "morocco",
        ["argelia"] = "algeria",
        ["tunez"] = "tunisia",
        ["egipto"] = "egypt",
        ["sudafrica"] = "south africa",
        ["estados unidos"] = "united states",
        ["ee uu"] = "united states",
        ["panama"] = "panama",
        ["haiti"] = "haiti",
        ["trinidad y tobago"] = "trinidad and tobago",
        ["arabia saudita"] = "saudi arabia",
        ["emiratos arabes unidos"] = "united arab emirates",
        ["nueva zelanda"] = "new zealand",
        ["letonia"] = "latvia",
        ["lituania"] = "lithuania",
        ["estonia"] = "estonia",
        ["eslovaquia"] = "slovakia",
        ["eslovenia"] = "slovenia",
        ["hungria"] = "hungary",
        ["bulgaria"] = "bulgaria",
        ["serbia"] = "serbia",
        ["bosnia"] = "bosnia and herzegovina",
        ["macedonia"] = "north macedonia",
        ["montenegro"] = "montenegro",
        ["georgia"] = "georgia",
        ["kazajistan"] = "kazakhstan",
        ["uzbekistan"] = "uzbekistan",
        ["india"] = "india",
        ["china"] = "china",
        ["australia"] = "australia",
        ["camerun"] = "cameroon",
        ["senegal"] = "senegal",
        ["costa marfil"] = "ivory coast",
        ["ghana"] = "ghana",
        ["cabo verde"] = "cape verde",
        ["republica dominicana"] = "dominican republic",
        ["jamaica"] = "jamaica",
        ["honduras"] = "honduras",
        ["guatemala"] = "guatemala",
        ["el salvador"] = "el salvador",
        ["nicaragua"] = "nicaragua",
        ["costa rica"] = "costa rica",
        ["venezuela"] = "venezuela",
        ["ecuador"] = "ecuador",
        ["bolivia"] = "bolivia",
        ["paraguay"] = "paraguay",
        ["uruguay"] = "uruguay",
        ["chile"] = "chile",
        ["peru"] = "peru",
        ["colombia"] = "colombia",
        ["mexico"] = "mexico",
        ["brasil"] = "brazil",
        ["argentina"] = "argentina"
    };

    /// <summary>
    /// Filler words are removed before the alias lookup. The ordinal comparison works because
    /// Normalize has already lowercased every word.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "de", "del", "la", "el", "los", "las", "fc", "cf", "cd", "sc", "ac",
        "afc", "club", "the", "and", "y"
    };

    public static string Normalize(string value)
    {
        // FormD decomposition splits an accented letter into its base letter and a combining mark,
        // and dropping NonSpacingMark keeps only the bare letter, so 'Atlético' becomes
        // 'atletico'. After that only letters, digits and whitespace are kept, in lowercase.
        var stripped = value.Normalize(NormalizationForm.FormD)
            .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            .Aggregate(
                new StringBuilder(),
                (builder, character) =>
                {
                    if (char.IsLetterOrDigit(character) || char.IsWhiteSpace(character))
                    {
                        builder.Append(char.ToLowerInvariant(character));
                    }

                    return builder;
                })
            .ToString();

        // RemoveEmptyEntries collapses runs of spaces. Stop words are dropped next, so 'Club
        // América' ends as 'america', and a name made only of stop words ends as an empty string.
        var words = stripped.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !StopWords.Contains(word))
            .ToArray();
        var normalized = string.Join(' ', words);
        // The alias value is returned as written, with no second normalization pass: 'Chivas'
        // yields 'guadalajara'.
        return TeamAliases.TryGetValue(normalized, out var canonical) ? canonical : normalized;
    }

    /// <summary>
    /// Expects normalized names. Two names match when every word on one side pairs with some word
    /// on the other through TokenMatches, checked in both directions. 'tigres' against 'tigres
    /// uanl' is true. 'manchester united' against 'manchester city' is false because neither
    /// 'united' nor 'city' finds a partner. A side with no words gives false, except that identical
    /// strings, empty ones included, pass the first check.
    /// </summary>
    public static bool Match(string left, string right)
    {
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        var first = left.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var second = right.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return first.Length > 0 &&
               second.Length > 0 &&
               (first.All(word => second.Any(other => TokenMatches(word, other))) ||
                second.All(word => first.Any(other => TokenMatches(word, other))));
    }

    /// <summary>
    /// Equal words match. A word also matches when it is a prefix of the other and is at least two
    /// characters long: 'ath' matches 'athletic', but 'a' does not match 'america'.
    /// </summary>
    internal static bool TokenMatches(string first, string second) =>
        string.Equals(first, second, StringComparison.Ordinal) ||
        (first.Length >= 2 && second.StartsWith(first, StringComparison.Ordinal)) ||
        (second.Length >= 2 && first.StartsWith(second, StringComparison.Ordinal));

    /// <summary>
    /// Each name is normalized once, and any empty result rejects the pair. The fixture then counts
    /// as the same with sides aligned or swapped, so 'Real Madrid v Barca' matches 'Barcelona v
    /// Real Madrid'.
    /// </summary>
    public static bool SamePair(string homeA, string awayA, string homeB, string awayB)
    {
        var normalizedHomeA = Normalize(homeA);
        var normalizedAwayA = Normalize(awayA);
        var normalizedHomeB = Normalize(homeB);
        var normalizedAwayB = Normalize(awayB);
        return normalizedHomeA.Length > 0 &&
               normalizedAwayA.Length > 0 &&
               normalizedHomeB.Length > 0 &&
               normalizedAwayB.Length > 0 &&
               ((Match(normalizedHomeA, normalizedHomeB) && Match(normalizedAwayA, normalizedAwayB)) ||
                (Match(normalizedHomeA, normalizedAwayB) && Match(normalizedAwayA, normalizedHomeB)));
    }
}
