/*
 * Renders a static downloads page under BlankLayout: a header, a hero, a grid of three download
 * cards plus a web card, a benefits row, install notes and a footer. The whole render tree is
 * built by hand. The static helpers AddIcon, AddFeature, AddBenefit and AddDownloadCard each take
 * a base sequence number and consume a fixed block after it, so each caller leaves a gap of that
 * size before its next frame. The mobile card shows the version reported by the injected device
 * environment, while the other two cards use the version constants. The file links are built from
 * DownloadBase plus a path.
 */
using SeltaRel.Core.Services;
using SeltaRel.Shared.Components;
using SeltaRel.Shared.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Pages;

/// <summary>
/// Página "Descargar RalvedorTv" (/apps): enlaces a las apps Android,
/// Android TV y Windows, y acceso a la versión web.
/// </summary>
[Layout(typeof(BlankLayout))]
[Route("/apps")]
public class Apps : ComponentBase
{
    /// <summary>
    /// Only AppVersion is read from it, to fill the mobile card's meta line.
    /// </summary>
    [Inject]
    private IDeviceEnvironment Device { get; set; } = default!;

    private const string PublicSite = "https://streaming.example";

    /// <summary>Versión publicada del cliente de TV.</summary>
    private const string TvVersion = "1.2.44";

    /// <summary>Versión publicada de la app Windows.</summary>
    private const string WindowsVersion = "1.2.44";
    /// <summary>
    /// Prefix for the three file links; each card appends /downloads/ and its own file name.
    /// </summary>
    private const string DownloadBase = "https://streaming.example";

    /// <summary>
    /// Sequence numbers must be the same for a given frame on every render and must rise through
    /// the method so the renderer's diff can match frames. The gaps between the literal numbers
    /// below are the blocks reserved by helper calls.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Descargar RalvedorTv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "apps-page");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "apps-header");
        builder.AddMarkupContent(8, "<a class=\"apps-brand\" href=\"/home\" aria-label=\"RalvedorTv, volver al inicio\"><span class=\"brand__mark\">J</span>\n            <span class=\"brand__word\">RALVEDOR<span>TV</span></span></a>\n        ");
        builder.OpenElement(9, "a");
        builder.AddAttribute(10, "class", "btn btn--ghost btn--sm");
        builder.AddAttribute(11, "href", "/home");
        // AddIcon uses 12 through 14, so the next frame starts at 15.
        AddIcon(builder, 12, "arrow-left", 16);
        builder.AddMarkupContent(15, "\n            Volver a RalvedorTv\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n    ");

