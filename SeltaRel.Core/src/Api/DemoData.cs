/*
 * Builds three fixed catalogues (sixteen movies, eight series and twenty channels) as MediaItem
 * lists whose artwork is generated in code rather than loaded from anywhere. Each item passes its
 * category name to Palette for a two-colour gradient, then to Poster or Logo for the cover and to
 * Backdrop for the wide image. All three renderers produce an SVG string and hand it to DataUri,
 * which turns it into a base64 data URI stored in PosterUrl or BackdropUrl. Poster relies on Wrap
 * to split long titles into lines. The lists are built once, when the class is first touched, and
 * are then shared by every caller through IReadOnlyList properties.
 */
using System.Net;
using System.Text;
using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;

namespace SeltaRel.Core.Api;

/// <summary>
/// Holds no mutable state: the three static properties are filled by the type initializer, so every
/// SVG for all forty-four items is rendered and base64-encoded up front on first access, not lazily
/// per item.
/// </summary>
internal static class DemoData
{
    /// <summary>
    /// Initialized once, in declaration order with Series and Channels, when any member of the
    /// class is first used; every caller then sees the same list instance.
    /// </summary>
    public static IReadOnlyList<MediaItem> Movies { get; } = BuildMovies();

    /// <summary>
    /// Same one-time initialization as Movies; these items are the only ones built with the series
    /// flag, so their posters carry the series label.
    /// </summary>
    public static IReadOnlyList<MediaItem> Series { get; } = BuildSeries();

    /// <summary>
    /// Channel entries get a square Logo as PosterUrl instead of a portrait Poster, so consumers
    /// should not assume every PosterUrl has the 480x720 shape.
    /// </summary>
    public static IReadOnlyList<MediaItem> Channels { get; } = BuildChannels();

