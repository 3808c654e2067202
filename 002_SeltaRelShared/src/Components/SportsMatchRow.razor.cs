using SeltaRel.Core.Models;
using SeltaRel.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace SeltaRel.Shared.Components;

public partial class SportsMatchRow : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public IReadOnlyList<SportsMatch> Matches { get; set; } = Array.Empty<SportsMatch>();
    [Parameter] public int MaxItems { get; set; } = 120;
    /// <summary>
    /// Links go to "#" unless the caller supplies this.
    /// </summary>
    [Parameter, EditorRequired] public Func<SportsMatch, string> HrefOf { get; set; } = _ => "#";

    [Inject] private InteropService Interop { get; set; } = default!;
    /// <summary>
    /// Each row gets its own id, so scrolling moves only this row when several are on one page.
    /// </summary>
    private readonly string _trackId = $"row-{Guid.NewGuid():N}";

    private async Task ScrollAsync(int direction)
    {
        await Interop.ScrollRowAsync(_trackId, direction);
    }
}