        builder.OpenElement(17, "section");
        builder.AddAttribute(18, "class", "apps-hero");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "apps-eyebrow");
        // This icon takes 21 through 23, so the text that follows it is 24.
        AddIcon(builder, 21, "download", 16);
        builder.AddContent(24, " Descargas oficiales");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");
        builder.AddMarkupContent(26, "<h1>Lleva RalvedorTv a tu pantalla</h1>\n        ");
        builder.AddMarkupContent(27, "<p>\n            La misma cuenta, los mismos perfiles y el mismo historial en tu móvil,\n            tu televisor y tu PC. Elige tu plataforma.\n        </p>");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n\n    ");

        builder.OpenElement(29, "section");
        builder.AddAttribute(30, "class", "apps-grid");
        builder.AddAttribute(31, "aria-label", "Aplicaciones disponibles");

        // Base 32 plus the card's 48-number block ends at 79, so the following whitespace is 80.
        // The next cards start at 81 and 130 for the same reason.
        AddDownloadCard(builder, 32, "android", "android",
            "<span class=\"apps-card__badge\">Móvil y tablet</span>",
            "Android",
            "<p>\n                Instala el APK en tu móvil o tablet. Incluye reproducción\n                y perfiles sincronizados.\n            </p>\n            ",
            [" Android 7.0 o superior", " Pantalla táctil y mando", " Perfiles e historial sincronizados"],
            $"{DownloadBase}/downloads/jadatv-android.apk",
            "Descargar APK",
            "APK · ", Device.AppVersion, " · ~36 MB · arm64 + armv7");
        builder.AddMarkupContent(80, "\n\n        ");

        // This card's version comes from the TvVersion constant rather than from the device
        // environment.
        AddDownloadCard(builder, 81, "tv", "tv",
            "<span class=\"apps-card__badge\">Recomendado en TV</span>",
            "Android TV y Google TV",
            "<p>\n                App nativa para televisores y TV boxes. Navegación con mando,\n                guía de canales y reproducción en directo sin controles.\n            </p>\n            ",
            [" Android TV, Google TV y Fire TV", " Interfaz para control remoto", " Continuar viendo y Watch Next"],
            $"{DownloadBase}/downloads/jadatv-androidtv.apk",
            "Descargar APK para TV",
            "APK · ", TvVersion, " · ~21 MB · arm64 + armv7");
        builder.AddMarkupContent(129, "\n\n        ");

        AddDownloadCard(builder, 130, "windows", "windows",
            "<span class=\"apps-card__badge apps-card__badge--soft\">Portable</span>",
            "Windows 10 y 11",
            "<p>\n                Descarga la versión portable, descomprímela y ejecuta\n                <strong>RalvedorTv.exe</strong>. No requiere instalación.\n            </p>\n            ",
            [" Windows 10/11 de 64 bits", " Sin instalador ni permisos de administrador", " Incluye todo lo necesario para ejecutar"],
            $"{DownloadBase}/downloads/jadatv-windows.zip",
            "Descargar para Windows",
            "ZIP portable · ", WindowsVersion, " · ~66 MB · x64");
        builder.AddMarkupContent(178, "\n\n        ");

        // Built inline instead of through AddDownloadCard because its action links to the in-app
        // home route without a download attribute, and its meta text is fixed.
        builder.OpenElement(179, "article");
        builder.AddAttribute(180, "class", "apps-card apps-card--web");
        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "apps-card__top");
        builder.OpenElement(183, "span");
        builder.AddAttribute(184, "class", "apps-card__icon");
        AddIcon(builder, 185, "globe", 30);
        builder.CloseElement();
        builder.AddMarkupContent(188, "\n                ");
        builder.AddMarkupContent(189, "<span class=\"apps-card__badge apps-card__badge--soft\">Sin instalar</span>");
        builder.CloseElement();
        builder.AddMarkupContent(190, "\n            ");
        builder.AddMarkupContent(191, "<h2>Web</h2>\n            ");
        builder.AddMarkupContent(192, "<p>\n                Abre RalvedorTv directamente en el navegador. Ideal para probar o para\n                equipos donde no puedes instalar aplicaciones.\n            </p>\n            ");
        builder.OpenElement(193, "ul");
        builder.AddAttribute(194, "class", "apps-card__features");
        // Each AddFeature call takes five numbers, here 195 through 199, so the whitespace goes at
        // 200 and the next feature at 201.
        AddFeature(builder, 195, " Chrome, Edge, Safari o Firefox");
        builder.AddMarkupContent(200, "\n                ");
        AddFeature(builder, 201, " Sin descargas");
        builder.AddMarkupContent(206, "\n                ");
        AddFeature(builder, 207, " Acceso con QR desde el móvil");
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n            ");
        builder.OpenElement(213, "a");
        builder.AddAttribute(214, "class", "btn btn--primary apps-card__action");
        builder.AddAttribute(215, "href", "/home");
        AddIcon(builder, 216, "external", 18);
        builder.AddMarkupContent(219, "\n                Abrir RalvedorTv\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(220, "\n            ");
        builder.AddMarkupContent(221, "<span class=\"apps-card__meta\">Disponible ahora</span>");
        builder.CloseElement();

        // Closes the apps-grid section that holds all four cards.
        builder.CloseElement();
        builder.AddMarkupContent(222, "\n\n    ");

        builder.OpenElement(223, "section");
        builder.AddAttribute(224, "class", "apps-benefits");
        builder.AddAttribute(225, "aria-label", "Ventajas de la cuenta RalvedorTv");
        // Each benefit reserves nine numbers: 226 through 234, with the whitespace at 235 and the
        // next benefit at 236.
        AddBenefit(builder, 226, "user",
            "<div><strong>Tu perfil, en todas partes</strong>\n                <span>Ana, Luis y el resto de perfiles con su propio historial.</span></div>");
        builder.AddMarkupContent(235, "\n        ");
        AddBenefit(builder, 236, "refresh",
            "<div><strong>Seguir viendo sincronizado</strong>\n                <span>Continúa una película o serie donde la dejaste en otro dispositivo.</span></div>");
        builder.AddMarkupContent(245, "\n        ");
        AddBenefit(builder, 246, "shield",
            "<div><strong>Descargas oficiales</strong>\n                <span>Estos archivos se sirven directamente desde RalvedorTv.</span></div>");
        builder.CloseElement();
        builder.AddMarkupContent(255, "\n\n    ");

        builder.AddMarkupContent(256, "<section class=\"apps-notes\"><details><summary>¿Cómo instalo el APK en Android TV?</summary>\n            <p>\n                Descarga el APK en la TV o envíalo por una unidad USB. Si Android lo\n                solicita, permite instalar aplicaciones de esta fuente para el\n                explorador o el gestor de archivos que uses.\n            </p></details>\n        <details><summary>¿Windows muestra un aviso al abrir el archivo?</summary>\n            <p>\n                La versión es portable y no está firmada con un certificado de\n                reputación de Windows. Si SmartScreen muestra un aviso, elige\n                «Más información» y «Ejecutar de todas formas» solo si descargaste\n                el archivo desde esta página oficial.\n            </p></details></section>\n\n    ");
        builder.AddMarkupContent(257, "<footer class=\"apps-footer\"><span>RalvedorTv · Descargas oficiales</span>\n        <a href=\"/home\">Volver al inicio</a></footer>");
        builder.CloseElement();
    }

    /// <summary>
    /// Consumes three sequence numbers, from sequence through sequence+2. Callers continue at
    /// sequence+3.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Consumes five numbers: the li at sequence, the icon at sequence+1 through +3, and the text
    /// at +4. The text is added through AddContent, so it is HTML-encoded, unlike the markup
    /// helpers.
    /// </summary>
    private static void AddFeature(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "li");
        AddIcon(builder, sequence + 1, "check", 15);
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Consumes nine numbers, from sequence through sequence+8. textMarkup is inserted as raw HTML,
    /// so it must be well-formed markup.
    /// </summary>
    private static void AddBenefit(RenderTreeBuilder builder, int sequence, string icon, string textMarkup)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "apps-benefit");
        builder.OpenElement(sequence + 2, "span");
        builder.AddAttribute(sequence + 3, "class", "apps-benefit__icon");
        AddIcon(builder, sequence + 4, icon, 19);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 7, "\n            ");
        builder.AddMarkupContent(sequence + 8, textMarkup);
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one card from a block of 48 sequence numbers, from sequence through sequence+47.
    /// badgeMarkup, descriptionMarkup, heading, actionText, metaPrefix and metaSuffix are inserted
    /// as raw markup, while version goes through AddContent and is encoded.
    /// </summary>
    private static void AddDownloadCard(
        RenderTreeBuilder builder,
        int sequence,
        string modifier,
        string icon,
        string badgeMarkup,
        string heading,
        string descriptionMarkup,
        string[] features,
        string href,
        string actionText,
        string metaPrefix,
        string version,
        string metaSuffix)
    {
        builder.OpenElement(sequence, "article");
        // The modifier picks the card variant class; for example "windows" yields "apps-card
        // apps-card--windows".
        builder.AddAttribute(sequence + 1, "class", "apps-card apps-card--" + modifier);
        builder.OpenElement(sequence + 2, "div");
        builder.AddAttribute(sequence + 3, "class", "apps-card__top");
        builder.OpenElement(sequence + 4, "span");
        builder.AddAttribute(sequence + 5, "class", "apps-card__icon");
        AddIcon(builder, sequence + 6, icon, 30);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 9, "\n                ");
        builder.AddMarkupContent(sequence + 10, badgeMarkup);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 11, "\n            ");
        // The heading is concatenated into raw markup, so any characters in it are read as HTML.
        builder.AddMarkupContent(sequence + 12, "<h2>" + heading + "</h2>\n            ");
        builder.AddMarkupContent(sequence + 13, descriptionMarkup);
        builder.OpenElement(sequence + 14, "ul");
        builder.AddAttribute(sequence + 15, "class", "apps-card__features");
        // Only the first three features are rendered. An array shorter than three throws
        // IndexOutOfRangeException, and extra entries are ignored.
        AddFeature(builder, sequence + 16, features[0]);
        builder.AddMarkupContent(sequence + 21, "\n                ");
        AddFeature(builder, sequence + 22, features[1]);
        builder.AddMarkupContent(sequence + 27, "\n                ");
        AddFeature(builder, sequence + 28, features[2]);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 33, "\n            ");
        builder.OpenElement(sequence + 34, "a");
        builder.AddAttribute(sequence + 35, "class", "btn btn--primary apps-card__action");
        builder.AddAttribute(sequence + 36, "href", href);
        // An attribute added with no value is a boolean attribute, which renders the bare download
        // attribute so the browser saves the file instead of navigating to it.
        builder.AddAttribute(sequence + 37, "download");
        AddIcon(builder, sequence + 38, "download", 18);
        builder.AddMarkupContent(sequence + 41, "\n                " + actionText + "\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 42, "\n            ");
        builder.OpenElement(sequence + 43, "span");
        builder.AddAttribute(sequence + 44, "class", "apps-card__meta");
        // The meta line is the prefix, the version and the suffix in that order. For the Windows
        // card that is the ZIP portable prefix, the WindowsVersion constant, then the size and
        // architecture text.
        builder.AddMarkupContent(sequence + 45, metaPrefix);
        builder.AddContent(sequence + 46, version);
        builder.AddMarkupContent(sequence + 47, metaSuffix);
        builder.CloseElement();
        builder.CloseElement();
    }
}
