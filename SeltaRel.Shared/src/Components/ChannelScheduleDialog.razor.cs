/*
 * Renders a modal overlay with one channel's program guide under day headings, plus a link to
 * start watching the channel. Programs drives three states: null shows a loading note, an empty
 * list shows a no-guide note, and otherwise the rows are grouped by the local calendar date of
 * each start time. Each row is checked against Now to mark it live or finished, and live rows with
 * a known start and end get a progress bar. The backdrop and the close icon raise OnClose, and
 * clicks inside the section are kept from reaching the backdrop.
 */
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeltaRel.Shared.Components;

public class ChannelScheduleDialog : ComponentBase
{
    [Parameter][EditorRequired] public LiveChannel Channel { get; set; } = null!;
    [Parameter] public IReadOnlyList<EpgProgram>? Programs { get; set; }
    [Parameter] public DateTimeOffset Now { get; set; } = DateTimeOffset.Now;
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Compares the day with Now's local date. The same date yields "Hoy" and the following date
    /// "Mañana". Any other day, earlier or later, is written in Mexican Spanish as the weekday
    /// name, day number and abbreviated month.
    /// </summary>
    private string DayLabel(DateTime day)
    {
        var today = Now.ToLocalTime().Date;
        if (day == today) return "Hoy";
        if (day == today.AddDays(1)) return "Mañana";
        return day.ToString("dddd d 'de' MMM", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sched-overlay");
        builder.AddAttribute(2, "role", "presentation");
        // A backdrop click closes the dialog. This relies on the section below stopping click
        // propagation.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "sched-dialog");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-labelledby", "sched-dialog-title");
        builder.AddEventStopPropagationAttribute(9, "onclick", true);

        builder.OpenElement(10, "header");
        builder.AddAttribute(11, "class", "sched-dialog__head");
        builder.OpenElement(12, "div");
        builder.AddMarkupContent(13, "<span class=\"eyebrow\">Programación</span>\n                ");
        builder.OpenElement(14, "h2");
        builder.AddAttribute(15, "id", "sched-dialog-title");
        builder.AddContent(16, Channel.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "icon-btn");
        builder.AddAttribute(21, "aria-label", "Cerrar");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        AddIcon(builder, 23, "close", 20);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n\n        ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "sched-dialog__body");
        // Null and empty are handled differently: null means the guide has not arrived yet.
        if (Programs == null)
        {
            builder.AddMarkupContent(29, "<p class=\"muted\">Cargando programación…</p>");
        }
        else if (Programs.Count == 0)
        {
            builder.AddMarkupContent(30, "<p class=\"muted\">Este canal no publica programación por ahora.</p>");
        }
        else
        {
            // A program with no StartsAt is placed under Now's local date. GroupBy keeps the input
            // order, both for the groups (by first appearance) and for the programs inside each
            // group. Nothing is sorted here, so days and rows follow the order of Programs.
            var days = Programs.GroupBy(program => (program.StartsAt ?? Now).ToLocalTime().Date);
            foreach (var day in days)
            {
                builder.OpenElement(31, "h3");
                builder.AddAttribute(32, "class", "sched__day");
                builder.AddContent(33, DayLabel(day.Key));
                builder.CloseElement();

                foreach (var program in day)
                {
                    var isLive = program.IsLiveAt(Now);
                    // A program with no EndsAt is never marked as over, while one that ends
                    // exactly at Now is.
                    var isOver = program.EndsAt is { } endedAt && endedAt <= Now;

                    builder.OpenElement(34, "div");
                    // Unset flags leave empty strings, so the class text can contain extra spaces,
                    // which browsers ignore.
                    builder.AddAttribute(35, "class", "sched__row " + (isLive ? "is-now" : string.Empty) + " " + (isOver ? "is-over" : string.Empty));

                    builder.OpenElement(36, "time");
                    builder.AddAttribute(37, "class", "sched__time");
                    // A program without a start time still gets a row, and TimeDisplay.Clock
                    // receives a null value for it.
                    builder.AddContent(38, TimeDisplay.Clock(program.StartsAt));
                    builder.CloseElement();

                    builder.AddMarkupContent(39, "\n                            ");

                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "sched__main");
                    builder.OpenElement(42, "strong");
                    builder.AddContent(43, program.Title);
                    if (isLive)
                    {
                        builder.AddMarkupContent(44, "<span class=\"sched__live\">AHORA</span>");
                    }
                    builder.CloseElement();

                    if (!string.IsNullOrWhiteSpace(program.Description))
                    {
                        builder.OpenElement(45, "span");
                        builder.AddAttribute(46, "class", "sched__desc");
                        builder.AddContent(47, program.Description);
                        builder.CloseElement();
                    }

                    // Requires both times and an end after the start, so the division below never
                    // uses a zero or negative span. For a 20:00–21:00 program at 20:15, fraction
                    // is 15 / 60 = 0.25 and the bar is width:25%.
                    if (isLive && program.StartsAt is { } start && program.EndsAt is { } end && end > start)
                    {
                        var fraction = (Now - start).TotalMinutes / (end - start).TotalMinutes;
                        var percent = Math.Clamp(fraction, 0d, 1d) * 100d;
                        builder.OpenElement(48, "span");
                        builder.AddAttribute(49, "class", "epg-progress");
                        builder.AddAttribute(50, "aria-hidden", "true");
                        builder.OpenElement(51, "span");
                        // Invariant formatting keeps a period as the decimal separator in the CSS
                        // width.
                        builder.AddAttribute(52, "style", FormattableString.Invariant($"width:{percent:0.#}%"));
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(53, "\n\n        ");

        builder.OpenElement(54, "footer");
        builder.AddAttribute(55, "class", "sched-dialog__foot");
        builder.OpenElement(56, "a");
        builder.AddAttribute(57, "class", "btn btn--primary btn--sm");
        // The watch link always uses the "all" scope, wherever the dialog was opened from.
        builder.AddAttribute(58, "href", ChannelSequence.WatchHref(Channel, "all"));
        AddIcon(builder, 59, "play", 16);
        // Sequences 60 and 61 belong to the play icon.
        builder.AddMarkupContent(62, " Ver ahora\n            ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds an Icon component at the given sequence, with Name at sequence + 1 and Size at sequence
    /// + 2. Callers skip those numbers, as with 23 followed by 26.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }
}
