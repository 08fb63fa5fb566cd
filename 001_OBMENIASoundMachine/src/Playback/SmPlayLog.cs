/*
 * Sends play-progress reports for one session, each as a single POST. A report that fails with a
 * transient error is queued, and the queue is resent as one JSON array after a later single report
 * succeeds. A lock guards the pending list: FlushAsync empties it before sending, and Enqueue
 * refills it, keeping at most MaxPending entries by dropping the oldest. Rejected responses and
 * non-transient errors are logged and not retried.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.SoundMachine.Api;
using OBMENIA.SoundMachine.Session;

namespace OBMENIA.SoundMachine.Playback;

/// <summary>Reports play progress, batching what cannot be sent at once.</summary>
internal sealed class SmPlayLog
{
    /// <summary>How many reports a source keeps waiting to go out.</summary>
    public const int MaxPending = 200;

    private readonly Lock _gate = new();
    private readonly List<(string Key, int Percent)> _pending = [];
    private SmSession _session;
    private ILogger _logger;

    /// <summary>Creates the log replayed on one session.</summary>
    public SmPlayLog(SmSession session, ILogger logger)
    {
        _session = session;
        _logger = logger;
    }

    /// <summary>Reports one instance's percentage played.</summary>
    /// <param name="key">The instance's play access key, always present.</param>
    /// <param name="percent">0 to 100.</param>
    public async Task ReportAsync(string key, int percent)
    {
        try
        {
            // The percent is sent as a JSON string in invariant culture, so 42 becomes
            // {"value":"42"}.
            string json = "{\"value\":\"" + percent.ToString(CultureInfo.InvariantCulture) + "\"}";
            SmResult result = await _session.CallAsync(HttpMethod.Post, "/player/log/" + Uri.EscapeDataString(key), json, CancellationToken.None);
            if (!result.IsOk)
            {
                _logger.LogWarning("SoundMachine rejected play log for {Key}: {Code}", key, result.ErrorCode);
                return;
            }
            // The queue is flushed only after a single report has just succeeded.
            await FlushAsync();
        }
        catch (SoundMachineException exception) when (exception.IsTransient)
        {
            // A transient failure appends the report at the end, as the newest entry.
            Enqueue(new[] { (key, percent) }, older: false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "SoundMachine play log for {Key} dropped", key);
        }
    }

    private async Task FlushAsync()
    {
        (string Key, int Percent)[] batch;
        // The list is copied and cleared under the lock, so reports that fail while the batch is
        // in flight go into a fresh list.
        using (_gate.EnterScope())
        {
            if (_pending.Count == 0)
            {
                return;
            }
            batch = _pending.ToArray();
            _pending.Clear();
        }

        try
        {
            SmResult result = await _session.CallAsync(HttpMethod.Post, "/player/log", BuildBatch(batch), CancellationToken.None);
            if (!result.IsOk)
            {
                _logger.LogWarning("SoundMachine rejected {Count} batched play logs: {Code}", batch.Length, result.ErrorCode);
            }
        }
        catch (SoundMachineException exception) when (exception.IsTransient)
        {
            // A batch that fails again is put back at the front, so it stays ahead of anything
            // queued in the meantime.
            Enqueue(batch, older: true);
        }
    }

    private void Enqueue(IEnumerable<(string, int)> items, bool older)
    {
        using (_gate.EnterScope())
        {
            if (older)
            {
                _pending.InsertRange(0, items);
            }
            else
            {
                _pending.AddRange(items);
            }
            // Trimming from index 0 drops the oldest entries; with 205 pending, the first 5 are
            // removed.
            if (_pending.Count > MaxPending)
            {
                _pending.RemoveRange(0, _pending.Count - MaxPending);
            }
        }
    }

    /// <summary>
    /// Produces, for example, [{"play_instance_access_key":"a","progress":"42"}], with each key
    /// JSON-escaped. Empty input gives "[]".
    /// </summary>
    internal static string BuildBatch(IEnumerable<(string Key, int Percent)> items)
    {
        var builder = new System.Text.StringBuilder("[");
        bool first = true;
        foreach ((string key, int percent) in items)
        {
            if (!first)
            {
                builder.Append(',');
            }
            first = false;
            builder.Append("{\"play_instance_access_key\":\"")
                   .Append(System.Text.Json.JsonEncodedText.Encode(key))
                   .Append("\",\"progress\":\"")
                   .Append(percent.ToString(CultureInfo.InvariantCulture))
                   .Append("\"}");
        }
        return builder.Append(']').ToString();
    }
}
