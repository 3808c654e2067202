/*
 * Holds optional intro, recap and credits markers, with checks for whether each one is usable.
 */
namespace SeltaRel.Core.Models;

public sealed record SkipTimes(
    double? IntroStart = null,
    double? IntroEnd = null,
    double? CreditsStart = null,
    double? RecapStart = null,
    double? RecapEnd = null)
{
    /// <summary>
    /// A range needs both ends positive and the end more than 1 past the start, so 10 to 11 fails
    /// while 10 to 11.5 passes.
    /// </summary>
    public bool HasIntro => IntroStart is > 0 && IntroEnd is > 0 && IntroEnd.Value > IntroStart.Value + 1;
    public bool HasRecap => RecapStart is > 0 && RecapEnd is > 0 && RecapEnd.Value > RecapStart.Value + 1;
    public bool HasCredits => CreditsStart is > 0;

    public static SkipTimes Empty { get; } = new();
}
