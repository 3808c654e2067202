using System.Text.RegularExpressions;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;

namespace SeltaRel.Shared.Components;

/// <summary>
/// How one broadcast of a match is labelled in "Dónde verlo": a title (its signal label, else the
/// cleaned channel name) and a meta line (language, quality, country, channel number).
/// </summary>
public static partial class SportsSignals
{
    /// <summary>
    /// The signal label the match builder gave ("Señal 1", "ESPN 2"); when it has none, or the
    /// label is just the raw channel name, the channel name without its prefixes and region code.
    /// </summary>
    public static string Title(SportsMatchChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        if (!string.IsNullOrWhiteSpace(channel.Signal) &&
            !string.Equals(channel.Signal.Trim(), channel.ChannelName?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return channel.Signal.Trim();
        }

        var name = SportsChannelNames.Clean(channel.ChannelName);
        return name.Length > 0 ? name : "Canal " + channel.ChannelNumber;
    }

    /// <summary>
    /// Parts that are known, joined with " · ", e.g. "Español · FHD · México · Canal 12". The
    /// country comes from the channel name ("MX | …", "México: …", "… - MEX") and is left out
    /// unless asked for.
    /// </summary>
    public static string Meta(SportsMatchChannel channel, bool withCountry)
    {
        ArgumentNullException.ThrowIfNull(channel);
        var parts = new List<string>(4);
        var language = channel.Language ?? SportsEventNames.Parse(channel.ChannelName)?.Language;
        if (LanguageName(language) is { } languageName) parts.Add(languageName);
        var quality = channel.Quality ?? SportsEventNames.QualityOfName(channel.ChannelName);
        if (!string.IsNullOrWhiteSpace(quality)) parts.Add(quality.ToUpperInvariant());
        if (withCountry && Country(channel.ChannelName) is { } country) parts.Add(country);
        if (!string.IsNullOrWhiteSpace(channel.ChannelNumber)) parts.Add("Canal " + channel.ChannelNumber.Trim());
        return string.Join(" · ", parts);
    }

    private static string? LanguageName(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "ES" => "Español",
        "EN" => "Inglés",
        "PT" => "Portugués",
        null or "" => null,
        var other => other
    };

    private static string? Country(string? channelName)
    {
        if (string.IsNullOrWhiteSpace(channelName)) return null;
        var match = CountryTag().Match(channelName);
        if (!match.Success) return null;
        var tag = (match.Groups["code"].Success ? match.Groups["code"].Value
            : match.Groups["word"].Success ? match.Groups["word"].Value
            : match.Groups["suffix"].Value).Trim();
        return CountryName(tag);
    }

    private static string? CountryName(string tag) => Fold(tag) switch
    {
        "MX" or "MEX" or "MEXICO" => "México",
        "ES" or "ESP" or "SPAIN" or "ESPANA" => "España",
        "AR" or "ARG" or "ARGENTINA" => "Argentina",
        "CO" or "COL" or "COLOMBIA" => "Colombia",
        "CL" or "CHI" or "CHILE" => "Chile",
        "PE" or "PER" or "PERU" => "Perú",
        "UY" or "URU" or "URUGUAY" => "Uruguay",
        "GT" or "GUAT" => "Guatemala",
        "BR" or "BRAZIL" or "BRASIL" => "Brasil",
        "PT" or "PORTUGAL" => "Portugal",
        "US" or "USA" => "EE. UU.",
        "CA" or "CAN" or "CANADA" => "Canadá",
        "UK" or "GB" => "Reino Unido",
        "LAT" or "LATAM" or "LATINO" => "Latinoamérica",
        _ => null
    };

    private static string Fold(string value) => value.ToUpperInvariant()
        .Replace('É', 'E').Replace('Ú', 'U').Replace('Ñ', 'N').Replace('Á', 'A');

    // A two- or three-letter code before a pipe, a country word before a colon, or a region code
    // after a trailing dash.
    [GeneratedRegex(@"^\s*(?:(?<code>[A-Z]{2,3})\s*\||(?<word>[\p{L}]{4,12})\s*:)|[-–]\s*(?<suffix>[A-Z]{2,5})\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex CountryTag();
}
