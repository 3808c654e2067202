using System.Globalization;
using System.Net.NetworkInformation;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>
/// Prueba de conexión de Ajustes: mide latencia y variación contra el servicio de cuentas, la
/// velocidad de descarga de un bloque de prueba, califica el resultado y lo envía a soporte.
/// </summary>
public sealed class ConnectionTestService
{
    private const int LatencySamples = 5;
    private const int DownloadBytes = 2 * 1024 * 1024;
    private readonly SyncApiClient _sync;
    private readonly TimeProvider _time;

    public ConnectionTestService(SyncApiClient sync, TimeProvider? time = null)
    {
        _sync = sync;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Progress reports the stages "latencia", "descarga" and "envio". The result is sent through
    /// SyncApiClient before it is returned, so a failed send throws.
    /// </summary>
    public async Task<ConnectionTestResult> RunAsync(
        string platform,
        string version,
        string? deviceModel = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("latencia");
        var samples = new List<int>();
        for (var i = 0; i < LatencySamples; i++)
        {
            var start = _time.GetTimestamp();
            if (await _sync.IsAvailableAsync(cancellationToken))
                samples.Add((int)Math.Round(_time.GetElapsedTime(start).TotalMilliseconds));
        }
        var (latency, jitter) = Summarize(samples);

        progress?.Report("descarga");
        double? mbps = null;
        string download;
        try
        {
            var begin = _time.GetTimestamp();
            var payload = await _sync.GetBytesAsync($"/api/app/connection-test?bytes={DownloadBytes}", cancellationToken);
            var seconds = _time.GetElapsedTime(begin).TotalSeconds;
            if (payload is { Bytes.Length: > 0 } data)
            {
                mbps = Math.Round(data.Bytes.Length * 8 / Math.Max(seconds, 0.001) / 1_000_000, 1);
                download = string.Format(CultureInfo.InvariantCulture, "descarga {0} bytes en {1:0} ms", data.Bytes.Length, seconds * 1000);
            }
            else
            {
                download = "descarga sin datos";
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            download = "descarga fallida: " + exception.Message;
        }

        var verdict = ConnectionTestResult.Grade(mbps, latency, jitter, null);
        var details = $"latencia {samples.Count}/{LatencySamples} muestras ({string.Join(", ", samples)} ms); {download}";
        var result = new ConnectionTestResult(platform, version, NetworkKind(), latency, jitter, mbps, null, null, verdict, details, deviceModel);

        progress?.Report("envio");
        await _sync.ReportConnectionTestAsync(result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Latency is the median round trip; jitter the mean difference between consecutive samples.
    /// No successful sample gives null for both.
    /// </summary>
    internal static (int? LatencyMs, int? JitterMs) Summarize(IReadOnlyList<int> samples)
    {
        if (samples.Count == 0) return (null, null);
        var sorted = samples.Order().ToArray();
        var median = sorted.Length % 2 == 1
            ? sorted[sorted.Length / 2]
            : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
        var jitter = samples.Count < 2
            ? 0
            : (int)Math.Round(samples.Zip(samples.Skip(1), (a, b) => Math.Abs(a - b)).Average());
        return (median, jitter);
    }

    /// <summary>The kind of the first active non-loopback interface: "wifi", "cable", "movil" or "otra".</summary>
    private static string NetworkKind()
    {
        try
        {
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(item => item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));
            return active?.NetworkInterfaceType switch
            {
                null => "desconocida",
                NetworkInterfaceType.Wireless80211 => "wifi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT => "cable",
                NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "movil",
                _ => "otra"
            };
        }
        catch (NetworkInformationException)
        {
            return "desconocida";
        }
    }
}
