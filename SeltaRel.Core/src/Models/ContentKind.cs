namespace SeltaRel.Core.Models;

/// <summary>Kind of a catalog item.</summary>
public enum ContentKind
{
    /// <summary>
    /// Unknown is zero, so a default ContentKind reads as Unknown rather than Movie.
    /// </summary>
    Unknown,
    Movie,
    Series,
    Channel,
    Episode,
    Event
}