    /// <summary>
    /// Each entry repeats its category string three times: once as CategoryName, once through
    /// TextUtil.Slugify for CategoryId, and once as the Palette key. Keeping all three identical
    /// matters, because Palette matches by exact string and a misspelt key silently falls back to
    /// the default indigo colours while the slug still changes. The title and description are
    /// likewise passed verbatim into Poster and Backdrop, so editing one field without the matching
    /// call leaves the artwork out of step with the text.
    /// </summary>
    private static IReadOnlyList<MediaItem> BuildMovies() =>
    [
        new MediaItem
        {
            // Ids follow the pattern demo-movie-NN with a two-digit counter; movies set Duration,
            // which the series entries leave unset, and rely on Poster's default series flag of
            // false, which yields the movie label.
            Id = "demo-movie-01",
            Title = "El Último Horizonte",
            Kind = ContentKind.Movie,
            Description = "Una tripulación cruza el borde del sistema solar en busca de una señal imposible. Lo que encuentran cambiará para siempre el significado de hogar.",
            CategoryName = "Sci-Fi",
            CategoryId = TextUtil.Slugify("Sci-Fi"),
            Year = 2026,
            Rating = "13+",
            Duration = "1h 58m",
            Badge = "4K",
            PosterUrl = Poster("El Último Horizonte", "Sci-Fi", 2026, Palette("Sci-Fi")),
            BackdropUrl = Backdrop("El Último Horizonte", "Sci-Fi", "Una tripulación cruza el borde del sistema solar en busca de una señal imposible. Lo que encuentran cambiará para siempre el significado de hogar.", Palette("Sci-Fi"))
        },
        new MediaItem
        {
            Id = "demo-movie-02",
            Title = "Sombras de la Ciudad",
            Kind = ContentKind.Movie,
            Description = "Un detective insomne persigue a un falsificador que parece conocer cada uno de sus movimientos antes de que los dé.",
            CategoryName = "Thriller",
            CategoryId = TextUtil.Slugify("Thriller"),
            Year = 2025,
            Rating = "16+",
            Duration = "1h 47m",
            Badge = "HD",
            PosterUrl = Poster("Sombras de la Ciudad", "Thriller", 2025, Palette("Thriller")),
            BackdropUrl = Backdrop("Sombras de la Ciudad", "Thriller", "Un detective insomne persigue a un falsificador que parece conocer cada uno de sus movimientos antes de que los dé.", Palette("Thriller"))
        },
        new MediaItem
        {
            Id = "demo-movie-03",
            Title = "Risas de Verano",
            Kind = ContentKind.Movie,
            Description = "Tres amigos alquilan una casa en la costa y descubren que el verano perfecto solo existe en las fotografías.",
            CategoryName = "Comedia",
            CategoryId = TextUtil.Slugify("Comedia"),
            Year = 2024,
            Rating = "13+",
            Duration = "1h 39m",
            Badge = "HD",
            PosterUrl = Poster("Risas de Verano", "Comedia", 2024, Palette("Comedia")),
            BackdropUrl = Backdrop("Risas de Verano", "Comedia", "Tres amigos alquilan una casa en la costa y descubren que el verano perfecto solo existe en las fotografías.", Palette("Comedia"))
        },
        new MediaItem
        {
            Id = "demo-movie-04",
            Title = "La Casa del Lago",
            Kind = ContentKind.Movie,
            Description = "Una familia hereda una casa junto al lago. Al caer la noche, las paredes empiezan a recordar lo que ocurrió allí.",
            CategoryName = "Terror",
            CategoryId = TextUtil.Slugify("Terror"),
            Year = 2025,
            Rating = "18+",
            Duration = "1h 52m",
            Badge = "4K",
            PosterUrl = Poster("La Casa del Lago", "Terror", 2025, Palette("Terror")),
            BackdropUrl = Backdrop("La Casa del Lago", "Terror", "Una familia hereda una casa junto al lago. Al caer la noche, las paredes empiezan a recordar lo que ocurrió allí.", Palette("Terror"))
        },
        new MediaItem
        {
            Id = "demo-movie-05",
            Title = "Fuego y Acero",
            Kind = ContentKind.Movie,
            Description = "Un rescatista y una ingeniera deben atravesar una ciudad en llamas para detener el mayor sabotaje de la historia.",
            CategoryName = "Acción",
            CategoryId = TextUtil.Slugify("Acción"),
            Year = 2026,
            Rating = "16+",
            Duration = "2h 04m",
            Badge = "4K",
            PosterUrl = Poster("Fuego y Acero", "Acción", 2026, Palette("Acción")),
            BackdropUrl = Backdrop("Fuego y Acero", "Acción", "Un rescatista y una ingeniera deben atravesar una ciudad en llamas para detener el mayor sabotaje de la historia.", Palette("Acción"))
        },
        new MediaItem
        {
            Id = "demo-movie-06",
            Title = "Código Cero",
            Kind = ContentKind.Movie,
            Description = "La única analista capaz de detener un ataque global ha desaparecido. Su último mensaje es un rompecabezas.",
            CategoryName = "Acción",
            CategoryId = TextUtil.Slugify("Acción"),
            Year = 2024,
            Rating = "16+",
            Duration = "1h 44m",
            Badge = "HD",
            PosterUrl = Poster("Código Cero", "Acción", 2024, Palette("Acción")),
            BackdropUrl = Backdrop("Código Cero", "Acción", "La única analista capaz de detener un ataque global ha desaparecido. Su último mensaje es un rompecabezas.", Palette("Acción"))
        },
        new MediaItem
        {
            Id = "demo-movie-07",
            Title = "Corazones de Papel",
            Kind = ContentKind.Movie,
            Description = "Dos cartas nunca enviadas unen a desconocidos que llevan años viviendo en la misma ciudad sin verse.",
            CategoryName = "Drama",
            CategoryId = TextUtil.Slugify("Drama"),
            Year = 2023,
            Rating = "13+",
            Duration = "1h 51m",
            Badge = "HD",
            PosterUrl = Poster("Corazones de Papel", "Drama", 2023, Palette("Drama")),
            BackdropUrl = Backdrop("Corazones de Papel", "Drama", "Dos cartas nunca enviadas unen a desconocidos que llevan años viviendo en la misma ciudad sin verse.", Palette("Drama"))
        },
        new MediaItem
        {
            Id = "demo-movie-08",
            Title = "El Jardín Secreto",
            Kind = ContentKind.Movie,
            Description = "Una niña encuentra una puerta escondida entre las raíces de un árbol y un mundo que necesita ser cuidado.",
            CategoryName = "Familiar",
            CategoryId = TextUtil.Slugify("Familiar"),
            Year = 2025,
            Rating = "7+",
            Duration = "1h 36m",
            Badge = "4K",
            PosterUrl = Poster("El Jardín Secreto", "Familiar", 2025, Palette("Familiar")),
            BackdropUrl = Backdrop("El Jardín Secreto", "Familiar", "Una niña encuentra una puerta escondida entre las raíces de un árbol y un mundo que necesita ser cuidado.", Palette("Familiar"))
        },
        new MediaItem
        {
            Id = "demo-movie-09",
            Title = "Ruta 66",
            Kind = ContentKind.Movie,
            Description = "Un viaje de costa a costa, un coche que no arranca y una lista de promesas pendientes.",
            CategoryName = "Aventura",
            CategoryId = TextUtil.Slugify("Aventura"),
            Year = 2022,
            Rating = "13+",
            Duration = "1h 49m",
            Badge = "HD",
            PosterUrl = Poster("Ruta 66", "Aventura", 2022, Palette("Aventura")),
            BackdropUrl = Backdrop("Ruta 66", "Aventura", "Un viaje de costa a costa, un coche que no arranca y una lista de promesas pendientes.", Palette("Aventura"))
        },
        new MediaItem
        {
            Id = "demo-movie-10",
            Title = "Neón",
            Kind = ContentKind.Movie,
            Description = "En una ciudad que nunca apaga sus luces, una mensajera descubre que los recuerdos también se pueden alquilar.",
            CategoryName = "Sci-Fi",
            CategoryId = TextUtil.Slugify("Sci-Fi"),
            Year = 2026,
            Rating = "16+",
            Duration = "1h 56m",
            Badge = "4K",
            PosterUrl = Poster("Neón", "Sci-Fi", 2026, Palette("Sci-Fi")),
            BackdropUrl = Backdrop("Neón", "Sci-Fi", "En una ciudad que nunca apaga sus luces, una mensajera descubre que los recuerdos también se pueden alquilar.", Palette("Sci-Fi"))
        },
        new MediaItem
        {
            Id = "demo-movie-11",
            Title = "Silencio",
            Kind = ContentKind.Movie,
            Description = "Un pianista que pierde el oído encuentra en el silencio una forma distinta de escuchar al mundo.",
            CategoryName = "Drama",
            CategoryId = TextUtil.Slugify("Drama"),
            Year = 2021,
            Rating = "13+",
            Duration = "1h 43m",
            Badge = "HD",
            PosterUrl = Poster("Silencio", "Drama", 2021, Palette("Drama")),
            BackdropUrl = Backdrop("Silencio", "Drama", "Un pianista que pierde el oído encuentra en el silencio una forma distinta de escuchar al mundo.", Palette("Drama"))
        },
        new MediaItem
        {
            Id = "demo-movie-12",
            Title = "La Gran Carrera",
            Kind = ContentKind.Movie,
            Description = "Un pueblo entero se une para reparar el coche más viejo del garaje y competir en la carrera más improbable.",
            CategoryName = "Familiar",
            CategoryId = TextUtil.Slugify("Familiar"),
            Year = 2024,
            Rating = "7+",
            Duration = "1h 35m",
            Badge = "HD",
            PosterUrl = Poster("La Gran Carrera", "Familiar", 2024, Palette("Familiar")),
            BackdropUrl = Backdrop("La Gran Carrera", "Familiar", "Un pueblo entero se une para reparar el coche más viejo del garaje y competir en la carrera más improbable.", Palette("Familiar"))
        },
        new MediaItem
        {
            Id = "demo-movie-13",
            Title = "Océano Profundo",
            Kind = ContentKind.Movie,
            Description = "Descenso a las fosas abisales para descubrir criaturas que parecen pertenecer a otro planeta.",
            CategoryName = "Documental",
            CategoryId = TextUtil.Slugify("Documental"),
            Year = 2025,
            Rating = "7+",
            Duration = "1h 28m",
            Badge = "4K",
            PosterUrl = Poster("Océano Profundo", "Documental", 2025, Palette("Documental")),
            BackdropUrl = Backdrop("Océano Profundo", "Documental", "Descenso a las fosas abisales para descubrir criaturas que parecen pertenecer a otro planeta.", Palette("Documental"))
        },
        new MediaItem
        {
            Id = "demo-movie-14",
            Title = "Destino Final: Marte",
            Kind = ContentKind.Movie,
            Description = "La primera colonia marciana recibe una visita que no estaba en ningún plan de vuelo.",
            CategoryName = "Sci-Fi",
            CategoryId = TextUtil.Slugify("Sci-Fi"),
            Year = 2026,
            Rating = "13+",
            Duration = "2h 11m",
            Badge = "4K",
            PosterUrl = Poster("Destino Final: Marte", "Sci-Fi", 2026, Palette("Sci-Fi")),
            BackdropUrl = Backdrop("Destino Final: Marte", "Sci-Fi", "La primera colonia marciana recibe una visita que no estaba en ningún plan de vuelo.", Palette("Sci-Fi"))
        },
        new MediaItem
        {
            Id = "demo-movie-15",
            Title = "El Precio del Silencio",
            Kind = ContentKind.Movie,
            Description = "Una periodista recibe un archivo que puede destruir a la persona que la salvó años atrás.",
            CategoryName = "Thriller",
            CategoryId = TextUtil.Slugify("Thriller"),
            Year = 2023,
            Rating = "18+",
            Duration = "1h 55m",
            Badge = "HD",
            PosterUrl = Poster("El Precio del Silencio", "Thriller", 2023, Palette("Thriller")),
            BackdropUrl = Backdrop("El Precio del Silencio", "Thriller", "Una periodista recibe un archivo que puede destruir a la persona que la salvó años atrás.", Palette("Thriller"))
        },
        new MediaItem
        {
            Id = "demo-movie-16",
            Title = "Pequeños Gigantes",
            Kind = ContentKind.Movie,
            Description = "Un equipo de fútbol infantil descubre que jugar juntos es más importante que ganar.",
            CategoryName = "Familiar",
            CategoryId = TextUtil.Slugify("Familiar"),
            Year = 2023,
            Rating = "7+",
            Duration = "1h 32m",
            Badge = "HD",
            PosterUrl = Poster("Pequeños Gigantes", "Familiar", 2023, Palette("Familiar")),
            BackdropUrl = Backdrop("Pequeños Gigantes", "Familiar", "Un equipo de fútbol infantil descubre que jugar juntos es más importante que ganar.", Palette("Familiar"))
        }
    ];

