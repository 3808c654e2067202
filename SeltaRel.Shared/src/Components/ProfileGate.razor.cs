/*
 * Renders a modal profile picker and sends each choice down one of three paths: a confirmation to
 * release a profile held by another device, a PIN prompt, or direct selection. Local profiles are
 * paired with remote sync records by case-insensitive name to learn whether another device holds
 * them. Two private fields, _release and _pinFor, record which prompt is open; click handlers set
 * or clear them and the next render shows the matching panel. The component only raises callbacks
 * carrying a profile id, a PIN or a remote id, while the parent does the work and feeds back Busy,
 * Error and Warning.
 */
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class ProfileGate : ComponentBase
{
    /// <summary>
    /// Text typed into the PIN box, kept in step by the input binder and emptied whenever the
    /// prompt opens, is cancelled or is submitted.
    /// </summary>
    private string _pin = string.Empty;
    /// <summary>
    /// Remote record awaiting release confirmation; non-null shows the confirm panel unless Busy is
    /// set.
    /// </summary>
    private SyncProfileDto? _release;
    /// <summary>
    /// Profile the PIN prompt is open for; null hides the form.
    /// </summary>
    private UserProfile? _pinFor;

    [Parameter] public IReadOnlyList<UserProfile> Profiles { get; set; } = Array.Empty<UserProfile>();
    /// <summary>
    /// Compared with each profile id ignoring case to mark the current card.
    /// </summary>
    [Parameter] public string ActiveProfileId { get; set; } = string.Empty;
    [Parameter] public IReadOnlyList<SyncProfileDto> RemoteProfiles { get; set; } = Array.Empty<SyncProfileDto>();
    [Parameter] public string? AccountName { get; set; }
    /// <summary>
    /// Identity of this device; a remote profile held by this same id is not treated as in use.
    /// </summary>
    [Parameter] public Guid? DeviceId { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public string? Warning { get; set; }
    [Parameter] public EventCallback<string> OnSelected { get; set; }
    /// <summary>
    /// Decides per profile, given its matched remote record or null, whether to ask for a PIN; when
    /// unset no profile prompts and a click selects directly.
    /// </summary>
    [Parameter] public Func<UserProfile, SyncProfileDto?, bool>? RequiresPin { get; set; }
    /// <summary>
    /// Receives the chosen local profile id together with the trimmed PIN.
    /// </summary>
    [Parameter] public EventCallback<(string ProfileId, string Pin)> OnPinSubmitted { get; set; }
    /// <summary>
    /// Receives the remote record's ProfileId, not the local profile id.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnRelease { get; set; }
    [Parameter] public EventCallback OnManage { get; set; }
    [Parameter] public EventCallback OnSignOut { get; set; }

    /// <summary>
    /// Each builder call carries a fixed sequence number tied to its place in the code so Blazor's
    /// diff can match output between renders; numbers inside the loop repeat for every profile.
    /// Sections follow a fixed order: header, card grid or empty notice, PIN form, busy status or
    /// release confirmation, warning, error, then the two footer actions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "profile-gate");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "profile-gate-title");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "profile-gate__panel");
        builder.AddMarkupContent(7, "<div class=\"profile-gate__brand\"><strong>Jada</strong><span>Tv</span></div>\n        ");
        builder.AddMarkupContent(8, "<h1 id=\"profile-gate-title\">¿Quién está viendo?</h1>\n        ");
        builder.AddMarkupContent(9, "<p class=\"profile-gate__subtitle\">Elige tu perfil. Cada uno guarda su historial, favoritos y avances.</p>");

        if (!string.IsNullOrWhiteSpace(AccountName))
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "profile-gate__account");
            // The account name is shown upper-cased, and only when it has non-whitespace text.
            builder.AddContent(12, AccountName.ToUpperInvariant());
            builder.CloseElement();
        }

        if (Profiles.Count == 0)
        {
            builder.AddMarkupContent(13, "<p class=\"profile-gate__empty\">No hay perfiles disponibles en esta cuenta.</p>");
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "profile-gate__grid");
            foreach (var profile in Profiles)
            {
                // The remote lookup runs per card on every render, and IsInUseByOther repeats the
                // same lookup.
                var remote = FindRemote(profile);
                var inUse = IsInUseByOther(profile);
                var isActive = string.Equals(profile.Id, ActiveProfileId, StringComparison.OrdinalIgnoreCase);

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "profile-gate__cell");

                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "profile-gate__card " + (isActive ? "is-active" : string.Empty) + " " + (inUse ? "is-in-use" : string.Empty));
                builder.AddAttribute(20, "type", "button");
                builder.AddAttribute(21, "disabled", Busy);
                // The lambda captures this iteration's profile, remote and inUse values, so a
                // click acts on the state seen at render time rather than recomputing it.
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(profile, remote, inUse)));

                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "profile-gate__avatar");
                builder.AddAttribute(25, "style", "--avatar-color:" + AvatarColor(profile));
                builder.AddContent(26, Initial(profile.Name));
                builder.CloseElement();
                builder.AddMarkupContent(27, "\n                            ");

                builder.OpenElement(28, "strong");
                builder.AddContent(29, profile.Name);
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n                            ");

                builder.OpenElement(31, "small");
                // Subtitle precedence: being in use on another device wins over being the current
                // profile, which wins over the default prompt.
                if (inUse)
                {
                    builder.AddContent(32, "En uso en ");
                    // Falls back to generic text when the remote record has no device name.
                    builder.AddContent(33, remote?.InUseDeviceName ?? "otro dispositivo");
                }
                else if (isActive)
                {
                    builder.AddContent(34, "Perfil actual");
                }
                else
                {
                    builder.AddContent(35, "Entrar");
                }
                builder.CloseElement();

                if (profile.HasPin)
                    builder.AddMarkupContent(36, "<span class=\"profile-gate__pin\">PIN</span>");
                if (inUse)
                    builder.AddMarkupContent(37, "<span class=\"profile-gate__locked\">EN USO</span>");

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Shown while a PIN is pending; the grid stays rendered above it, so another card can
        // still be clicked.
        if (_pinFor is not null)
        {
            builder.OpenElement(38, "form");
            builder.AddAttribute(39, "class", "profile-gate__pin-form");
            builder.AddAttribute(40, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitPinAsync));
            // Stops the browser's native form submission so only SubmitPinAsync handles Enter or
            // the submit button.
            builder.AddEventPreventDefaultAttribute(41, "onsubmit", true);

            builder.OpenElement(42, "p");
            builder.OpenElement(43, "strong");
            builder.AddContent(44, _pinFor.Name);
            builder.CloseElement();
            builder.AddMarkupContent(45, " tiene PIN. Escríbelo para entrar.");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n                ");

            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "class", "profile-gate__pin-input");
            builder.AddAttribute(49, "type", "password");
            builder.AddAttribute(50, "inputmode", "numeric");
            builder.AddAttribute(51, "autocomplete", "off");
            builder.AddAttribute(52, "maxlength", "8");
            builder.AddAttribute(53, "placeholder", "PIN");
            builder.AddAttribute(54, "aria-label", "PIN del perfil");
            builder.AddAttribute(55, "autofocus");
            builder.AddAttribute(56, "disabled", Busy);
            // The value attribute plus an oninput binder, with SetUpdatesAttributeName, form
            // two-way binding: _pin updates on each keystroke and the rendered value follows it.
            builder.AddAttribute(57, "value", BindConverter.FormatValue(_pin));
            builder.AddAttribute(58, "oninput", EventCallback.Factory.CreateBinder(this, value => _pin = value, _pin));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                ");

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "profile-gate__confirm-actions");

            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "btn btn--primary btn--sm");
            builder.AddAttribute(64, "type", "submit");
            // Submit stays disabled until something non-blank is typed; SubmitPinAsync repeats
            // this check.
            builder.AddAttribute(65, "disabled", Busy || string.IsNullOrWhiteSpace(_pin));
            builder.AddContent(66, "Entrar");
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n                    ");

            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn btn--ghost btn--sm");
            builder.AddAttribute(70, "type", "button");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPin));
            builder.AddAttribute(72, "disabled", Busy);
            builder.AddContent(73, "Cancelar");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // While Busy, the status line takes the place of the release confirmation, which reappears
        // afterwards if _release is still set.
        if (Busy)
        {
            builder.AddMarkupContent(74, "<p class=\"profile-gate__status\"><span class=\"spinner spinner--sm\"></span> Conectando con el perfil…</p>");
        }
        else if (_release is not null)
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "profile-gate__confirm");
            builder.AddAttribute(77, "role", "alert");

            builder.OpenElement(78, "p");
            builder.OpenElement(79, "strong");
            builder.AddContent(80, _release.Name);
            builder.CloseElement();
            builder.AddMarkupContent(81, " está en uso en\n                    ");
            builder.OpenElement(82, "strong");
            builder.AddContent(83, _release.InUseDeviceName ?? "otro dispositivo");
            builder.CloseElement();
            builder.AddMarkupContent(84, ".\n                    ¿Cerrar esa sesión y entrar aquí?\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n                ");

            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "profile-gate__confirm-actions");

            builder.OpenElement(88, "button");
            builder.AddAttribute(89, "class", "btn btn--primary btn--sm");
            builder.AddAttribute(90, "type", "button");
            // This button carries no Busy guard of its own; it is only rendered when Busy is
            // false.
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReleaseAsync));
            builder.AddMarkupContent(92, "Sí, liberar y entrar");
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n                    ");

            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "class", "btn btn--ghost btn--sm");
            builder.AddAttribute(96, "type", "button");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRelease));
            builder.AddContent(98, "Cancelar");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Warning and Error come from the parent and are shown independently, both at once if both
        // are set.
        if (!string.IsNullOrWhiteSpace(Warning))
        {
            builder.OpenElement(99, "p");
            builder.AddAttribute(100, "class", "profile-gate__warning");
            builder.AddContent(101, Warning);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Error))
        {
            builder.OpenElement(102, "p");
            builder.AddAttribute(103, "class", "profile-gate__error");
            builder.AddContent(104, Error);
            builder.CloseElement();
        }

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "profile-gate__actions");

        builder.OpenElement(107, "button");
        builder.AddAttribute(108, "class", "btn btn--subtle btn--sm");
        builder.AddAttribute(109, "type", "button");
        // Both footer actions only forward to the parent's callbacks.
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnManage.InvokeAsync()));
        builder.AddAttribute(111, "disabled", Busy);
        builder.AddMarkupContent(112, "\n                Administrar perfiles\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n            ");

        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "class", "btn btn--subtle btn--sm");
        builder.AddAttribute(116, "type", "button");
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSignOut.InvokeAsync()));
        builder.AddAttribute(118, "disabled", Busy);
        builder.AddMarkupContent(119, "\n                Cerrar sesión\n            ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns early with no prompt open, while Busy, or on a blank entry. The input is cleared
    /// before the callback runs so the digits do not linger while the parent checks them; _pinFor
    /// stays set, leaving the prompt open until CancelPin or ClearPin closes it.
    /// </summary>
    private async Task SubmitPinAsync()
    {
        if (_pinFor is null || Busy || string.IsNullOrWhiteSpace(_pin)) return;
        var entered = _pin.Trim();
        _pin = string.Empty;
        await OnPinSubmitted.InvokeAsync((_pinFor.Id, entered));
    }

    /// <summary>
    /// Closes the PIN prompt only; a pending release confirmation is left as it is.
    /// </summary>
    private void CancelPin()
    {
        _pinFor = null;
        _pin = string.Empty;
    }

    /// <summary>Closes the PIN prompt and clears its input.</summary>
    public void ClearPin() => CancelPin();

    /// <summary>
    /// Pairs a local profile with a remote record by name ignoring case; the first match wins and
    /// no match yields null.
    /// </summary>
    private SyncProfileDto? FindRemote(UserProfile profile)
        => RemoteProfiles.FirstOrDefault(remote => string.Equals(remote.Name, profile.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True only when the remote record reports in use and its holder differs from DeviceId, so a
    /// profile held by this same device counts as free.
    /// </summary>
    private bool IsInUseByOther(UserProfile profile)
    {
        var remote = FindRemote(profile);
        return remote?.InUse == true && remote.InUseDeviceId != DeviceId;
    }

    /// <summary>
    /// Handles a card click in priority order: ignored while Busy; an in-use profile with a remote
    /// record opens the release confirmation; a profile for which RequiresPin returns true opens
    /// the PIN prompt with an empty input; anything else is selected at once through OnSelected.
    /// </summary>
    private Task ChooseAsync(UserProfile profile, SyncProfileDto? remote, bool inUse)
    {
        if (Busy) return Task.CompletedTask;

        if (inUse && remote is not null)
        {
            _release = remote;
            return Task.CompletedTask;
        }

        if (RequiresPin?.Invoke(profile, remote) == true)
        {
            // Dropping a pending release keeps the two prompts from showing together.
            _release = null;
            _pinFor = profile;
            _pin = string.Empty;
            return Task.CompletedTask;
        }

        return OnSelected.InvokeAsync(profile.Id);
    }

    /// <summary>
    /// Copies and clears _release before awaiting, so the confirmation closes at once and a second
    /// call finds nothing to release.
    /// </summary>
    private async Task ReleaseAsync()
    {
        if (_release is null) return;
        var remote = _release;
        _release = null;
        await OnRelease.InvokeAsync(remote.ProfileId);
    }

    private void CancelRelease() => _release = null;

    /// <summary>
    /// First character of the trimmed name, upper-cased; a null or whitespace name gives a question
    /// mark, e.g. "  ana" gives "A".
    /// </summary>
    private static string Initial(string? name)
        => string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpperInvariant(name.Trim()[0]).ToString();

    /// <summary>
    /// Uses AccentColor when, after trimming, it starts with # and is 7 or 9 characters long;
    /// otherwise it picks a palette entry from a hash of the name, so a given name always gets the
    /// same color.
    /// </summary>
    private static string AvatarColor(UserProfile profile)
    {
        var declared = profile.AccentColor?.Trim();
        if (!string.IsNullOrEmpty(declared) && declared.StartsWith('#') && (declared.Length == 7 || declared.Length == 9))
            return declared;
        var palette = new[] { "#38BDF8", "#A78BFA", "#F472B6", "#34D399", "#F59E0B", "#60A5FA", "#FB7185" };
        var hash = 0;
        // Masking with int.MaxValue clears the sign bit so the modulo below never yields a
        // negative index; e.g. for the name "A" the hash is 65, and 65 % 7 = 2 picks #F472B6.
        foreach (var c in profile.Name) hash = (hash * 31 + c) & int.MaxValue;
        return palette[hash % palette.Length];
    }
}
