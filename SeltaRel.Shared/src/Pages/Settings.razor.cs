/*
 * Builds and runs the settings page as a hand-written Blazor render tree. BuildRenderTree lays out
 * one card per area, and each card draws inside its own render region through small static helpers
 * for headers, buttons, switches and selects. Each user action goes to a handler that updates a
 * private field, writes the value to the IAppSettings preferences and shows a toast. Longer work,
 * such as account refresh, logout, rebooting, cache clearing and the simple connection check, goes
 * through RunBusyAsync and its shared `_busy` flag. Profile and taste data load in the background
 * on initialization and reload when the profile service raises Changed; Dispose unhooks every
 * event and cancels `_cts`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Services;
using System.Diagnostics;
using System.Globalization;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Routable page component that renders at /settings. It implements IDisposable so it can
/// unsubscribe from the session, profile and sync events it hooks in OnInitialized, and so it can
/// cancel its pending work.
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase, IDisposable
{
	/// <summary>
	/// One token for all of the page's background and service calls. Dispose cancels it, and
	/// several catch filters check IsCancellationRequested so that cancellation on leaving the page
	/// passes silently while other failures still report.
	/// </summary>
	private readonly CancellationTokenSource _cts = new();
	/// <summary>
	/// Guard shared by RunBusyAsync and DeleteActiveProfileAsync. While it is set, a second guarded
	/// operation returns at once, and the buttons bound to it render disabled.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Kept apart from `_busy` so the DoH test can run while another busy operation is in progress.
	/// </summary>
	private bool _busyDoh;
	private bool _autoplayNext;
	private bool _autoSkipIntro;
	private bool _dataSaver;
	private bool _nativePlayback;
	/// <summary>
	/// These defaults apply only until OnInitialized copies the stored preferences over them.
	/// </summary>
	private string _startQuality = "auto";
	private string _subtitleSize = "m";
	private string _subtitleColor = "#FFFFFF";
	private string _subtitleBackground = "semi";
	private bool _subtitleOutline = true;
	private string _subtitlePosition = "bottom";
	/// <summary>
	/// An empty string stands for "all channels" and matches the first option that RenderLiveCard
	/// builds.
	/// </summary>
	private string _liveStartCategory = string.Empty;
	/// <summary>
	/// Stays empty, leaving only the "all channels" option, until LoadLiveCategoriesAsync finds at
	/// least one non-blank category.
	/// </summary>
	private IReadOnlyList<string> _liveCategories = Array.Empty<string>();
	private string _startScreen = "home";
	private string _posterSize = "m";
	private bool _compactSidebar;

	// Colores predefinidos para los subtítulos.
	private static readonly string[] SubtitleColors = { "#FFFFFF", "#FFE14D", "#4DD8FF", "#7CFF8A", "#FF7AC8", "#FF9F43" };
	/// <summary>
	/// Copied into the static TimeDisplay.Use24Hour at start-up and on each toggle, so every time
	/// shown in the app follows this switch.
	/// </summary>
	private bool _clock24h = true;
	/// <summary>
	/// An empty value means "automatic". It is stored as null in preferences and read back as an
	/// empty string.
	/// </summary>
	private string _preferredAudio = string.Empty;
	/// <summary>
	/// An empty value means subtitles are off by default, with the same null mapping in preferences
	/// as the audio language.
	/// </summary>
	private string _preferredSubtitle = string.Empty;
	private double _playbackRate = 1.0;
	private bool _enableDoh;
	private bool _advancedSearch;
	private bool _catalogVirtualization;
	private bool _offlineCatalog;
	private bool _demoMode;
	private bool _demoLicense;
	private string _newProfileName = string.Empty;
	/// <summary>
	/// A snapshot of Profiles.Profiles. It is replaced in OnInitialized and whenever the profile
	/// service raises Changed.
	/// </summary>
	private IReadOnlyList<UserProfile> _profiles = Array.Empty<UserProfile>();
	private IReadOnlyList<ProfileList> _profileLists = Array.Empty<ProfileList>();
	/// <summary>
	/// Zero statistics until RefreshProfileDataAsync loads the real ones, so the watched time
	/// renders as "0 d 0 h 0 min".
	/// </summary>
	private ProfileStatistics _profileStats = new(0, 0, 0);
	private int _profileBookmarks;
	private int _profileNotifications;
	/// <summary>
	/// The three genre sets mark liked, loved and disliked genres. CycleTasteGenre moves a genre
	/// between them so it sits in at most one. They ignore case, like the other taste collections.
	/// </summary>
	private readonly HashSet<string> _tasteGenres = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _tasteLoved = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _tasteDisliked = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Holds the content kinds "movie" and "series". The "both" chip is active only when both are
	/// present.
	/// </summary>
	private readonly HashSet<string> _tasteKinds = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Seed titles keyed by Id with case ignored, so a duplicate Id from the stored taste replaces
	/// the earlier entry.
	/// </summary>
	private readonly Dictionary<string, TasteSeed> _tasteSeeds = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Only ever "sports" or "entertainment". Both SetHomeModeAsync and RefreshProfileDataAsync map
	/// any other value to "sports".
	/// </summary>
	private string _homeMode = "sports";
	private bool _tasteBusy;
	/// <summary>
	/// A message and its success flag for each network test. The card renders the message only when
	/// it is not blank.
	/// </summary>
	private bool _connectionOk = true;
	private string? _connectionResult;
	private bool _dohOk = true;
	private string? _dohResult;
	private bool _checkingUpdates;
	/// <summary>
	/// The two confirmation flags swap a button for an inline confirm box. Nothing is deleted or
	/// logged out until the confirm button runs its handler.
	/// </summary>
	private bool _confirmLogout;
	private bool _confirmDeleteProfile;
	private const string PaymentsSpeiUrl = "https://raltatec.example/pagos/?pago=spei";
	private const string PaymentsPaypalUrl = "https://raltatec.example/pagos/?pago=paypal";
	/// <summary>
	/// Set only while the full ConnectionTest run is in progress. The simple demo-mode check goes
	/// through `_busy` instead.
	/// </summary>
	private bool _testing;
	private string _testStage = string.Empty;
	/// <summary>
	/// The last full test result. It is cleared at the start of each test, so the metrics block
	/// disappears until new numbers arrive.
	/// </summary>
	private ConnectionTestResult? _testResult;

    /// <summary>
    /// Blazor sets these injected services before OnInitialized runs; the `default!` initializers
    /// only satisfy nullable analysis.
    /// </summary>
    [Inject] private NavigationRailState NavigationRail { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppUpdateService Updates { get; set; } = default!;
    [Inject] private SyncApiClient SyncApi { get; set; } = default!;
    [Inject] private ConnectionTestService ConnectionTest { get; set; } = default!;
    [Inject] private IExternalLauncher Launcher { get; set; } = default!;
    [Inject] private ImageCacheService ImageCache { get; set; } = default!;
    [Inject] private DnsOverHttpsResolver Dns { get; set; } = default!;
    [Inject] private IApiTransport Transport { get; set; } = default!;
    [Inject] private TimezoneService Timezone { get; set; } = default!;
    [Inject] private SeltaRelOptions Options { get; set; } = default!;
    [Inject] private IDeviceEnvironment Device { get; set; } = default!;
    [Inject] private SyncCoordinator Sync { get; set; } = default!;
    [Inject] private ProfileWorkspaceService Workspace { get; set; } = default!;
    [Inject] private ProfileSessionClient ProfileSessions { get; set; } = default!;
    [Inject] private UserProfileService Profiles { get; set; } = default!;
    [Inject] private IAppSettings Prefs { get; set; } = default!;
    [Inject] private ISeltaRelApi Api { get; set; } = default!;
    [Inject] private CatalogService Catalog { get; set; } = default!;
    [Inject] private AccountSessionService Accounts { get; set; } = default!;
    [Inject] private BootstrapService Bootstrap { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;

	/// <summary>Vista legible del estado de sincronización.</summary>
	private string SyncStateLabel => Sync.State switch
	{
		ProfileSyncState.Synchronized => "Sincronizado",
		ProfileSyncState.Syncing => "Sincronizando…",
		ProfileSyncState.Error => "Error temporal",
		ProfileSyncState.Pending => "Pendiente de sincronización",
		_ => "Sin sincronizar"
	};

	/// <summary>Nombre que se muestra en Tu cuenta. Distingue el usuario del contrato y el perfil activo.</summary>
	private string AccountUsernameLabel
	{
		// A display name is shown only when it adds something beyond the username. An empty name,
		// or one equal to Account.Username ignoring case, shows just Session.AccountUsername, or
		// "Sin sesión" when that is blank. A display name "Salón" with username "sala01" renders
		// as "Salón · @sala01".
		get
		{
			var account = Session.Account?.DisplayName;
			return string.IsNullOrEmpty(account) || string.Equals(account, Session.Account?.Username, StringComparison.OrdinalIgnoreCase)
				? string.IsNullOrWhiteSpace(Session.AccountUsername) ? "Sin sesión" : Session.AccountUsername
				: $"{account} · @{Session.AccountUsername}";
		}
	}

    /// <summary>
    /// A null account falls into the default arm, so it reads the same as any status not listed.
    /// </summary>
    private string AccountStatusLabel => Session.Account?.Status switch
    {
        AccountStatus.Active => "Activa",
        AccountStatus.Expired => "Vencida",
        AccountStatus.Rejected => "Rechazada por el servicio",
        _ => "Sin sesión"
    };
    /// <summary>
    /// Demo sessions always show a dash. A real session with no expiry date shows "Sin fecha".
    /// </summary>
    private string AccountExpiryLabel => Session.IsDemo ? "—" : Session.AccountExpiresAt is { } value ? TimeDisplay.DateAndClock(value) : "Sin fecha";

    /// <summary>
    /// Uses the singular only for exactly one connection; 0 or 3 both take the plural form.
    /// </summary>
    private string AccountConnectionsLabel => Session.AccountMaxConnections == 1 ? "1 conexión simultánea" : $"{Session.AccountMaxConnections} conexiones simultáneas";
    /// <summary>Días restantes del plan, redondeando hacia arriba para no mostrar 0 con tiempo pendiente.</summary>
    private int? AccountDaysLeft => Session.AccountExpiresAt is { } value ? (int)Math.Ceiling((value - DateTimeOffset.Now).TotalDays) : null;

    /// <summary>
    /// Maps the rounded-up day count: 2.1 days left becomes 3 and shows "Quedan 3 días", while 1.2
    /// days past becomes Ceiling(-1.2) = -1 and shows "Vencido". A null expiry shows "Sin
    /// vencimiento".
    /// </summary>
    private string PlanDaysLabel => AccountDaysLeft switch
    {
        null => "Sin vencimiento",
        < 0 => "Vencido",
        0 => "Vence hoy",
        1 => "Queda 1 día",
        _ => $"Quedan {AccountDaysLeft} días"
    };

    /// <summary>A partir de una semana la renovación se destaca.</summary>
    private bool RenewalSoon => AccountDaysLeft is { } days && days <= 7;

    /// <summary>
    /// Top-level sequence numbers are fixed per call site. Each card helper opens a region on the
    /// number it receives, so the numbers inside each helper restart at 0 without clashing. The
    /// plan card is skipped for demo sessions, and its slot (11) is simply absent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The PageTitle child content is a nested fragment with its own builder, which is why its
        // sequence starts again at 0.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Ajustes · RaltaTec")));
        builder.CloseComponent();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings");
        RenderHero(builder, 4);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "settings-grid");
        RenderProfileDataCard(builder, 7);
        RenderProfilesCard(builder, 8);
        RenderTasteCard(builder, 9);
        RenderAccountCard(builder, 10);
        if (!Session.IsDemo)
            RenderPlanCard(builder, 11);
        // The referral card is a separate component and gets no parameters from this page.
        builder.OpenComponent<ReferralCard>(12);
        builder.CloseComponent();
        RenderFeaturesCard(builder, 13);
        RenderPlaybackCard(builder, 14);
        RenderLiveCard(builder, 15);
        RenderInterfaceCard(builder, 16);
        RenderNetworkCard(builder, 17);
        RenderDemoCard(builder, 18);
        RenderStorageCard(builder, 19);
        RenderSystemCard(builder, 20);
        builder.CloseElement();
        builder.OpenElement(21, "footer");
        builder.AddAttribute(22, "class", "settings-footer");
        builder.OpenElement(23, "span");
        builder.AddContent(24, "RaltaTec · v" + Device.AppVersion);
        builder.CloseElement();
        // AddMarkupContent inserts the string as raw HTML, so it must stay static, well-formed
        // markup.
        builder.AddMarkupContent(25, "<span>Hecho para TV, móvil y escritorio con .NET MAUI + Blazor Hybrid.</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the header banner: the status dot is "ok" only when the session is activated, and a
    /// compact profile switcher sits beside it.
    /// </summary>
    private void RenderHero(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-hero");
        builder.AddMarkupContent(2, "<div><span class=\"eyebrow\">Configuración</span>\n<h1>Ajustes</h1>\n<p>Cuenta, reproducción, red y almacenamiento de RaltaTec.</p></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "settings-hero__status");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "status-dot " + (Session.IsActivated ? "status-dot--ok" : "status-dot--warn"));
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "strong");
        builder.AddContent(9, Session.StatusLabel);
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddContent(11, Session.IsDemo ? "Modo demostración" : "Cuenta activa");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(12, "label");
        builder.AddAttribute(13, "class", "profile-switcher");
        builder.AddAttribute(14, "title", "Cambiar perfil");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "profile-switcher__avatar");
        AddIcon(builder, 17, "user", 15);
        builder.CloseElement();
        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "aria-label", "Perfil activo");
        // The select's value is the active profile's Id, so the matching option renders as
        // selected; changes go through SwitchProfileAsync.
        builder.AddAttribute(20, "value", Profiles.ActiveProfile.Id);
        builder.AddAttribute(21, "onchange", Change(SwitchProfileAsync));
        // Every option reuses sequences 22–24. This is allowed inside a loop, and the diff matches
        // the options by position.
        foreach (var profile in _profiles)
        {
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", profile.Id);
            builder.AddContent(24, profile.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows counts for the active profile from fields that RefreshProfileDataAsync fills; until
    /// that finishes, all four show zero.
    /// </summary>
    private void RenderProfileDataCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card settings-card--profiles");
        AddCardHeader(builder, 2, "chart", "Datos del perfil", "Listas, marcadores, estadísticas y notificaciones del perfil activo.");
        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "detail-list detail-list--compact");
        AddDetail(builder, 5, "Listas personalizadas", _profileLists.Count);
        AddDetail(builder, 6, "Marcadores", _profileBookmarks);
        // Days, hours and minutes come from a custom TimeSpan format with quoted literals, and
        // seconds are dropped. For example, 93784 seconds is 1 day 2 h 3 min 4 s and renders as "1
        // d 2 h 3 min".
        AddDetail(builder, 7, "Tiempo reproducido", TimeSpan.FromSeconds(_profileStats.WatchedSeconds).ToString("d' d 'h' h 'm' min'"));
        AddDetail(builder, 8, "Notificaciones", _profileNotifications);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Combines the sync state, the shared ProfileSelector, a name input used by both create and
    /// rename, and an inline delete confirmation.
    /// </summary>
    private void RenderProfilesCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "settings-card__header");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "settings-card__icon");
        AddIcon(builder, 6, "users", 22);
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddMarkupContent(8, "<h2>Perfiles</h2>\n<p>Crea, renombra o elimina perfiles locales.</p>");
        builder.OpenElement(9, "small");
        builder.AddAttribute(10, "class", "profile-sync-state");
        builder.OpenElement(11, "span");
        // The dot is green only in the Synchronized state; every other state, pending included,
        // shows the warning colour.
        builder.AddAttribute(12, "class", "status-dot " + (Sync.State == ProfileSyncState.Synchronized ? "status-dot--ok" : "status-dot--warn"));
        builder.CloseElement();
        builder.AddContent(13, SyncStateLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "profile-field");
        builder.AddMarkupContent(16, "<span>Perfil seleccionado</span>");
        builder.OpenComponent<ProfileSelector>(17);
        builder.AddComponentParameter(18, "Variant", "settings");
        builder.AddComponentParameter(19, "ActiveProfile", Profiles.ActiveProfile);
        builder.AddComponentParameter(20, "Profiles", _profiles);
        // The selector reports the chosen profile Id, which goes through the same
        // ActivateProfileAsync path as the hero switcher.
        builder.AddComponentParameter(21, "OnChanged", EventCallback.Factory.Create<string>(this, ActivateProfileAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "profile-actions");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "profile-field profile-field--new");
        builder.AddMarkupContent(26, "<span>Nuevo nombre</span>");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "placeholder", "Ej. Salón");
        builder.AddAttribute(29, "maxlength", "40");
        builder.AddAttribute(30, "value", BindConverter.FormatValue(_newProfileName));
        // CreateBinder plus SetUpdatesAttributeName does what @bind does: the field updates on the
        // input's change event, not on every keystroke, and the diff knows the browser owns
        // "value".
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { _newProfileName = value; }, _newProfileName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "settings-actions settings-actions--wrap");
        AddButton(builder, 34, "btn btn--primary btn--sm", "Crear perfil", Click(CreateProfileAsync));
        AddButton(builder, 35, "btn btn--subtle btn--sm", "Renombrar", Click(RenameActiveProfileAsync));
        // Delete is disabled while there are one or fewer profiles. The button only opens the
        // confirmation and deletes nothing itself.
        AddButton(builder, 36, "btn btn--danger btn--sm", "Eliminar", Click(() => { _confirmDeleteProfile = true; }), _profiles.Count <= 1);
        builder.CloseElement();
        builder.CloseElement();

        if (_confirmDeleteProfile)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "confirm-box confirm-box--inline");
            builder.AddAttribute(39, "role", "alertdialog");
            builder.AddAttribute(40, "aria-label", "Eliminar perfil");
            builder.OpenElement(41, "div");
            builder.OpenElement(42, "strong");
            // The name is read at render time, so the prompt always names the profile that
            // DeleteActiveProfileAsync will remove.
            builder.AddContent(43, "¿Eliminar el perfil «" + Profiles.ActiveProfile.Name + "»?");
            builder.CloseElement();
            builder.AddMarkupContent(44, "<p>Se borrarán sus listas, historial, marcadores y estadísticas. Esta acción no se puede deshacer.</p>");
            builder.CloseElement();
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "confirm-box__actions");
            // The confirm button is disabled while `_busy` is set, so a second click during a
            // running delete does nothing.
            AddButton(builder, 47, "btn btn--danger btn--sm", "Sí, eliminar perfil", Click(DeleteActiveProfileAsync), _busy);
            AddButton(builder, 48, "btn btn--ghost btn--sm", "Cancelar", Click(() => { _confirmDeleteProfile = false; }));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Edits to content kinds and genres change only local sets until Save is pressed. The
    /// home-mode chips and "Quitar selección" save at once through CompleteTasteAsync.
    /// </summary>
    private void RenderTasteCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card settings-card--wide");
        AddCardHeader(builder, 2, "sparkles", "Preferencias de contenido", "Géneros que usamos para «Recomendado para ti».");

        builder.AddMarkupContent(3, "<p class=\"settings-note\"><strong>Tipo de contenido</strong></p>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "taste-gate__chips settings-taste");
        // The kind chips pass null for `pressed`, so they get no aria-pressed attribute and show
        // their state only through the CSS class.
        AddChip(builder, 6, "Películas", _tasteKinds.Contains("movie") ? "is-active" : "", null, Click(() => ToggleTasteKind("movie")));
        AddChip(builder, 7, "Series", _tasteKinds.Contains("series") ? "is-active" : "", null, Click(() => ToggleTasteKind("series")));
        AddChip(builder, 8, "Ambas", _tasteKinds.Contains("movie") && _tasteKinds.Contains("series") ? "is-active" : "", null, Click(ToggleBothTasteKinds));
        builder.CloseElement();

        builder.AddMarkupContent(9, "<p class=\"settings-note\"><strong>Contenido del inicio</strong></p>");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "taste-gate__chips settings-taste");
        AddChip(builder, 12, "Deportes y contenido", _homeMode == "sports" ? "is-active" : "", _homeMode == "sports", Click(() => SetHomeModeAsync("sports")));
        AddChip(builder, 13, "Películas y series", _homeMode == "entertainment" ? "is-active" : "", _homeMode == "entertainment", Click(() => SetHomeModeAsync("entertainment")));
        builder.CloseElement();

        builder.AddMarkupContent(14, "<p class=\"settings-note\">Géneros: ✓ me gusta · ★ me encanta · ✕ no me interesa.</p>");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "taste-gate__chips settings-taste");
        // A genre's state is read in precedence order: disliked, then loved, then liked. Even if a
        // genre were in more than one set, the chip would show a single state.
        foreach (var genre in ContentGenres.All)
        {
            var disliked = _tasteDisliked.Contains(genre);
            var loved = !disliked && _tasteLoved.Contains(genre);
            var liked = !disliked && !loved && _tasteGenres.Contains(genre);
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "chip " + (disliked ? "is-disliked" : loved ? "is-loved" : liked ? "is-active" : ""));
            builder.AddAttribute(19, "type", "button");
            // aria-pressed is "true" for any of the three marked states and "false" only when the
            // genre is unmarked.
            builder.AddAttribute(20, "aria-pressed", disliked || loved || liked ? "true" : "false");
            builder.AddAttribute(21, "onclick", Click(() => CycleTasteGenre(genre)));
            builder.AddContent(22, genre);
            builder.AddContent(23, " ");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "taste-state");
            builder.AddAttribute(26, "aria-hidden", "true");
            builder.AddContent(27, disliked ? "✕" : loved ? "★" : liked ? "✓" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_tasteSeeds.Count > 0)
        {
            builder.AddMarkupContent(28, "<p class=\"settings-note\"><strong>Títulos semilla</strong></p>");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "taste-gate__chips settings-taste");
            // Each seed chip removes that seed when clicked. The lambda captures the loop variable
            // `seed`, and foreach gives each iteration its own copy, so each chip removes its own
            // seed.
            foreach (var seed in _tasteSeeds.Values)
            {
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "chip chip--removable");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "onclick", Click(() => RemoveTasteSeed(seed.Id)));
                builder.AddContent(35, seed.Title);
                builder.AddContent(36, " ");
                builder.AddMarkupContent(37, "<span aria-hidden=\"true\">×</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "settings-actions settings-actions--wrap");
        // Both buttons are disabled while a save is running, matching the reentry guard in
        // CompleteTasteAsync.
        AddButton(builder, 40, "btn btn--primary btn--sm", _tasteBusy ? "Guardando…" : "Guardar gustos", Click(SaveTasteAsync), _tasteBusy);
        AddButton(builder, 41, "btn btn--ghost btn--sm", "Quitar selección", Click(ClearTasteAsync), _tasteBusy);
        builder.CloseElement();
        AddNote(builder, 42, "info", "Se guardan en el perfil activo y se aplican al inicio y a las sugerencias. Puedes cambiarlos cuando quieras.");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Demo sessions see only a sign-in link. Real sessions see the account details, actions and an
    /// optional logout confirmation.
    /// </summary>
    private void RenderAccountCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card settings-card--account");
        AddCardHeader(builder, 2, "user", "Tu cuenta", "Usuario, vigencia y conexiones simultáneas");
        if (Session.IsDemo)
        {
            AddNote(builder, 3, "info", "Estás en modo demostración. Inicia sesión con tu cuenta para acceder al contenido real.");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "settings-actions settings-actions--wrap");
            AddLink(builder, 6, "btn btn--primary btn--sm", "/activation", "key", "Iniciar sesión");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "account-code");
            builder.AddMarkupContent(9, "<span class=\"account-code__label\">Usuario</span>");
            builder.OpenElement(10, "code");
            builder.AddAttribute(11, "class", "account-code__value");
            builder.AddContent(12, AccountUsernameLabel);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "dl");
            builder.AddAttribute(14, "class", "detail-list");
            AddDetail(builder, 15, "Estado", AccountStatusLabel);
            AddDetail(builder, 16, "Vence", AccountExpiryLabel);
            AddDetail(builder, 17, "Conexiones", AccountConnectionsLabel);
            // The profile count comes from the page's own `_profiles` snapshot, not from the
            // session.
            AddDetail(builder, 18, "Perfiles", _profiles.Count);
            AddDetail(builder, 19, "Plan", Session.Subscriber?.PlanName ?? "No disponible");
            AddDetail(builder, 20, "Distribuidor", Session.Subscriber?.DealerName ?? "—");
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "settings-actions settings-actions--wrap");
            AddButton(builder, 23, "btn btn--ghost btn--sm", "Actualizar cuenta", Click(RefreshAccountAsync), _busy, "refresh", _busy);
            AddLink(builder, 24, "btn btn--ghost btn--sm", "/activation?change=1", "key", "Cambiar de cuenta");
            // The support button appears only when the subscriber data carries a WhatsApp URL,
            // which is passed on to OpenAsync.
            if (Session.Subscriber?.WhatsAppUrl is { } whatsapp)
                AddButton(builder, 25, "btn btn--ghost btn--sm", "Soporte", Click(() => OpenAsync(whatsapp)), icon: "whatsapp");
            // While the logout confirmation is open, the plain logout button is hidden so it
            // cannot be pressed twice.
            if (!_confirmLogout)
                AddButton(builder, 26, "btn btn--subtle btn--sm", "Cerrar sesión", Click(() => { _confirmLogout = true; }), icon: "logout");
            builder.CloseElement();

            if (_confirmLogout)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "confirm-box confirm-box--inline");
                builder.AddMarkupContent(29, "<div><strong>¿Cerrar sesión en este dispositivo?</strong>\n<p>Se borrarán el acceso guardado, los perfiles locales y las cachés de la cuenta. Necesitarás tus credenciales para volver a entrar.</p></div>");
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "confirm-box__actions");
                AddButton(builder, 32, "btn btn--danger btn--sm", "Cerrar sesión", Click(LogoutAsync), _busy);
                AddButton(builder, 33, "btn btn--ghost btn--sm", "Cancelar", Click(() => { _confirmLogout = false; }));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Rendered only for non-demo sessions. It repeats expiry and connection details and adds the
    /// days-left status and the renewal links.
    /// </summary>
    private void RenderPlanCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "star", "Mi plan", "Renueva sin perder tu cuenta");
        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "detail-list");
        AddDetail(builder, 5, "Vence", AccountExpiryLabel);
        AddDetail(builder, 6, "Pantallas", AccountConnectionsLabel);
        AddDetail(builder, 7, "Estado", PlanDaysLabel);
        builder.CloseElement();
        // The warning appears when seven or fewer whole days remain after rounding up, and also
        // when the plan has already passed its expiry.
        if (RenewalSoon)
            AddNote(builder, 8, "alert", "Tu plan vence pronto. Renueva para no perder el acceso.");
        builder.AddMarkupContent(9, "<p class=\"settings-field__hint\">En México se paga por SPEI. Fuera de México, por PayPal.</p>");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "settings-actions settings-actions--wrap");
        // Both renewal buttons open fixed external payment URLs through the launcher; neither one
        // navigates inside the app.
        AddButton(builder, 12, "btn btn--primary btn--sm", "Renovar con SPEI", Click(() => OpenAsync(PaymentsSpeiUrl)), icon: "download");
        AddButton(builder, 13, "btn btn--ghost btn--sm", "Renovar con PayPal", Click(() => OpenAsync(PaymentsPaypalUrl)), icon: "external");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each switch writes its preference at once; the toggle handlers do not reload or restart
    /// anything.
    /// </summary>
    private void RenderFeaturesCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "sparkles", "Nuevas funcionalidades", "Activa o desactiva estas mejoras sin reiniciar la aplicación.");
        AddSwitchRow(builder, 3, "Búsqueda avanzada", "Permite filtrar los resultados por tipo y categoría.", _advancedSearch, ToggleAdvancedSearchAsync);
        AddSwitchRow(builder, 4, "Virtualización del catálogo", "Reduce el trabajo de renderizado en catálogos grandes.", _catalogVirtualization, ToggleCatalogVirtualizationAsync);
        AddSwitchRow(builder, 5, "Catálogo sin conexión", "Usa el último catálogo guardado cuando no hay red.", _offlineCatalog, ToggleOfflineCatalogAsync);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Groups player switches and selects, then draws a live subtitle preview that is restyled on
    /// each render from the current subtitle fields.
    /// </summary>
    private void RenderPlaybackCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "play", "Reproducción", "Comportamiento del reproductor");
        AddSwitchRow(builder, 3, "Autoplay del siguiente episodio", "Reproduce automáticamente el siguiente episodio al terminar uno.", _autoplayNext, ToggleAutoplayAsync);
        AddSwitchRow(builder, 4, "Saltar intro y resumen", "Avanza solo las marcas de intro o resumen que publica el proveedor. Los créditos no se saltan.", _autoSkipIntro, ToggleAutoSkipAsync);
        // The native player option is offered only when the platform name is "Android" or "Android
        // TV"; on other platforms the stored value stays as it is.
        if (Device.PlatformName is "Android" or "Android TV")
            AddSwitchRow(builder, 5, "Reproductor nativo", "Reproduce las películas con el reproductor del sistema (más rápido y estable). Si lo desactivas se usa el reproductor web.", _nativePlayback, ToggleNativePlaybackAsync);

        AddSelectField(builder, 6, "start-quality", "Calidad inicial", _startQuality, ChangeStartQualityAsync,
            new[] { ("auto", "Automática (según tu conexión)"), ("720", "720p"), ("1080", "1080p"), ("max", "Máxima disponible") },
            "Solo afecta al primer nivel que se descarga. Después la calidad se adapta a tu conexión.");
        AddSelectField(builder, 7, "preferred-audio", "Idioma de audio preferido", _preferredAudio, ChangePreferredAudioAsync,
            new[] { ("", "Automático"), ("es", "Español"), ("es-419", "Español (Latinoamérica)"), ("en", "Inglés"), ("pt", "Portugués") },
            "Si el título lo ofrece, se elige solo. Puedes cambiarlo en cada reproducción.");
        AddSelectField(builder, 8, "preferred-subtitle", "Subtítulos preferidos", _preferredSubtitle, ChangePreferredSubtitleAsync,
            new[] { ("", "Apagados por defecto"), ("es", "Español"), ("es-419", "Español (Latinoamérica)"), ("en", "Inglés"), ("pt", "Portugués") },
            "Se activan solos si el idioma coincide. Lo que elijas durante la reproducción se recuerda.");
        AddSwitchRow(builder, 9, "Ahorro de datos", "Limita la calidad a 480p durante toda la reproducción, también en TV en vivo.", _dataSaver, ToggleDataSaverAsync);
        // The rate is passed as a double, unlike the other selects, which take strings. Only a
        // value whose text matches an option value shows as selected.
        AddSelectField(builder, 10, "playback-rate", "Velocidad predeterminada", _playbackRate, ChangePlaybackRateAsync,
            new[] { ("0.75", "0,75×"), ("1", "1×"), ("1.25", "1,25×"), ("1.5", "1,5×"), ("2", "2×") },
            "Se restaurará automáticamente al abrir el reproductor.");
        AddSelectField(builder, 11, "subtitle-size", "Tamaño de subtítulos", _subtitleSize, ChangeSubtitleSizeAsync,
            new[] { ("s", "Pequeño"), ("m", "Mediano"), ("l", "Grande"), ("xl", "Muy grande"), ("xxl", "Enorme") },
            "Se aplica a los subtítulos del reproductor. Elige el tamaño que te resulte cómodo en tu pantalla.");
        RenderSubtitleColors(builder, 12);
        AddSelectField(builder, 13, "subtitle-background", "Fondo", _subtitleBackground, ChangeSubtitleBackgroundAsync,
            new[] { ("none", "Sin fondo"), ("semi", "Semitransparente"), ("solid", "Negro sólido") });
        AddSwitchRow(builder, 14, "Borde del texto", "Añade un contorno oscuro para que los subtítulos se lean sobre imágenes claras.", _subtitleOutline, ToggleSubtitleOutlineAsync);
        AddSelectField(builder, 15, "subtitle-position", "Posición", _subtitlePosition, ChangeSubtitlePositionAsync,
            new[] { ("bottom", "Abajo"), ("center", "Centro"), ("top", "Arriba") });

        builder.OpenElement(16, "div");
        // The position value becomes a CSS modifier, so "top" yields "subtitle-preview--top".
        builder.AddAttribute(17, "class", "subtitle-preview subtitle-preview--" + _subtitlePosition);
        builder.AddAttribute(18, "aria-hidden", "true");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "subtitle-preview__text");
        builder.AddAttribute(21, "style", SubtitlePreviewStyle);
        builder.AddContent(22, "Así se verán tus subtítulos");
        builder.CloseElement();
        builder.CloseElement();
        AddNote(builder, 23, "info", "El reproductor usa HLS con calidad adaptativa. Durante la reproducción puedes cambiar la calidad, la velocidad (0,5×–2×) y el temporizador de dormir.");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the preset swatches plus a free colour picker. A swatch is marked active only when the
    /// stored colour equals it, ignoring case, so a custom colour leaves every swatch inactive.
    /// </summary>
    private void RenderSubtitleColors(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-field");
        builder.AddMarkupContent(2, "<label>Color del texto</label>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "subtitle-colors");
        builder.AddAttribute(5, "role", "group");
        builder.AddAttribute(6, "aria-label", "Color de los subtítulos");
        foreach (var color in SubtitleColors)
        {
            var selected = IsSubtitleColor(color);
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "subtitle-color " + (selected ? "is-active" : string.Empty));
            // The swatch colour goes into a CSS custom property that the stylesheet reads; the
            // button itself has no text.
            builder.AddAttribute(10, "style", "--swatch:" + color);
            builder.AddAttribute(11, "aria-label", "Color " + ColorName(color));
            builder.AddAttribute(12, "aria-pressed", selected ? "true" : "false");
            builder.AddAttribute(13, "onclick", Click(() => ChangeSubtitleColorAsync(color)));
            if (selected)
                AddIcon(builder, 14, "check", 14);
            builder.CloseElement();
        }
        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "subtitle-color subtitle-color--custom");
        builder.AddAttribute(17, "title", "Elegir un color personalizado");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "color");
        // The colour input starts from the stored colour, whether it is a preset or a custom one.
        builder.AddAttribute(20, "value", _subtitleColor);
        builder.AddAttribute(21, "aria-label", "Color personalizado");
        builder.AddAttribute(22, "onchange", Change(ChangeSubtitleColorCustomAsync));
        builder.CloseElement();
        AddIcon(builder, 23, "plus", 14);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "settings-field__hint");
        builder.AddContent(26, "Blanco, amarillo, cian, verde, rosa o el color que prefieras.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds the start-category options at render time: an empty-valued "all channels" entry
    /// first, then each loaded category used as both value and label.
    /// </summary>
    private void RenderLiveCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "tv", "TV en vivo", "Categoría inicial y canales ocultos");
        var categories = new[] { ("", "Todos los canales") }.Concat(_liveCategories.Select(category => (category, category)));
        AddSelectField(builder, 3, "live-start-category", "Al abrir TV", _liveStartCategory, ChangeLiveStartCategoryAsync,
            categories, "Puedes cambiarlo en cualquier momento desde TV en vivo → Canales.");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-actions");
        AddLink(builder, 6, "btn btn--ghost btn--sm", "/live", "eye-off", "Administrar canales y grupos");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each control writes its preference at once. Only the compact-sidebar switch also changes
    /// live UI state, through the navigation rail.
    /// </summary>
    private void RenderInterfaceCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "grid", "Interfaz", "Pantalla de inicio, pósters, barra lateral y hora");
        AddSelectField(builder, 3, "start-screen", "Al abrir la app", _startScreen, ChangeStartScreenAsync,
            new[] { ("home", "Inicio"), ("live", "TV en vivo"), ("sports", "Deportes"), ("catalog", "Catálogo") },
            "La app abrirá directamente en esta sección.");
        AddSelectField(builder, 4, "poster-size", "Tamaño de pósters", _posterSize, ChangePosterSizeAsync,
            new[] { ("s", "Pequeños"), ("m", "Medianos"), ("l", "Grandes") },
            "Afecta las filas del inicio y el catálogo.");
        AddSwitchRow(builder, 5, "Barra lateral compacta", "Muestra solo los iconos para ganar espacio.", _compactSidebar, ToggleCompactSidebarAsync);
        AddSwitchRow(builder, 6, "Hora en formato 24 h", "Si lo apagas, las horas se muestran con AM/PM.", _clock24h, ToggleClock24hAsync);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Offers a DoH switch and two independent tests. The full test's metrics, and any messages
    /// from either test, render below the buttons.
    /// </summary>
    private void RenderNetworkCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "wifi", "Red", "DNS seguro y diagnóstico de conexión");
        AddSwitchRow(builder, 3, "DNS sobre HTTPS (DoH)", "Resuelve los dominios de RaltaTec mediante Cloudflare o Google para evitar bloqueos del ISP.", _enableDoh, ToggleDohAsync);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-actions");
        // During a full test the label shows the current stage text from the progress callback,
        // and the button is disabled during either kind of test.
        AddButton(builder, 6, "btn btn--ghost btn--sm", _testing ? _testStage : "Prueba de conexión", Click(TestConnectionAsync), _busy || _testing, "wifi", _testing);
        AddButton(builder, 7, "btn btn--subtle btn--sm", "Probar DoH", Click(TestDohAsync), _busyDoh, "shield", _busyDoh);
        builder.CloseElement();

        if (_testResult is { } result)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "conn-metrics");
            // A null metric shows a dash. Latency and jitter print in the current culture, while
            // speed uses the invariant culture with at most one decimal, so 12.34 prints "12.3"
            // and 12.0 prints "12".
            AddMetric(builder, 10, "Latencia", result.LatencyMs?.ToString() ?? "—", "ms");
            AddMetric(builder, 11, "Variación", result.JitterMs?.ToString() ?? "—", "ms");
            AddMetric(builder, 12, "Velocidad", result.DownloadMbps?.ToString("0.#", CultureInfo.InvariantCulture) ?? "—", "Mbps");
            builder.CloseElement();
            // "excelente" and "buena" are styled ok, "regular" as a warning, and any other
            // verdict, unknown ones included, as bad.
            var verdictClass = result.Verdict is "excelente" or "buena" ? "ok" : result.Verdict == "regular" ? "warn" : "bad";
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "conn-verdict conn-verdict--" + verdictClass);
            builder.OpenElement(15, "strong");
            builder.AddContent(16, VerdictLabel(result.Verdict));
            builder.CloseElement();
            builder.OpenElement(17, "p");
            builder.AddContent(18, result.Summary);
            builder.AddContent(19, " El resultado se envió a soporte.");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(_connectionResult))
            AddInlineMessage(builder, 20, _connectionOk, _connectionResult);
        if (!string.IsNullOrWhiteSpace(_dohResult))
            AddInlineMessage(builder, 21, _dohOk, _dohResult);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The nested license switch appears only while demo mode is on. Both switches reboot the app
    /// through RebootAsync.
    /// </summary>
    private void RenderDemoCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "sparkles", "Modo demostración", "Catálogo de ejemplo sin conexión ni licencia real");
        AddSwitchRow(builder, 3, "Activar modo demostración", "Ideal para probar la interfaz. El contenido es ficticio y no consume tu suscripción.", _demoMode, ToggleDemoAsync);
        if (_demoMode)
            AddSwitchRow(builder, 4, "Simular licencia válida", "Si lo desactivas, podrás recorrer el flujo de activación con datos de ejemplo.", _demoLicense, ToggleDemoLicenseAsync, "switch-row switch-row--nested");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The cache buttons share `_busy`, so only one clearing can run at a time, and not while an
    /// account or boot operation is running.
    /// </summary>
    private void RenderStorageCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "grid", "Almacenamiento", "Cachés y datos locales");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "settings-actions settings-actions--wrap");
        AddButton(builder, 5, "btn btn--ghost btn--sm", "Vaciar caché de API", Click(ClearHttpCacheAsync), _busy, "trash");
        AddButton(builder, 6, "btn btn--ghost btn--sm", "Vaciar caché de imágenes", Click(ClearImagesAsync), _busy, "trash");
        AddButton(builder, 7, "btn btn--ghost btn--sm", "Borrar búsquedas recientes", Click(ClearSearchesAsync), _busy, "trash");
        AddLink(builder, 8, "btn btn--subtle btn--sm", "/mylist", "heart", "Gestionar mi lista");
        builder.CloseElement();
        AddNote(builder, 9, "info", "Los favoritos y el historial de reproducción se guardan en este dispositivo y se sincronizan con el servidor cuando es posible.");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reports read-only device and timezone details. The display mode checks IsTv before
    /// IsDesktop, so a device that reports both shows as TV.
    /// </summary>
    private void RenderSystemCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card");
        AddCardHeader(builder, 2, "info", "Información del sistema", "Versión, dispositivo y mantenimiento");
        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "detail-list detail-list--compact");
        AddDetail(builder, 5, "Aplicación", "v" + Device.AppVersion + " (" + Device.AppBuild + ")");
        AddDetail(builder, 6, "Plataforma", Device.PlatformName);
        AddDetail(builder, 7, "Dispositivo", Device.DeviceName + " · " + Device.DeviceModel);
        AddDetail(builder, 8, "Modo de pantalla", Device.IsTv ? "TV / Leanback" : Device.IsDesktop ? "Escritorio" : "Móvil");
        AddDetail(builder, 9, "Zona horaria", Timezone.OffsetLabel + " · " + Timezone.TimeZone.DisplayName);
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "settings-actions settings-actions--wrap");
        AddButton(builder, 12, "btn btn--ghost btn--sm", "Reiniciar aplicación", Click(RestartAsync), icon: "refresh");
        // While a check is running the label reads "Buscando…", the button is disabled and a
        // spinner replaces the icon.
        AddButton(builder, 13, "btn btn--ghost btn--sm", _checkingUpdates ? "Buscando…" : "Buscar actualización", Click(CheckUpdatesAsync), _checkingUpdates, "download", _checkingUpdates);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Creating callbacks with `this` as receiver makes Blazor re-render the page after the handler
    /// finishes, and after the first await of an async one. That is why most handlers here never
    /// call StateHasChanged themselves.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    private EventCallback<MouseEventArgs> Click(Func<Task> handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    private EventCallback<ChangeEventArgs> Change(Func<ChangeEventArgs, Task> handler) => EventCallback.Factory.Create<ChangeEventArgs>(this, handler);

    /// <summary>
    /// Wraps the Icon component in its own region so callers can place it at any sequence number.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddCardHeader(RenderTreeBuilder builder, int sequence, string icon, string title, string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "settings-card__header");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "settings-card__icon");
        AddIcon(builder, 4, icon, 22);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h2");
        builder.AddContent(7, title);
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddContent(9, description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is object so that numbers and strings share one helper; AddContent renders it
    /// through its text form.
    /// </summary>
    private static void AddDetail(RenderTreeBuilder builder, int sequence, string term, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "dt");
        builder.AddContent(2, term);
        builder.CloseElement();
        builder.OpenElement(3, "dd");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddNote(RenderTreeBuilder builder, int sequence, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-note");
        AddIcon(builder, 2, icon, 16);
        builder.OpenElement(3, "span");
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Blazor leaves a false `disabled` attribute out of the HTML. When busy, a spinner takes the
    /// icon's place, so sequences 5 and 6 are never both emitted.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string text, EventCallback<MouseEventArgs> onClick, bool disabled = false, string? icon = null, bool busy = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "onclick", onClick);
        builder.AddAttribute(4, "disabled", disabled);
        if (busy)
            builder.AddMarkupContent(5, "<span class=\"spinner spinner--sm\"></span>");
        else if (icon is not null)
            AddIcon(builder, 6, icon, 16);
        builder.AddContent(7, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddLink(RenderTreeBuilder builder, int sequence, string cssClass, string href, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "href", href);
        AddIcon(builder, 3, icon, 16);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// `pressed` is three-valued: null leaves aria-pressed out entirely, while true or false sets
    /// it.
    /// </summary>
    private static void AddChip(RenderTreeBuilder builder, int sequence, string text, string stateClass, bool? pressed, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "chip " + stateClass);
        builder.AddAttribute(2, "type", "button");
        if (pressed is { } value)
            builder.AddAttribute(3, "aria-pressed", value ? "true" : "false");
        builder.AddAttribute(4, "onclick", onClick);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The hidden checkbox carries the state, and the span after it is the drawn switch. For
    /// checkbox inputs Blazor delivers ChangeEventArgs.Value as a bool, which is why every toggle
    /// handler tests `args.Value is bool`. tabindex 0 puts the whole row in the keyboard focus
    /// order.
    /// </summary>
    private void AddSwitchRow(RenderTreeBuilder builder, int sequence, string title, string description, bool value, Func<ChangeEventArgs, Task> onChange, string rowClass = "switch-row")
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", rowClass);
        builder.AddAttribute(2, "data-tv-switch", "true");
        builder.AddAttribute(3, "tabindex", "0");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "switch-row__text");
        builder.OpenElement(6, "strong");
        builder.AddContent(7, title);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddContent(9, description);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "checkbox");
        builder.AddAttribute(12, "checked", value);
        builder.AddAttribute(13, "onchange", Change(onChange));
        builder.CloseElement();
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "switch");
        builder.AddAttribute(16, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The id ties the label to the select, so each call on the page needs a distinct id. Options
    /// are enumerated once per render, so a lazy sequence such as the live categories is rebuilt
    /// each time.
    /// </summary>
    private void AddSelectField(RenderTreeBuilder builder, int sequence, string id, string label, object value, Func<ChangeEventArgs, Task> onChange, IEnumerable<(string Value, string Text)> options, string? hint = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "id", id);
        builder.AddAttribute(7, "class", "settings-select");
        builder.AddAttribute(8, "value", value);
        builder.AddAttribute(9, "onchange", Change(onChange));
        foreach (var option in options)
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", option.Value);
            builder.AddContent(12, option.Text);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (hint is not null)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "settings-field__hint");
            builder.AddContent(15, hint);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, string value, string unit)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "conn-metric");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "conn-metric__label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "strong");
        builder.AddAttribute(6, "class", "conn-metric__value");
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "conn-metric__unit");
        builder.AddContent(10, unit);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddInlineMessage(RenderTreeBuilder builder, int sequence, bool ok, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "inline-message " + (ok ? "inline-message--success" : "inline-message--error"));
        AddIcon(builder, 2, ok ? "check" : "alert", 16);
        builder.OpenElement(3, "span");
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reads the chosen option's value; a null or blank selection is ignored, so no profile switch
    /// is attempted.
    /// </summary>
    private async Task SwitchProfileAsync(ChangeEventArgs args)
    {
        var selected = args.Value?.ToString();
        if (!string.IsNullOrWhiteSpace(selected))
            await ActivateProfileAsync(selected);
    }

    /// <summary>
    /// Event handlers are attached here and detached in Dispose. Preferences are copied into fields
    /// before the first render, so the switches start in their saved state. The two loads run
    /// without being awaited and handle their own errors.
    /// </summary>
    protected override void OnInitialized()
    {
        Session.Changed += OnSessionChanged;
        // Reflejar el estado guardado en los switches.
        _autoplayNext = Prefs.AutoplayNext;
        _autoSkipIntro = Prefs.AutoSkipIntro;
        _dataSaver = Prefs.DataSaver;
        _nativePlayback = Prefs.NativePlayback;
        _startQuality = Prefs.PlayerStartQuality;
        _subtitleSize = Prefs.SubtitleSize;
        _subtitleColor = Prefs.SubtitleColor;
        _subtitleBackground = Prefs.SubtitleBackground;
        _subtitleOutline = Prefs.SubtitleOutline;
        _subtitlePosition = Prefs.SubtitlePosition;
        _liveStartCategory = Prefs.LiveStartCategory;
        _startScreen = Prefs.StartScreen;
        _posterSize = Prefs.PosterSize;
        _compactSidebar = Prefs.CompactSidebar;
        _clock24h = Prefs.Clock24h;
        // Pushes the stored clock format into the shared formatter before anything on the page
        // formats a time.
        TimeDisplay.Use24Hour = _clock24h;
        _preferredAudio = Prefs.PreferredAudioLanguage ?? string.Empty;
        _preferredSubtitle = Prefs.PreferredSubtitleLanguage ?? string.Empty;
        _playbackRate = Prefs.PlaybackRate;
        _enableDoh = Prefs.EnableDoh;
        _advancedSearch = Prefs.EnableAdvancedSearch;
        _catalogVirtualization = Prefs.EnableCatalogVirtualization;
        _offlineCatalog = Prefs.EnableOfflineCatalog;
        _demoMode = Prefs.DemoMode;
        _demoLicense = Prefs.DemoLicenseValid;
        Profiles.Changed += OnProfilesChanged;
        Sync.Changed += OnSyncChanged;
        _profiles = Profiles.Profiles;
        // The discarded tasks let the first render happen at once; each loader re-renders through
        // InvokeAsync when its data arrives.
        _ = RefreshProfileDataAsync();
        _ = LoadLiveCategoriesAsync();
    }

    /// <summary>
    /// Loads the live catalogue only to get its category names. Blank names are dropped, and the
    /// field is replaced only when at least one name remains, so a failed or empty load keeps the
    /// plain "all channels" list.
    /// </summary>
    private async Task LoadLiveCategoriesAsync()
    {
        try
        {
            var catalog = await Catalog.GetLiveAsync(cancellationToken: _cts.Token);
            var categories = catalog.Categories.Where(category => !string.IsNullOrWhiteSpace(category)).ToList();
            if (categories.Count > 0)
            {
                // The await may resume off the renderer's context, so the field update and
                // re-render are marshalled through InvokeAsync.
                await InvokeAsync(() =>
                {
                    _liveCategories = categories;
                    StateHasChanged();
                });
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
    }

    /// <summary>
    /// A missing value becomes an empty string, which the toast reports as "all channels".
    /// </summary>
    private async Task ChangeLiveStartCategoryAsync(ChangeEventArgs args)
    {
        _liveStartCategory = args.Value?.ToString() ?? string.Empty;
        Prefs.LiveStartCategory = _liveStartCategory;
        Toasts.Success(_liveStartCategory.Length == 0 ? "La TV abrirá en Todos los canales." : "La TV abrirá en " + _liveStartCategory + ".");
        await Task.CompletedTask;
    }

    private async Task ChangeStartScreenAsync(ChangeEventArgs args)
    {
        // A null value falls back to "home". The toast's default arm also covers "home" and any
        // value it does not recognise.
        _startScreen = args.Value?.ToString() ?? "home";
        Prefs.StartScreen = _startScreen;
        Toasts.Success(_startScreen switch
        {
            "live" => "La app abrirá en TV en vivo.",
            "sports" => "La app abrirá en Deportes.",
            "catalog" => "La app abrirá en el Catálogo.",
            _ => "La app abrirá en Inicio."
        });
        await Task.CompletedTask;
    }

    private async Task ChangePosterSizeAsync(ChangeEventArgs args)
    {
        // The null fallback "m" matches the field's default medium size.
        _posterSize = args.Value?.ToString() ?? "m";
        Prefs.PosterSize = _posterSize;
        Toasts.Success("Tamaño de pósters actualizado.");
        await Task.CompletedTask;
    }

    private async Task ToggleCompactSidebarAsync(ChangeEventArgs args)
    {
        // Anything other than a true bool, null included, counts as off.
        _compactSidebar = args.Value is bool value && value;
        Prefs.CompactSidebar = _compactSidebar;

        // La preferencia se guarda en la configuración y el rail lateral es quien
        // aplica el ancho real.
        if (Prefs.CompactSidebar != NavigationRail.IsCollapsed)
            NavigationRail.Toggle();

        await Task.CompletedTask;
    }

    private async Task ToggleClock24hAsync(ChangeEventArgs args)
    {
        // Updates the preference and the static formatter together, so times shown after this
        // point use the new format.
        _clock24h = args.Value is bool value && value;
        Prefs.Clock24h = _clock24h;
        TimeDisplay.Use24Hour = _clock24h;
        Toasts.Success(_clock24h ? "Hora en formato 24 h." : "Hora en formato 12 h con AM/PM.");
        await Task.CompletedTask;
    }

    private async Task ChangePlaybackRateAsync(ChangeEventArgs args)
    {
        // Parsed with the invariant culture because the option values use a dot. Unparsable text
        // changes nothing and shows no toast.
        if (double.TryParse(args.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate))
        {
            // The clamp keeps the stored rate between 0.5 and 2, so a value of "3" would be saved
            // as 2.
            _playbackRate = Math.Clamp(rate, 0.5, 2);
            Prefs.PlaybackRate = _playbackRate;
            Toasts.Success("Velocidad predeterminada actualizada.");
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Sync events may be raised off the renderer's context, so the re-render is dispatched through
    /// InvokeAsync and not awaited.
    /// </summary>
    private void OnSyncChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Cycles a genre through unmarked → liked → loved → disliked → unmarked. Each step removes the
    /// genre from one set before adding it to the next, so the sets stay exclusive. For example, a
    /// liked genre leaves `_tasteGenres` and joins `_tasteLoved`. Nothing is saved here.
    /// </summary>
    private void CycleTasteGenre(string genre)
    {
        if (_tasteDisliked.Remove(genre)) { StateHasChanged(); return; }
        if (_tasteLoved.Remove(genre)) { _tasteDisliked.Add(genre); StateHasChanged(); return; }
        if (_tasteGenres.Remove(genre)) { _tasteLoved.Add(genre); StateHasChanged(); return; }
        _tasteGenres.Add(genre);
        StateHasChanged();
    }

    private void ToggleTasteKind(string kind)
    {
        // Remove returns false when the kind is absent, and the kind is then added, so one call
        // flips its membership.
        if (!_tasteKinds.Remove(kind)) _tasteKinds.Add(kind);
        StateHasChanged();
    }

    private void RemoveTasteSeed(string id)
    {
        _tasteSeeds.Remove(id);
        StateHasChanged();
    }

    /// <summary>
    /// With both kinds present, both are removed. Otherwise both are added, so having only "movie"
    /// selected becomes both.
    /// </summary>
    private void ToggleBothTasteKinds()
    {
        if (_tasteKinds.Contains("movie") && _tasteKinds.Contains("series"))
        {
            _tasteKinds.Remove("movie");
            _tasteKinds.Remove("series");
        }
        else
        {
            _tasteKinds.Add("movie");
            _tasteKinds.Add("series");
        }
        StateHasChanged();
    }

    /// <summary>
    /// Saves the current local selection as it stands; the work is shared with clearing and with
    /// the home-mode change.
    /// </summary>
    private Task SaveTasteAsync() => CompleteTasteAsync();

    /// <summary>
    /// Clears every local taste collection, then saves the empty state. The home mode is kept as it
    /// is.
    /// </summary>
    private Task ClearTasteAsync()
    {
        _tasteGenres.Clear();
        _tasteLoved.Clear();
        _tasteDisliked.Clear();
        _tasteKinds.Clear();
        _tasteSeeds.Clear();
        return CompleteTasteAsync();
    }

    /// <summary>
    /// Any mode other than "entertainment", ignoring case, becomes "sports". The save that follows
    /// also sends any unsaved genre and kind edits.
    /// </summary>
    private Task SetHomeModeAsync(string mode)
    {
        _homeMode = string.Equals(mode, "entertainment", StringComparison.OrdinalIgnoreCase)
            ? "entertainment"
            : "sports";
        return CompleteTasteAsync();
    }

    /// <summary>
    /// Sends the whole local taste state in one call. The reentry guard stops a second save from
    /// starting while one is in flight.
    /// </summary>
    private async Task CompleteTasteAsync()
    {
        if (_tasteBusy) return;
        _tasteBusy = true;
        try
        {
            await Workspace.SaveTasteAsync(_tasteGenres, _tasteKinds, _homeMode, true, _tasteLoved, _tasteDisliked, _tasteSeeds.Values, _cts.Token);
            // The message counts only liked and loved genres, so a save that keeps only disliked
            // genres reports "Preferencias borradas.".
            Toasts.Success(_tasteGenres.Count + _tasteLoved.Count > 0 ? "Preferencias guardadas. El inicio se actualizará con tus gustos." : "Preferencias borradas.");
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception) { Toasts.Error("No se pudieron guardar tus gustos. Inténtalo de nuevo."); }
        finally { _tasteBusy = false; await InvokeAsync(StateHasChanged); }
    }

    /// <summary>
    /// Profile events may come from another context. InvokeAsync swaps in the new list and starts a
    /// data reload, which re-renders the page when it finishes.
    /// </summary>
    private void OnProfilesChanged() => _ = InvokeAsync(() => { _profiles = Profiles.Profiles; _ = RefreshProfileDataAsync(); });
    /// <summary>
    /// Loads the active profile's lists, statistics, bookmarks, unread notifications and taste, one
    /// after another. Fields change as each call returns. The taste sets are replaced with the
    /// stored values, which drops any unsaved local edits. Failures leave whatever was loaded so
    /// far.
    /// </summary>
    private async Task RefreshProfileDataAsync()
    {
        try
        {
            _profileLists = await Workspace.GetListsAsync(_cts.Token);
            _profileStats = await Workspace.GetStatisticsAsync(_cts.Token);
            _profileBookmarks = (await Workspace.GetBookmarksAsync(ct: _cts.Token)).Count;
            var notifications = await Workspace.GetNotificationsAsync(_cts.Token);
            // Only unread notifications are counted.
            _profileNotifications = notifications.Count(item => !item.IsRead);
            var taste = await Workspace.GetTasteAsync(_cts.Token);
            // Any stored mode other than "entertainment", null included, is shown as "sports".
            _homeMode = string.Equals(taste.HomeMode, "entertainment", StringComparison.OrdinalIgnoreCase) ? "entertainment" : "sports";
            _tasteGenres.Clear();
            _tasteLoved.Clear();
            _tasteDisliked.Clear();
            _tasteKinds.Clear();
            foreach (var genre in taste.Genres)
                _tasteGenres.Add(genre);
            foreach (var genre in taste.LovedGenres)
                _tasteLoved.Add(genre);
            foreach (var genre in taste.DislikedGenres)
                _tasteDisliked.Add(genre);
            foreach (var kind in taste.ContentKinds)
                _tasteKinds.Add(kind.ToLowerInvariant());
            _tasteSeeds.Clear();
            foreach (var seed in taste.Seeds)
                if (!string.IsNullOrWhiteSpace(seed.Id)) _tasteSeeds[seed.Id] = seed;
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception) when (!_cts.IsCancellationRequested) { }
    }

    /// <summary>
    /// The switch may decline and return false, and then no toast is shown. A profile already in
    /// use shows the error text built by ClientErrorInfo; other exceptions are not caught here.
    /// </summary>
    private async Task ActivateProfileAsync(string profileId)
    {
        try
        {
            if (await ProfileSessions.SwitchToProfileAsync(profileId))
                Toasts.Success("Perfil activo: " + Profiles.ActiveProfile.Name + ".");
        }
        catch (ProfileSessionInUseException exception)
        {
            var info = ClientErrorInfo.FromException(exception);
            Toasts.Error(info.Message + info.SupportSuffix);
        }
    }

    private async Task CreateProfileAsync()
    {
        // The name is trimmed, so "  Salón " is saved as "Salón" and a name of only spaces does
        // nothing.
        var name = _newProfileName.Trim();
        if (name.Length == 0) return;
        // New profiles get the fixed icon "user" and a fixed colour. The input is cleared at once,
        // before the network steps.
        var profile = Profiles.Create(name, "user", "#6C63FF");
        _newProfileName = string.Empty;
        // The profile is created on the server first and activated afterwards. If the server step
        // fails, the profile is still activated, and the toast says it is waiting to sync.
        var synced = await Sync.EnsureRemoteProfileAsync(profile, _cts.Token);
        await ActivateProfileAsync(profile.Id);
        Toasts.Success(synced ? $"Perfil «{profile.Name}» creado y activado." : $"Perfil «{profile.Name}» creado y pendiente de sincronización.");
        await RefreshProfileDataAsync();
    }

    /// <summary>
    /// Renames the active profile locally and queues the change for sync. The input is cleared only
    /// when the rename succeeds, so a rejected name stays for editing.
    /// </summary>
    private async Task RenameActiveProfileAsync()
    {
        var name = _newProfileName.Trim();
        if (name.Length == 0) return;
        if (Profiles.Rename(Profiles.ActiveProfile.Id, name))
        {
            var active = Profiles.ActiveProfile;
            await Sync.QueueProfileUpdateAsync(active, _cts.Token);
            _newProfileName = string.Empty;
            Toasts.Success("Perfil renombrado.");
        }
    }

    private async Task DeleteActiveProfileAsync()
    {
        // Con una confirmación nunca debía poder ejecutarse dos veces en
        // paralelo; se comprueba aquí y no sólo por el estado del botón.
        if (_busy) return;
        _busy = true;
        // The confirmation closes before any work starts, so its buttons are gone while the delete
        // runs.
        _confirmDeleteProfile = false;
        try
        {
            var profileId = Profiles.ActiveProfile.Id;
            // The profile object is taken before Delete, so the queued remote delete refers to the
            // removed profile, not to whatever ActiveProfile returns afterwards.
            var active = Profiles.ActiveProfile;
            if (Profiles.Delete(profileId))
            {
                await Sync.QueueProfileDeleteAsync(active, _cts.Token);
                Toasts.Success("Perfil eliminado.");
                await RefreshProfileDataAsync();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error("No se pudo eliminar el perfil. Inténtalo de nuevo.");
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Each feature switch stores its flag at once and confirms with a toast; no reload follows.
    /// </summary>
    private async Task ToggleAdvancedSearchAsync(ChangeEventArgs args)
    {
        _advancedSearch = args.Value is bool value && value;
        Prefs.EnableAdvancedSearch = _advancedSearch;
        Toasts.Success(_advancedSearch ? "Búsqueda avanzada activada." : "Búsqueda avanzada desactivada.");
        await Task.CompletedTask;
    }

    private async Task ToggleCatalogVirtualizationAsync(ChangeEventArgs args)
    {
        _catalogVirtualization = args.Value is bool value && value;
        Prefs.EnableCatalogVirtualization = _catalogVirtualization;
        Toasts.Success(_catalogVirtualization ? "Virtualización activada." : "Virtualización desactivada.");
        await Task.CompletedTask;
    }

    private async Task ToggleOfflineCatalogAsync(ChangeEventArgs args)
    {
        _offlineCatalog = args.Value is bool value && value;
        Prefs.EnableOfflineCatalog = _offlineCatalog;
        Toasts.Success(_offlineCatalog ? "Catálogo sin conexión activado." : "Catálogo sin conexión desactivado.");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs inside RunBusyAsync. An active account triggers a forced boot so the app reloads with
    /// fresh data. Expired, rejected or missing accounts send the user to activation with a
    /// matching warning.
    /// </summary>
    private async Task RefreshAccountAsync()
    {
        await RunBusyAsync(async () =>
        {
            var result = await Accounts.RefreshAsync(_cts.Token);
            switch (result.Status)
            {
                case AccountStatus.Active:
                    Toasts.Success("Cuenta actualizada correctamente.");
                    await Bootstrap.BootAsync(forceRefresh: true, cancellationToken: _cts.Token);
                    break;
                case AccountStatus.Expired:
                    Toasts.Warning("Tu cuenta venció. Pide a tu distribuidor que la renueve.");
                    Nav.NavigateTo("/activation");
                    break;
                case AccountStatus.Rejected:
                    Toasts.Warning("El servicio rechazó la sesión. Vuelve a iniciar sesión.");
                    Nav.NavigateTo("/activation");
                    break;
                default:
                    Toasts.Warning("No hay una cuenta activa en este dispositivo.");
                    Nav.NavigateTo("/activation");
                    break;
            }
        });
    }

    /// <summary>
    /// The order matters. The service logout runs first; if it throws, RunBusyAsync reports the
    /// error and local profiles stay. After that the profiles are cleared and a forced boot runs,
    /// which decides between the update page and activation.
    /// </summary>
    private async Task LogoutAsync()
    {
        await RunBusyAsync(async () =>
        {
            await Accounts.LogoutAsync(_cts.Token);
            _confirmLogout = false;
            Profiles.ClearAll();
            var result = await Bootstrap.BootAsync(forceRefresh: true, cancellationToken: _cts.Token);
            if (result.Status == BootStatus.UpdateRequired)
            {
                Nav.NavigateTo("/update");
                return;
            }
            Toasts.Success("Sesión cerrada. Introduce tus credenciales para volver a entrar.");
            Nav.NavigateTo("/activation");
        });
    }

    /// <summary>
    /// The playback switches below follow the same pattern: read the checkbox bool, store it,
    /// confirm with a toast.
    /// </summary>
    private async Task ToggleAutoplayAsync(ChangeEventArgs args)
    {
        _autoplayNext = args.Value is bool v && v;
        Prefs.AutoplayNext = _autoplayNext;
        Toasts.Success(_autoplayNext ? "Autoplay activado." : "Autoplay desactivado.");
        await Task.CompletedTask;
    }

    private async Task ToggleAutoSkipAsync(ChangeEventArgs args)
    {
        _autoSkipIntro = args.Value is bool v && v;
        Prefs.AutoSkipIntro = _autoSkipIntro;
        Toasts.Success(_autoSkipIntro
            ? "Intro y resumen se saltarán solos."
            : "Intro y resumen vuelven a pedir confirmación.");
        await Task.CompletedTask;
    }

    private async Task ToggleDataSaverAsync(ChangeEventArgs args)
    {
        _dataSaver = args.Value is bool v && v;
        Prefs.DataSaver = _dataSaver;
        Toasts.Success(_dataSaver
            ? "Ahorro de datos activado (máx. 480p)."
            : "Ahorro de datos desactivado.");
        await Task.CompletedTask;
    }

    private async Task ToggleNativePlaybackAsync(ChangeEventArgs args)
    {
        _nativePlayback = args.Value is bool v && v;
        Prefs.NativePlayback = _nativePlayback;
        Toasts.Success(_nativePlayback
            ? "Reproductor nativo activado para películas."
            : "Se usará el reproductor web.");
        await Task.CompletedTask;
    }

    private async Task ChangeStartQualityAsync(ChangeEventArgs args)
    {
        // Any value other than "auto" gets the same generic toast, whichever quality was chosen.
        _startQuality = args.Value?.ToString() ?? "auto";
        Prefs.PlayerStartQuality = _startQuality;
        Toasts.Success(_startQuality == "auto"
            ? "Calidad inicial automática."
            : "La próxima reproducción arrancará en la calidad elegida.");
        await Task.CompletedTask;
    }

    private async Task ChangePreferredAudioAsync(ChangeEventArgs args)
    {
        _preferredAudio = args.Value?.ToString() ?? string.Empty;
        // The "automatic" option's empty value is stored as null; OnInitialized maps null back to
        // an empty string for the select.
        Prefs.PreferredAudioLanguage = string.IsNullOrWhiteSpace(_preferredAudio) ? null : _preferredAudio;
        Toasts.Success("Idioma de audio preferido actualizado.");
        await Task.CompletedTask;
    }

    private async Task ChangePreferredSubtitleAsync(ChangeEventArgs args)
    {
        _preferredSubtitle = args.Value?.ToString() ?? string.Empty;
        Prefs.PreferredSubtitleLanguage = string.IsNullOrWhiteSpace(_preferredSubtitle) ? null : _preferredSubtitle;
        Toasts.Success("Subtítulos preferidos actualizados.");
        await Task.CompletedTask;
    }

    private async Task ChangeSubtitleSizeAsync(ChangeEventArgs args)
    {
        _subtitleSize = args.Value?.ToString() ?? "m";
        Prefs.SubtitleSize = _subtitleSize;
        Toasts.Success("Tamaño de subtítulos actualizado.");
        await Task.CompletedTask;
    }

    /// <summary>
    /// The chosen colour is written and then read back from preferences, so the swatch state and
    /// preview use whatever value the settings store kept.
    /// </summary>
    private async Task ChangeSubtitleColorAsync(string color)
    {
        _subtitleColor = color;
        Prefs.SubtitleColor = color;
        _subtitleColor = Prefs.SubtitleColor; // normalizado (descarta valores inválidos)
        Toasts.Success("Color de subtítulos actualizado.");
        await Task.CompletedTask;
    }

    private async Task ChangeSubtitleColorCustomAsync(ChangeEventArgs args)
    {
        var color = args.Value?.ToString();
        // A blank picker value is ignored. Otherwise the colour goes through the same
        // write-and-read-back as a preset.
        if (string.IsNullOrWhiteSpace(color)) return;
        _subtitleColor = color;
        Prefs.SubtitleColor = color;
        _subtitleColor = Prefs.SubtitleColor;
        Toasts.Success("Color de subtítulos actualizado.");
        await Task.CompletedTask;
    }

    private async Task ChangeSubtitleBackgroundAsync(ChangeEventArgs args)
    {
        // The subtitle background, outline and position handlers show no toast; the preview on the
        // page already reflects the change.
        _subtitleBackground = args.Value?.ToString() ?? "semi";
        Prefs.SubtitleBackground = _subtitleBackground;
        await Task.CompletedTask;
    }

    private async Task ToggleSubtitleOutlineAsync(ChangeEventArgs args)
    {
        _subtitleOutline = args.Value is bool value && value;
        Prefs.SubtitleOutline = _subtitleOutline;
        await Task.CompletedTask;
    }

    private async Task ChangeSubtitlePositionAsync(ChangeEventArgs args)
    {
        _subtitlePosition = args.Value?.ToString() ?? "bottom";
        Prefs.SubtitlePosition = _subtitlePosition;
        await Task.CompletedTask;
    }

    /// <summary>¿Es este el color elegido? La comparación no distingue mayúsculas.</summary>
    private bool IsSubtitleColor(string color) =>
        string.Equals(_subtitleColor, color, StringComparison.OrdinalIgnoreCase);

    /// <summary>Nombre legible del color para lectores de pantalla.</summary>
    private static string ColorName(string color) => color switch
    {
        "#FFFFFF" => "blanco",
        "#FFE14D" => "amarillo",
        "#4DD8FF" => "cian",
        "#7CFF8A" => "verde",
        "#FF7AC8" => "rosa",
        "#FF9F43" => "naranja",
        _ => color
    };

    /// <summary>Estilo CSS de la muestra, con la misma traducción que usará el reproductor real.</summary>
    private string SubtitlePreviewStyle
    {
        // Turns the subtitle fields into inline CSS for the preview. Unknown sizes fall back to
        // medium and unknown backgrounds to semi-transparent. For example, size "xl", background
        // "none", outline off and white text give
        // "font-size:1.5rem;color:#FFFFFF;background:transparent;text-shadow:none;".
        get
        {
            var size = _subtitleSize switch
            {
                "s" => "0.85rem",
                "l" => "1.25rem",
                "xl" => "1.5rem",
                "xxl" => "1.8rem",
                _ => "1.05rem"
            };
            var background = _subtitleBackground switch
            {
                "none" => "transparent",
                "solid" => "#000000",
                _ => "rgba(0, 0, 0, .62)"
            };
            var outline = _subtitleOutline ? "0 0 3px #000, 0 0 6px #000, 1px 1px 2px #000" : "none";
            return $"font-size:{size};color:{_subtitleColor};background:{background};text-shadow:{outline};";
        }
    }

    /// <summary>
    /// Only stores the flag. TestDohAsync reads the stored value later to report which resolver was
    /// used.
    /// </summary>
    private async Task ToggleDohAsync(ChangeEventArgs args)
    {
        _enableDoh = args.Value is bool value && value;
        Prefs.EnableDoh = _enableDoh;
        Toasts.Success(_enableDoh
            ? "DNS seguro activado."
            : "DNS del sistema activado.");
        await Task.CompletedTask;
    }

    /// <summary>
    /// When demo mode is switched on, the current license switch is stored too, so the boot that
    /// follows sees both values. When it is switched off, the license value is left as it is.
    /// </summary>
    private async Task ToggleDemoAsync(ChangeEventArgs args)
    {
        _demoMode = args.Value is bool value && value;
        Prefs.DemoMode = _demoMode;
        if (_demoMode) Prefs.DemoLicenseValid = _demoLicense;
        await RebootAsync(_demoMode
            ? "Modo demostración activado."
            : "Modo demostración desactivado. Conectando con el servidor…");
    }

    private async Task ToggleDemoLicenseAsync(ChangeEventArgs args)
    {
        _demoLicense = args.Value is bool value && value;
        Prefs.DemoLicenseValid = _demoLicense;
        await RebootAsync(_demoLicense
            ? "Licencia de demostración válida."
            : "Se simulará una licencia pendiente de activación.");
    }

    /// <summary>
    /// Shows the message, forces a boot and navigates by its outcome. Ready goes to home, a needed
    /// login to activation and a required update to the update page. An error shows its message, or
    /// a generic one when it is null; any other status leaves the page as it is.
    /// </summary>
    private async Task RebootAsync(string message)
    {
        await RunBusyAsync(async () =>
        {
            Toasts.Show(message, ToastKind.Info);
            var result = await Bootstrap.BootAsync(forceRefresh: true, cancellationToken: _cts.Token);
            switch (result.Status)
            {
                case BootStatus.Ready: Nav.NavigateTo("/home"); break;
                case BootStatus.NeedsLogin: Nav.NavigateTo("/activation"); break;
                case BootStatus.UpdateRequired: Nav.NavigateTo("/update"); break;
                case BootStatus.Error: Toasts.Error(result.ErrorMessage ?? "No se pudo aplicar el cambio."); break;
            }
        });
    }

    /// <summary>
    /// "regular" is shown as "Justa", and any unknown verdict reads as weak, matching the "bad"
    /// styling in RenderNetworkCard.
    /// </summary>
    private static string VerdictLabel(string verdict) => verdict switch
    {
        "excelente" => "Excelente",
        "buena" => "Buena",
        "regular" => "Justa",
        _ => "Débil"
    };

    /// <summary>
    /// Picks one of two paths. In demo mode, or without a configured sync API, a timed version
    /// request runs under `_busy` and reports a text message. Otherwise the full measured test runs
    /// with progress stages, and its metrics are shown in place of a message.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        if (_testing) return;
        _connectionResult = null;
        _testResult = null;

        // The simple path is guarded by `_busy`, not `_testing`, so it cannot overlap the cache or
        // account operations.
        if (Session.IsDemo || !SyncApi.IsConfigured)
        {
            await RunBusyAsync(async () =>
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    await Api.GetVersionAsync(beta: false, cancellationToken: _cts.Token);
                    watch.Stop();
                    _connectionOk = true;
                    // The time covers the full version request, so a reply after 180 ms reads
                    // "Servidor accesible · 180 ms".
                    _connectionResult = $"Servidor accesible · {watch.ElapsedMilliseconds} ms";
                }
                catch (Exception exception)
                {
                    _connectionOk = false;
                    _connectionResult = exception is SeltaRelApiException api ? api.UserMessage : "Error de conexión: " + exception.Message;
                }
            });
            return;
        }

        _testing = true;
        _testStage = "Midiendo latencia…";
        // Forces a render before the first await so the button shows the first stage and is
        // disabled at once.
        StateHasChanged();
        try
        {
            var progress = new Progress<string>(stage =>
            {
                // Progress stage keys map to labels: "latencia" and "descarga" get their own text,
                // and any other key shows the sending step.
                _testStage = stage switch
                {
                    "latencia" => "Midiendo latencia…",
                    "descarga" => "Midiendo velocidad…",
                    _ => "Enviando resultado…"
                };
                _ = InvokeAsync(StateHasChanged);
            });
            _testResult = await ConnectionTest.RunAsync(
                Device.IsTv ? "tv" : Device.PlatformName,
                Device.AppVersion,
                deviceModel: Device.DeviceModel,
                progress: progress,
                cancellationToken: _cts.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _connectionOk = false;
            _connectionResult = "No se pudo completar la prueba: " + exception.Message;
        }
        finally
        {
            _testing = false;
            _testStage = string.Empty;
        }
    }

    private async Task TestDohAsync()
    {
        if (_busyDoh) return;
        _busyDoh = true;
        try
        {
            // Tests the host the transport is currently using, or the first configured endpoint
            // when none is active yet.
            var host = Transport.ActiveBaseUri?.Host ?? Options.BaseEndpoints[0].Host;
            var watch = Stopwatch.StartNew();
            var addresses = await Dns.ResolveAsync(host, _cts.Token);
            watch.Stop();
            _dohOk = addresses.Count > 0;
            // An empty address list counts as a failure. The success text names the resolver from
            // the stored DoH preference.
            _dohResult = addresses.Count <= 0
                ? "No se obtuvo ninguna dirección IP."
                : $"{(Prefs.EnableDoh ? "DoH" : "DNS del sistema")}: resolución correcta · {watch.ElapsedMilliseconds} ms";
        }
        catch (Exception exception)
        {
            _dohOk = false;
            _dohResult = "La resolución falló: " + exception.Message;
        }
        finally { _busyDoh = false; }
    }

    private async Task ClearHttpCacheAsync()
    {
        await RunBusyAsync(async () =>
        {
            await Bootstrap.ClearCachesAsync(_cts.Token);
            Toasts.Success("Caché de la API vaciada.");
        });
    }

    private async Task ClearImagesAsync()
    {
        await RunBusyAsync(async () =>
        {
            await ImageCache.ClearAsync(_cts.Token);
            Toasts.Success("Caché de imágenes vaciada.");
        });
    }

    private async Task ClearSearchesAsync()
    {
        // Setting the stored JSON to null drops all recent searches at once; this does not use the
        // busy guard.
        Prefs.RecentSearchesJson = null;
        Toasts.Success("Búsquedas recientes borradas.");
        await Task.CompletedTask;
    }

    private async Task RestartAsync()
    {
        // Se vuelve a la raíz para repetir el arranque de la aplicación.
        Toasts.Show("Reiniciando RaltaTec…", ToastKind.Info);
        // With forceLoad false the navigation to the root stays inside the running app and does
        // not reload the web view.
        Nav.NavigateTo("/", forceLoad: false);
        await Task.CompletedTask;
    }

    /// <summary>
    /// A null result means the check itself failed; a result without an update means the app is
    /// current. When an update exists, it is stored in the session before going to the update page.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        if (_checkingUpdates) return;
        _checkingUpdates = true;
        try
        {
            var info = await Updates.CheckAsync(Device.PlatformName, Device.AppVersion, forceRefresh: true, _cts.Token);
            if (info is not null && info.HasUpdate)
            {
                Toasts.Success($"Hay una versión nueva: {info.Release.Version}.");
                Session.SetVersion(new AppVersionInfo(info.Release.Version, info.Release.DownloadUrl, null, info.Release.Notes, info.IsRequired));
                Nav.NavigateTo("/update");
            }
            else if (info is null)
                Toasts.Warning("No se pudo comprobar. Revisa tu conexión e inténtalo otra vez.");
            else
                Toasts.Success($"Estás al día: v{Device.AppVersion}.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error("No se pudo comprobar la actualización.");
        }
        finally { _checkingUpdates = false; }
    }

    /// <summary>
    /// A false return from the launcher shows a warning, and an exception shows an error with its
    /// message, so a failed open never escapes to the caller.
    /// </summary>
    private async Task OpenAsync(string url)
    {
        try
        {
            var opened = await Launcher.OpenAsync(url, _cts.Token);
            if (!opened) Toasts.Warning("No se pudo abrir el enlace.");
        }
        catch (Exception exception)
        {
            Toasts.Error("No se pudo abrir el enlace: " + exception.Message);
        }
    }

    /// <summary>
    /// Single gate for long operations. A call made while another is running is dropped without
    /// notice. Cancellation is swallowed, and any other error becomes a toast, so callers never see
    /// an exception. The flag is always cleared at the end.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Toasts.Error("La operación falló: " + exception.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Session events may fire off the renderer's context, so the re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void OnSessionChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unhooks the three events hooked in OnInitialized so the services no longer call into this
    /// component. The token is cancelled before it is disposed, so pending operations see the
    /// cancellation their catch filters expect.
    /// </summary>
    public void Dispose()
    {
        Session.Changed -= OnSessionChanged;
        Profiles.Changed -= OnProfilesChanged;
        Sync.Changed -= OnSyncChanged;
        _cts.Cancel();
        _cts.Dispose();
    }
}