    /// <summary>
    /// Same construction as BuildMovies, but Duration is never set and every Poster call passes
    /// series: true, so the poster footer reads the series label instead of the movie one. The
    /// badge "NUEVO" appears only on the first two entries.
    /// </summary>
    private static IReadOnlyList<MediaItem> BuildSeries() =>
    [
        new MediaItem
        {
            // Series ids use the demo-series-NN pattern, so they do not collide with the movie ids
            // even though both counters start at 01.
            Id = "demo-series-01",
            Title = "Los Guardianes del Puerto",
            Kind = ContentKind.Series,
            Description = "Una familia de estibadores defiende el puerto que les dio todo mientras la ciudad cambia a su alrededor.",
            CategoryName = "Drama",
            CategoryId = TextUtil.Slugify("Drama"),
            Year = 2024,
            Rating = "16+",
            Badge = "NUEVO",
            PosterUrl = Poster("Los Guardianes del Puerto", "Drama", 2024, Palette("Drama"), series: true),
            BackdropUrl = Backdrop("Los Guardianes del Puerto", "Drama", "Una familia de estibadores defiende el puerto que les dio todo mientras la ciudad cambia a su alrededor.", Palette("Drama"))
        },
        new MediaItem
        {
            Id = "demo-series-02",
            Title = "Distrito 7",
            Kind = ContentKind.Series,
            Description = "Cada episodio sigue a un turno de noche distinto en la comisaría más antigua de la ciudad.",
            CategoryName = "Thriller",
            CategoryId = TextUtil.Slugify("Thriller"),
            Year = 2025,
            Rating = "18+",
            Badge = "NUEVO",
            PosterUrl = Poster("Distrito 7", "Thriller", 2025, Palette("Thriller"), series: true),
            BackdropUrl = Backdrop("Distrito 7", "Thriller", "Cada episodio sigue a un turno de noche distinto en la comisaría más antigua de la ciudad.", Palette("Thriller"))
        },
        new MediaItem
        {
            Id = "demo-series-03",
            Title = "Vidas Cruzadas",
            Kind = ContentKind.Series,
            Description = "Seis vecinos, un edificio y un secreto que todos comparten sin saberlo.",
            CategoryName = "Drama",
            CategoryId = TextUtil.Slugify("Drama"),
            Year = 2023,
            Rating = "13+",
            Badge = "HD",
            PosterUrl = Poster("Vidas Cruzadas", "Drama", 2023, Palette("Drama"), series: true),
            BackdropUrl = Backdrop("Vidas Cruzadas", "Drama", "Seis vecinos, un edificio y un secreto que todos comparten sin saberlo.", Palette("Drama"))
        },
        new MediaItem
        {
            Id = "demo-series-04",
            Title = "El Código Ámbar",
            Kind = ContentKind.Series,
            Description = "Una lingüista descifra un mensaje que aparece simultáneamente en todos los dispositivos del planeta.",
            CategoryName = "Sci-Fi",
            CategoryId = TextUtil.Slugify("Sci-Fi"),
            Year = 2026,
            Rating = "13+",
            Badge = "HD",
            PosterUrl = Poster("El Código Ámbar", "Sci-Fi", 2026, Palette("Sci-Fi"), series: true),
            BackdropUrl = Backdrop("El Código Ámbar", "Sci-Fi", "Una lingüista descifra un mensaje que aparece simultáneamente en todos los dispositivos del planeta.", Palette("Sci-Fi"))
        },
        new MediaItem
        {
            Id = "demo-series-05",
            Title = "Risas en la Oficina",
            Kind = ContentKind.Series,
            Description = "Una startup de tecnología intenta sobrevivir a su propio éxito y a sus reuniones de los lunes.",
            CategoryName = "Comedia",
            CategoryId = TextUtil.Slugify("Comedia"),
            Year = 2024,
            Rating = "13+",
            Badge = "HD",
            PosterUrl = Poster("Risas en la Oficina", "Comedia", 2024, Palette("Comedia"), series: true),
            BackdropUrl = Backdrop("Risas en la Oficina", "Comedia", "Una startup de tecnología intenta sobrevivir a su propio éxito y a sus reuniones de los lunes.", Palette("Comedia"))
        },
        new MediaItem
        {
            Id = "demo-series-06",
            Title = "Misterio en la Niebla",
            Kind = ContentKind.Series,
            Description = "Un pueblo costero amanece sin memoria cada mañana. Solo una periodista recuerda lo que pasó.",
            CategoryName = "Aventura",
            CategoryId = TextUtil.Slugify("Aventura"),
            Year = 2025,
            Rating = "13+",
            Badge = "HD",
            PosterUrl = Poster("Misterio en la Niebla", "Aventura", 2025, Palette("Aventura"), series: true),
            BackdropUrl = Backdrop("Misterio en la Niebla", "Aventura", "Un pueblo costero amanece sin memoria cada mañana. Solo una periodista recuerda lo que pasó.", Palette("Aventura"))
        },
        new MediaItem
        {
            Id = "demo-series-07",
            Title = "Frontera Salvaje",
            Kind = ContentKind.Series,
            Description = "Series documentales sobre los últimos territorios donde la naturaleza sigue marcando el ritmo.",
            CategoryName = "Documental",
            CategoryId = TextUtil.Slugify("Documental"),
            Year = 2023,
            Rating = "7+",
            Badge = "HD",
            PosterUrl = Poster("Frontera Salvaje", "Documental", 2023, Palette("Documental"), series: true),
            BackdropUrl = Backdrop("Frontera Salvaje", "Documental", "Series documentales sobre los últimos territorios donde la naturaleza sigue marcando el ritmo.", Palette("Documental"))
        },
        new MediaItem
        {
            Id = "demo-series-08",
            Title = "Pequeños Genios",
            Kind = ContentKind.Series,
            Description = "Un club de ciencias escolar convierte cada problema cotidiano en una aventura extraordinaria.",
            CategoryName = "Familiar",
            CategoryId = TextUtil.Slugify("Familiar"),
            Year = 2022,
            Rating = "7+",
            Badge = "HD",
            PosterUrl = Poster("Pequeños Genios", "Familiar", 2022, Palette("Familiar"), series: true),
            BackdropUrl = Backdrop("Pequeños Genios", "Familiar", "Un club de ciencias escolar convierte cada problema cotidiano en una aventura extraordinaria.", Palette("Familiar"))
        }
    ];

