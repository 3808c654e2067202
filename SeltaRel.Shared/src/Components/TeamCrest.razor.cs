/*
 * Shows a team crest as a lazily loaded image, switching to an uppercase initials badge when no
 * logo is given or the image fails to load.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class TeamCrest : ComponentBase
{
    /// <summary>Crest image URL from the event metadata. Empty or broken falls back to initials.</summary>
    [Parameter] public string? Logo { get; set; }
    /// <summary>Team name, used for the initials fallback when no logo is available.</summary>
    [Parameter] public string? Team { get; set; }

    /// <summary>
    /// Set by the image's error event, after which the component re-renders as initials. Nothing
    /// resets it, so the initials remain even if Logo later changes.
    /// </summary>
    private bool _failed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(Logo) && !_failed)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "class", "mcard__crest");
            builder.AddAttribute(2, "src", Logo);
            builder.AddAttribute(3, "alt", "");
            builder.AddAttribute(4, "loading", "lazy");
            builder.AddAttribute(5, "decoding", "async");
            builder.AddAttribute(6, "referrerpolicy", "no-referrer");
            builder.AddAttribute(7, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => _failed = true));
            builder.CloseElement();
            return;
        }

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "mcard__crest mcard__crest--mono");
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.AddContent(11, Initials);
        builder.CloseElement();
    }

    private string Initials
    {
        get
        {
            // Single-character tokens are dropped unless they are letters, so "&" or "-" between
            // words doesn't count as a word.
            var words = (Team ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(word => word.Length > 1 || char.IsLetter(word[0]))
                .ToArray();
            // With one word, up to its first three letters are used, so "Boca" gives "BOC". With
            // several words, the first letters of the first two are used, so "Real Madrid" gives
            // "RM". No usable words gives "?".
            return words.Length switch
            {
                0 => "?",
                1 => words[0][..Math.Min(3, words[0].Length)].ToUpperInvariant(),
                _ => string.Concat(words.Take(2).Select(word => char.ToUpperInvariant(word[0])))
            };
        }
    }
}
