namespace SeltaRel.Core.Services;

/// <summary>Source of a "watch now" suggestion.</summary>
public enum NowPickKind
{
    /// <summary>
    /// Resume is zero and is therefore the default kind.
    /// </summary>
    Resume,
    Live,
    Recommended,
    Surprise
}