    /// <summary>
    /// Channels carry a two-digit ChannelNumber string that matches the Id suffix, take their cover
    /// from Logo, and pass null as the Backdrop description, which Backdrop turns into an empty
    /// text line. The categories "Documentales" and "Series" have no arm in Palette, so those
    /// channels get the default pair, while "Deportes", "Noticias", "Cine", "Infantil", "Música"
    /// and "Estilo" have dedicated colours.
    /// </summary>
    private static IReadOnlyList<MediaItem> BuildChannels() =>
    [
        new MediaItem { Id = "demo-channel-01", Title = "Stadio Sports HD", Kind = ContentKind.Channel, CategoryName = "Deportes", CategoryId = TextUtil.Slugify("Deportes"), ChannelNumber = "01", PosterUrl = Logo("Stadio Sports HD", Palette("Deportes")), BackdropUrl = Backdrop("Stadio Sports HD", "Deportes", null, Palette("Deportes")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-02", Title = "Stadio Sports 2", Kind = ContentKind.Channel, CategoryName = "Deportes", CategoryId = TextUtil.Slugify("Deportes"), ChannelNumber = "02", PosterUrl = Logo("Stadio Sports 2", Palette("Deportes")), BackdropUrl = Backdrop("Stadio Sports 2", "Deportes", null, Palette("Deportes")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-03", Title = "Fútbol Total", Kind = ContentKind.Channel, CategoryName = "Deportes", CategoryId = TextUtil.Slugify("Deportes"), ChannelNumber = "03", PosterUrl = Logo("Fútbol Total", Palette("Deportes")), BackdropUrl = Backdrop("Fútbol Total", "Deportes", null, Palette("Deportes")), Badge = "4K" },
        new MediaItem { Id = "demo-channel-04", Title = "Motor TV", Kind = ContentKind.Channel, CategoryName = "Deportes", CategoryId = TextUtil.Slugify("Deportes"), ChannelNumber = "04", PosterUrl = Logo("Motor TV", Palette("Deportes")), BackdropUrl = Backdrop("Motor TV", "Deportes", null, Palette("Deportes")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-05", Title = "Noticias 24", Kind = ContentKind.Channel, CategoryName = "Noticias", CategoryId = TextUtil.Slugify("Noticias"), ChannelNumber = "05", PosterUrl = Logo("Noticias 24", Palette("Noticias")), BackdropUrl = Backdrop("Noticias 24", "Noticias", null, Palette("Noticias")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-06", Title = "Mundo Noticias", Kind = ContentKind.Channel, CategoryName = "Noticias", CategoryId = TextUtil.Slugify("Noticias"), ChannelNumber = "06", PosterUrl = Logo("Mundo Noticias", Palette("Noticias")), BackdropUrl = Backdrop("Mundo Noticias", "Noticias", null, Palette("Noticias")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-07", Title = "Cine Max", Kind = ContentKind.Channel, CategoryName = "Cine", CategoryId = TextUtil.Slugify("Cine"), ChannelNumber = "07", PosterUrl = Logo("Cine Max", Palette("Cine")), BackdropUrl = Backdrop("Cine Max", "Cine", null, Palette("Cine")), Badge = "4K" },
        new MediaItem { Id = "demo-channel-08", Title = "Cine Clásico", Kind = ContentKind.Channel, CategoryName = "Cine", CategoryId = TextUtil.Slugify("Cine"), ChannelNumber = "08", PosterUrl = Logo("Cine Clásico", Palette("Cine")), BackdropUrl = Backdrop("Cine Clásico", "Cine", null, Palette("Cine")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-09", Title = "Studio Kids", Kind = ContentKind.Channel, CategoryName = "Infantil", CategoryId = TextUtil.Slugify("Infantil"), ChannelNumber = "09", PosterUrl = Logo("Studio Kids", Palette("Infantil")), BackdropUrl = Backdrop("Studio Kids", "Infantil", null, Palette("Infantil")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-10", Title = "Kids Planet", Kind = ContentKind.Channel, CategoryName = "Infantil", CategoryId = TextUtil.Slugify("Infantil"), ChannelNumber = "10", PosterUrl = Logo("Kids Planet", Palette("Infantil")), BackdropUrl = Backdrop("Kids Planet", "Infantil", null, Palette("Infantil")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-11", Title = "Music Live", Kind = ContentKind.Channel, CategoryName = "Música", CategoryId = TextUtil.Slugify("Música"), ChannelNumber = "11", PosterUrl = Logo("Music Live", Palette("Música")), BackdropUrl = Backdrop("Music Live", "Música", null, Palette("Música")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-12", Title = "Retro Hits", Kind = ContentKind.Channel, CategoryName = "Música", CategoryId = TextUtil.Slugify("Música"), ChannelNumber = "12", PosterUrl = Logo("Retro Hits", Palette("Música")), BackdropUrl = Backdrop("Retro Hits", "Música", null, Palette("Música")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-13", Title = "Discovery World", Kind = ContentKind.Channel, CategoryName = "Documentales", CategoryId = TextUtil.Slugify("Documentales"), ChannelNumber = "13", PosterUrl = Logo("Discovery World", Palette("Documentales")), BackdropUrl = Backdrop("Discovery World", "Documentales", null, Palette("Documentales")), Badge = "4K" },
        new MediaItem { Id = "demo-channel-14", Title = "Naturaleza HD", Kind = ContentKind.Channel, CategoryName = "Documentales", CategoryId = TextUtil.Slugify("Documentales"), ChannelNumber = "14", PosterUrl = Logo("Naturaleza HD", Palette("Documentales")), BackdropUrl = Backdrop("Naturaleza HD", "Documentales", null, Palette("Documentales")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-15", Title = "Cocina y Más", Kind = ContentKind.Channel, CategoryName = "Estilo", CategoryId = TextUtil.Slugify("Estilo"), ChannelNumber = "15", PosterUrl = Logo("Cocina y Más", Palette("Estilo")), BackdropUrl = Backdrop("Cocina y Más", "Estilo", null, Palette("Estilo")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-16", Title = "Viajes Sin Límites", Kind = ContentKind.Channel, CategoryName = "Estilo", CategoryId = TextUtil.Slugify("Estilo"), ChannelNumber = "16", PosterUrl = Logo("Viajes Sin Límites", Palette("Estilo")), BackdropUrl = Backdrop("Viajes Sin Límites", "Estilo", null, Palette("Estilo")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-17", Title = "Series Zone", Kind = ContentKind.Channel, CategoryName = "Series", CategoryId = TextUtil.Slugify("Series"), ChannelNumber = "17", PosterUrl = Logo("Series Zone", Palette("Series")), BackdropUrl = Backdrop("Series Zone", "Series", null, Palette("Series")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-18", Title = "Novelas TV", Kind = ContentKind.Channel, CategoryName = "Series", CategoryId = TextUtil.Slugify("Series"), ChannelNumber = "18", PosterUrl = Logo("Novelas TV", Palette("Series")), BackdropUrl = Backdrop("Novelas TV", "Series", null, Palette("Series")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-19", Title = "Documental+", Kind = ContentKind.Channel, CategoryName = "Documentales", CategoryId = TextUtil.Slugify("Documentales"), ChannelNumber = "19", PosterUrl = Logo("Documental+", Palette("Documentales")), BackdropUrl = Backdrop("Documental+", "Documentales", null, Palette("Documentales")), Badge = "HD" },
        new MediaItem { Id = "demo-channel-20", Title = "Stadio Premium", Kind = ContentKind.Channel, CategoryName = "Cine", CategoryId = TextUtil.Slugify("Cine"), ChannelNumber = "20", PosterUrl = Logo("Stadio Premium", Palette("Cine")), BackdropUrl = Backdrop("Stadio Premium", "Cine", null, Palette("Cine")), Badge = "4K" }
    ];

    /// <summary>
    /// Maps a category display name to a (light, dark) pair of hex colours used as gradient stops.
    /// Matching is exact and ordinal, so case and accents count: "Accion" without the accent, or
    /// "documental" in lowercase, lands on the default arm. The unnamed tuple converts implicitly
    /// to the named (From, To) parameter that Poster, Backdrop and Logo declare.
    /// </summary>
    private static (string, string) Palette(string category) => category switch
    {
        "Acción" => ("#FF4D4D", "#5C0A0A"),
        "Sci-Fi" => ("#22D3EE", "#0B1F4B"),
        "Drama" => ("#C084FC", "#2B0C3F"),
        "Comedia" => ("#FACC15", "#6B3A00"),
        "Terror" => ("#FB7185", "#1A040B"),
        "Familiar" => ("#FB923C", "#3D1F00"),
        "Aventura" => ("#34D399", "#064E3B"),
        "Documental" => ("#60A5FA", "#162A5E"),
        "Thriller" => ("#F43F5E", "#3B0212"),
        "Deportes" => ("#38BDF8", "#07233F"),
        "Noticias" => ("#F87171", "#3B0A0A"),
        "Cine" => ("#E879F9", "#2E0A3F"),
        "Infantil" => ("#FDE047", "#4A2A00"),
        "Música" => ("#A78BFA", "#1E1046"),
        "Estilo" => ("#F472B6", "#3F0A2C"),
        _ => ("#818CF8", "#1E1B4B")
    };

    /// <summary>
    /// Renders a 480x720 portrait cover: a diagonal From-to-To gradient, two translucent circles, a
    /// top-to-bottom black shade for text contrast, the brand line, the wrapped title, a kind label
    /// and a "category · year" footer. Title, label and category are HTML-encoded before insertion;
    /// the palette colours are inserted as they are.
    /// </summary>
    private static string Poster(string title, string category, int year, (string From, string To) palette, bool series = false)
    {
        // Wraps at 16 characters and keeps at most three lines, so words beyond the third line are
        // dropped from the poster. For example, "Destino Final: Marte" becomes "Destino Final:"
        // (14 characters) and "Marte", because 14 + 1 + 5 = 20 exceeds 16.
        var lines = Wrap(title, 16).Take(3).ToArray();
        // Accumulates one tspan per title line; an empty or all-space title leaves it empty and
        // the title text element renders nothing.
        var titleLines = new StringBuilder();

        for (var index = 0; index < lines.Length; index++)
        {
            // The first tspan sits on the text element's baseline at y=410 (dy 0); each later one
            // moves down 62 units relative to the previous line, and x is reset to 56 so every
            // line stays left-aligned. With three lines the last baseline lands at 534, clear of
            // the footer at 650.
            titleLines.Append($"<tspan x=\"56\" dy=\"{(index == 0 ? 0 : 62)}\">{WebUtility.HtmlEncode(lines[index])}</tspan>");
        }

        // Chooses the footer label from the series flag; the label is a constant but is still
        // encoded below like the other inserted text.
        var kindLabel = series ? "SERIE ORIGINAL" : "PELÍCULA ORIGINAL";

        // The SVG is an interpolated raw string literal, so each single brace pair is a C# hole.
        // Adding literal braces to the markup, for example CSS, would need the literal's dollar
        // count raised. Gradient ids "g" and "shade" are only referenced inside this document,
        // which is self-contained once it becomes a data URI.
        return DataUri($"""
<svg xmlns="http://www.w3.org/2000/svg" width="480" height="720" viewBox="0 0 480 720">
  <defs>
    <linearGradient id="g" x1="0" y1="0" x2="1" y2="1">
      <stop offset="0%" stop-color="{palette.From}"/>
      <stop offset="100%" stop-color="{palette.To}"/>
    </linearGradient>
    <linearGradient id="shade" x1="0" y1="0" x2="0" y2="1">
      <stop offset="0%" stop-color="#000000" stop-opacity="0.05"/>
      <stop offset="100%" stop-color="#000000" stop-opacity="0.75"/>
    </linearGradient>
  </defs>
  <rect width="480" height="720" fill="url(#g)"/>
  <circle cx="390" cy="120" r="190" fill="#ffffff" opacity="0.08"/>
  <circle cx="90" cy="560" r="230" fill="#000000" opacity="0.14"/>
  <rect width="480" height="720" fill="url(#shade)"/>
  <text x="56" y="70" font-family="Segoe UI, Arial, sans-serif" font-size="15" letter-spacing="4"
        fill="#ffffff" opacity="0.75" font-weight="700">RALTATEC</text>
  <text x="56" y="410" font-family="Segoe UI, Arial, sans-serif" font-size="50" font-weight="800"
        fill="#ffffff">{titleLines}</text>
  <text x="56" y="650" font-family="Segoe UI, Arial, sans-serif" font-size="16" letter-spacing="3"
        fill="#ffffff" opacity="0.78" font-weight="600">{WebUtility.HtmlEncode(kindLabel)}</text>
  <text x="56" y="682" font-family="Segoe UI, Arial, sans-serif" font-size="16"
        fill="#ffffff" opacity="0.6">{WebUtility.HtmlEncode(category)} · {year}</text>
</svg>
""");
    }

    /// <summary>
    /// Renders a 1600x900 wide image whose gradient runs dark, light, dark (To, From, To), with a
    /// white radial glow anchored left of centre behind the text block. The title goes on one
    /// unwrapped line at size 96, followed by an upper-cased category line with the brand and a
    /// short description line.
    /// </summary>
    private static string Backdrop(string title, string category, string? description, (string From, string To) palette)
    {
        // The title and category are encoded once here and reused, so markup characters in them,
        // such as & or <, cannot break the SVG structure.
        var safeTitle = WebUtility.HtmlEncode(title);
        var safeCategory = WebUtility.HtmlEncode(category);
        // A null description, as every channel passes, becomes an empty string before
        // TextUtil.Truncate sees it, so the description text element is emitted but empty. The
        // value is limited to 96 characters and only then encoded, so the limit applies to the raw
        // text rather than to any escape sequences.
        var safeDescription = WebUtility.HtmlEncode(TextUtil.Truncate(description ?? string.Empty, 96));

        return DataUri($"""
<svg xmlns="http://www.w3.org/2000/svg" width="1600" height="900" viewBox="0 0 1600 900">
  <defs>
    <linearGradient id="g" x1="0" y1="0" x2="1" y2="1">
      <stop offset="0%" stop-color="{palette.To}"/>
      <stop offset="55%" stop-color="{palette.From}"/>
      <stop offset="100%" stop-color="{palette.To}"/>
    </linearGradient>
    <radialGradient id="glow" cx="0.2" cy="0.45" r="0.7">
      <stop offset="0%" stop-color="#ffffff" stop-opacity="0.28"/>
      <stop offset="100%" stop-color="#000000" stop-opacity="0"/>
    </radialGradient>
  </defs>
  <rect width="1600" height="900" fill="url(#g)"/>
  <rect width="1600" height="900" fill="url(#glow)"/>
  <circle cx="1280" cy="180" r="300" fill="#000000" opacity="0.18"/>
  <circle cx="1420" cy="760" r="360" fill="#ffffff" opacity="0.05"/>
  <text x="96" y="640" font-family="Segoe UI, Arial, sans-serif" font-size="96" font-weight="800"
        fill="#ffffff">{safeTitle}</text>
  <text x="96" y="706" font-family="Segoe UI, Arial, sans-serif" font-size="24" letter-spacing="4"
        fill="#ffffff" opacity="0.8" font-weight="600">{safeCategory.ToUpperInvariant()} · RALTATEC</text>
  <text x="96" y="760" font-family="Segoe UI, Arial, sans-serif" font-size="22"
        fill="#ffffff" opacity="0.62">{safeDescription}</text>
</svg>
""");
    }

    /// <summary>
    /// Builds a 320x320 rounded-square logo showing up to two initials taken from the first two
    /// space-separated words of the name. For example, "Stadio Sports HD" gives "SS", "Cocina y
    /// Más" gives "CY", "Noticias 24" gives "N2", and the one-word "Documental+" gives just "D".
    /// </summary>
    private static string Logo(string name, (string From, string To) palette)
    {
        // RemoveEmptyEntries guarantees every part has at least one character, so part[0] cannot
        // go out of range even with doubled or trailing spaces. An empty name yields an empty
        // initials string rather than an exception.
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => char.ToUpperInvariant(part[0])));

        // text-anchor="middle" at x=160 centres the initials horizontally, so one or two letters
        // both sit in the middle; y=190 is the baseline, not the vertical centre.
        return DataUri($"""
<svg xmlns="http://www.w3.org/2000/svg" width="320" height="320" viewBox="0 0 320 320">
  <defs>
    <linearGradient id="g" x1="0" y1="0" x2="1" y2="1">
      <stop offset="0%" stop-color="{palette.From}"/>
      <stop offset="100%" stop-color="{palette.To}"/>
    </linearGradient>
  </defs>
  <rect width="320" height="320" rx="64" fill="url(#g)"/>
  <circle cx="270" cy="50" r="90" fill="#ffffff" opacity="0.12"/>
  <text x="160" y="190" text-anchor="middle" font-family="Segoe UI, Arial, sans-serif"
        font-size="104" font-weight="800" fill="#ffffff">{WebUtility.HtmlEncode(initials)}</text>
</svg>
""");
    }

    /// <summary>
    /// Greedy word wrap: words are added to the current line until the next one would push it past
    /// maxLength, then the line is emitted. A single word longer than maxLength is never split and
    /// becomes its own over-long line. The method is a lazy iterator, so Poster's Take(3) stops it
    /// after the third line without scanning the rest of the title.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int maxLength)
    {
        // Splitting on single spaces with RemoveEmptyEntries collapses runs of spaces, so output
        // lines never contain doubled, leading or trailing spaces; other whitespace such as tabs
        // is not treated as a separator.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();

        foreach (var word in words)
        {
            // Breaks only when the line already holds text; the + 1 accounts for the joining
            // space. Without the length check an over-long first word would first emit an empty
            // line. For example, with a limit of 16, "Los Guardianes" (14) plus " del" would reach
            // 18, so "Los Guardianes" is emitted and "del" starts the next line.
            if (line.Length > 0 && line.Length + 1 + word.Length > maxLength)
            {
                // The line is yielded before being cleared; because ToString copies the content,
                // clearing the builder afterwards does not alter the string already handed to the
                // caller.
                yield return line.ToString();
                line.Clear();
            }

            // A separator is added only between words, never before the first word of a line,
            // which is why a fresh line after Clear starts directly with the word.
            if (line.Length > 0)
            {
                line.Append(' ');
            }

            line.Append(word);
        }

        // Flushes the last partial line, which the loop never emits itself; empty input skips this
        // and produces no lines at all.
        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    /// <summary>
    /// Encodes the SVG as UTF-8 bytes and then base64, so accented letters in titles and the middle
    /// dot survive intact, and characters such as '#' in colour values or '&lt;' in the markup need
    /// no URL escaping inside the data URI. Base64 grows the payload by about a third; a 3,000-byte
    /// SVG becomes roughly 4,000 characters.
    /// </summary>
    private static string DataUri(string svg) =>
        "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
}
