/*
 * Holds one connection test's measurements and its verdict. Grade turns raw measurements into a
 * verdict with fixed thresholds, and Summary maps that verdict to a Spanish message for the user.
 */
namespace SeltaRel.Core.Models;

public sealed record ConnectionTestResult(
    string Platform,
    string Version,
    string Network,
    int? LatencyMs,
    int? JitterMs,
    double? DownloadMbps,
    int? StreamLatencyMs,
    bool? StreamOk,
    string Verdict,
    string Details,
    string? Device = null)
{
    /// <summary>
    /// "mala" and any unrecognized verdict fall through to the weak-connection message.
    /// </summary>
    public string Summary => Verdict switch
    {
        "excelente" => "Conexión excelente: Full HD y 4K sin cortes.",
        "buena" => "Conexión buena: Full HD estable.",
        "regular" => "Conexión justa: HD puede tener cortes en horas pico.",
        _ => "Conexión débil: es probable que haya cortes. Acerca el equipo al módem o usa cable.",
    };

    public static string Grade(double? downloadMbps, int? latencyMs, int? jitterMs, bool? streamOk)
    {
        double mbps = downloadMbps ?? 0;
        // A missing latency becomes 9999, which is above 600, so it always grades "mala". A
        // missing jitter counts as 0 and never lowers the grade.
        int latency = latencyMs ?? 9999;
        int jitter = jitterMs ?? 0;
        if (streamOk == false || mbps < 4 || latency > 600)
        {
            return "mala";
        }

        if (mbps < 12 || latency > 250 || jitter > 80)
        {
            return "regular";
        }

        // For example, 25 Mbps at 100 ms passes the earlier checks but misses 30 Mbps, so it
        // grades "buena".
        return mbps >= 30 && latency <= 120 ? "excelente" : "buena";
    }
}
