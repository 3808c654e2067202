/*
 * Reports what is playing to the backend for the active remote profile, and reports a stop when
 * playback ends. ReportAsync drops repeats of the same content and play state within the interval,
 * and a non-waiting semaphore keeps at most one report in flight by discarding overlapping calls.
 * StopAsync sends the stopped marker and resets the throttle state. Both methods need an active
 * remote profile and an access token, and swallow send failures unless the caller cancelled.
 */
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

// "Viendo ahora"/"Viendo X": informa al backend de lo que se está viendo.
// Throttling: como máximo un envío por PresenceRules.ReportInterval salvo que
// cambie el contenido o el estado de reproducción, o se fuerce el envío.
public sealed class PresenceReporter
{
    private SyncApiClient _api;
    private IDeviceEnvironment _environment;
    private TimeProvider _time;
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Starting at MinValue keeps the first report from being held back by the interval.
    /// </summary>
    private DateTimeOffset _lastSent;
    private string? _lastContentId;
    private bool? _lastPlaying;

    public PresenceReporter(SyncApiClient api, IDeviceEnvironment environment, TimeProvider time)
    {
        _api = api;
        _environment = environment;
        _time = time;
        _gate = new SemaphoreSlim(1, 1);
        _lastSent = DateTimeOffset.MinValue;
    }

    public PresenceReporter(SyncApiClient api, IDeviceEnvironment environment)
        : this(api, environment, TimeProvider.System)
    {
    }

    public async Task ReportAsync(
        MediaItem item,
        double positionSeconds,
        double durationSeconds,
        bool isPlaying,
        bool force = false,
        CancellationToken ct = default)
    {
        Guid profileId;
        if (string.IsNullOrWhiteSpace(item.Id) ||
            _api.ActiveRemoteProfileId is not { } id ||
            !_api.HasAccessToken)
        {
            return;
        }
        profileId = id;

        var now = _time.GetUtcNow();
        // Example: the same Id with the same isPlaying, sent again before ReportInterval elapses,
        // is skipped, while a pause or a new Id goes through at once; position changes alone never
        // bypass the throttle.
        if (!force &&
            now - _lastSent < PresenceRules.ReportInterval &&
            string.Equals(_lastContentId, item.Id, StringComparison.Ordinal) &&
            _lastPlaying == isPlaying)
        {
            return;
        }

        // No encolar: si hay un envío en vuelo se descarta.
        if (!await _gate.WaitAsync(0, ct))
        {
            return;
        }

        try
        {
            // Throttle state is recorded before the send, so a failed send still counts as the
            // last report; with an already-cancelled token, WaitAsync above throws rather than
            // returning false.
            _lastSent = now;
            _lastContentId = item.Id;
            _lastPlaying = isPlaying;
            await _api.ReportPresenceAsync(
                profileId,
                new PresenceReport(
                    _environment.DeviceName,
                    item.Id,
                    item.Title,
                    item.Kind.ToString(),
                    item.SeriesId,
                    item.SeriesTitle,
                    item.SeasonNumber,
                    item.EpisodeNumber,
                    item.PosterUrl,
                    positionSeconds,
                    durationSeconds,
                    isPlaying),
                ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Best-effort: un fallo al informar de la presencia se ignora.
        }
        finally
        {
            // Reached only after the gate was acquired, because the early return above sits
            // outside this try block.
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        Guid profileId;
        // With no report since the last stop there is nothing to clear, so repeated calls send the
        // stopped marker only once.
        if (_lastContentId is null
            || _api.ActiveRemoteProfileId is not { } id
            || !_api.HasAccessToken)
        {
            return;
        }
        profileId = id;
        // Clearing all three fields lets the next ReportAsync through whatever the interval or
        // content; they stay cleared even if the send below fails.
        _lastContentId = null;
        _lastPlaying = null;
        _lastSent = DateTimeOffset.MinValue;
        try
        {
            await _api.ReportPresenceAsync(profileId, PresenceReport.Stopped, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
    }
}
