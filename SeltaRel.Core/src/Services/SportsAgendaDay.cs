namespace SeltaRel.Core.Services;

/// <summary>Day shown in the sports agenda.</summary>
public enum SportsAgendaDay
{
    /// <summary>
    /// Today is zero and the default, and only two days can be expressed.
    /// </summary>
    Today,
    Tomorrow
}
