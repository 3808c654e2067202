namespace SeltaRel.Core.Utilities;

/// <summary>
/// Kind of a trailer URL: a directly playable video file or a YouTube link.
/// </summary>
public enum TrailerKind
{
    /// <summary>A direct video file.</summary>
    Video,

    /// <summary>A YouTube URL.</summary>
    YouTube,
}
