namespace SeltaRel.Core.Services;

/// <summary>
/// Estado compartido del menú lateral (carril izquierdo colapsable).
/// El estado se persiste, de modo que el colapso sobrevive también a reiniciar la app.
/// </summary>
public sealed class NavigationRailState
{
    private const string CollapsedKey = "seltarel.ui.navigationRailCollapsed";
    private readonly IKeyValueStore _store;

    public NavigationRailState(IKeyValueStore store)
    {
        _store = store;
        // Only a stored "true", in any case, collapses the rail; a missing or other value leaves
        // it expanded. bool.ToString writes "True", which this comparison accepts.
        IsCollapsed = string.Equals(_store.Get(CollapsedKey), "true", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsCollapsed { get; private set; }

    /// <summary>Se dispara al cambiar el estado.</summary>
    public event Action? Changed;

    public void Toggle()
    {
        IsCollapsed = !IsCollapsed;
        _store.Set(CollapsedKey, IsCollapsed.ToString());
        // Raised only after the new value has been persisted.
        Changed?.Invoke();
    }
}
