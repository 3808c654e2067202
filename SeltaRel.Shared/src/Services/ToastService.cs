namespace SeltaRel.Shared.Services;

/// <summary>Tipo de aviso; ToastHost lo usa para la clase <c>toast--{tipo}</c>, el glifo y la duración.</summary>
public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>
/// Un aviso publicado. El Id es único por aviso, de modo que dos textos iguales siguen siendo dos
/// avisos distintos en pantalla.
/// </summary>
public sealed record ToastMessage(Guid Id, ToastKind Kind, string Text);

/// <summary>
/// Publica avisos breves para el ToastHost del layout. Se registra con ámbito de circuito; se
/// puede llamar desde cualquier hilo: el evento se dispara en el hilo que publica y cada oyente
/// pasa al hilo del renderizador por su cuenta (ToastHost usa InvokeAsync).
/// </summary>
public sealed class ToastService
{
    private readonly object _gate = new();
    private Action<ToastMessage>? _published;

    /// <summary>Se dispara una vez por aviso publicado.</summary>
    public event Action<ToastMessage> Published
    {
        add { lock (_gate) _published += value; }
        remove { lock (_gate) _published -= value; }
    }

    public void Show(string text, ToastKind kind)
    {
        // A blank text would show an empty notice, so nothing is published.
        if (string.IsNullOrWhiteSpace(text)) return;

        Action<ToastMessage>? handlers;
        lock (_gate) handlers = _published;
        handlers?.Invoke(new ToastMessage(Guid.NewGuid(), kind, text.Trim()));
    }

    public void Success(string text) => Show(text, ToastKind.Success);

    public void Warning(string text) => Show(text, ToastKind.Warning);

    public void Error(string text) => Show(text, ToastKind.Error);
}
