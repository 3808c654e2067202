/*
 * Renders a drop-down menu for switching the active profile. A private IsOpen flag, flipped by the
 * trigger button, decides whether the option list is rendered and drives the is-open class and
 * aria-expanded. Choosing an option closes the menu and raises OnChanged with that profile's id
 * only when it differs from the active one.
 */
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class ProfileSelector : ComponentBase
{
    [Parameter, EditorRequired] public required UserProfile ActiveProfile { get; set; }
    [Parameter, EditorRequired] public required IReadOnlyList<UserProfile> Profiles { get; set; }
    [Parameter] public EventCallback<string> OnChanged { get; set; }
    [Parameter] public string Variant { get; set; } = "settings";
    [Parameter] public int IconSize { get; set; } = 14;

    /// <summary>
    /// Purely local UI state that the parent never sees; the menu starts closed.
    /// </summary>
    private bool IsOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Variant becomes a modifier class, e.g. the default gives profile-menu--settings.
        builder.AddAttribute(1, "class", "profile-menu profile-menu--" + Variant + " " + (IsOpen ? "is-open" : string.Empty));

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "profile-menu__trigger");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "aria-haspopup", "listbox");
        builder.AddAttribute(6, "aria-expanded", IsOpen ? "true" : "false");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "profile-menu__avatar");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "user");
        // IconSize applies only to this trigger avatar; the chevron and option avatars use fixed
        // sizes.
        builder.AddComponentParameter(12, "Size", IconSize);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "profile-menu__name");
        builder.AddContent(16, ActiveProfile.Name);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        ");

        builder.OpenComponent<Icon>(18);
        builder.AddComponentParameter(19, "Name", "chevron-down");
        builder.AddComponentParameter(20, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();

        if (IsOpen)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "profile-menu__list");
            builder.AddAttribute(23, "role", "listbox");
            builder.AddAttribute(24, "aria-label", "Perfiles disponibles");

            foreach (var profile in Profiles)
            {
                // The active entry is found by exact, case-sensitive id equality.
                var selected = profile.Id == ActiveProfile.Id;

                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "profile-menu__option " + (selected ? "is-active" : string.Empty));
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "role", "option");
                builder.AddAttribute(29, "aria-selected", selected ? "true" : "false");
                // Each lambda captures its own profile id, so a click reports the option that was
                // rendered.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(profile.Id)));

                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "profile-menu__option-avatar");
                builder.OpenComponent<Icon>(33);
                builder.AddComponentParameter(34, "Name", "user");
                builder.AddComponentParameter(35, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n                    ");

                builder.OpenElement(37, "span");
                builder.AddContent(38, profile.Name);
                builder.CloseElement();

                if (selected)
                    builder.AddMarkupContent(39, "<span class=\"profile-menu__check\" aria-hidden=\"true\">✓</span>");

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void Toggle() => IsOpen = !IsOpen;

    /// <summary>
    /// Closes the menu first, so re-picking the active profile, which raises nothing, still closes
    /// it.
    /// </summary>
    private async Task SelectAsync(string profileId)
    {
        IsOpen = false;
        if (profileId != ActiveProfile.Id) await OnChanged.InvokeAsync(profileId);
    }
}
