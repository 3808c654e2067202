namespace SeltaRel.Shared.Components;

/// <summary>
/// The genres offered in the taste picker (onboarding and Ajustes). They are stored as shown; the
/// recommender compares them without accents or case against the catalogue's genres.
/// </summary>
public static class ContentGenres
{
    public static readonly string[] All =
    [
        "Acción", "Aventura", "Animación", "Comedia", "Crimen", "Documental", "Drama", "Familiar",
        "Fantasía", "Ciencia ficción", "Infantil", "Misterio", "Música", "Romance", "Suspenso",
        "Terror", "Thriller", "Historia", "Bélica", "Western"
    ];
}
