using System.Collections.Concurrent;
using OBMENIA.Core.Abstractions;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Interop;
using ManagedBass;

namespace OBMENIA.Audio.Capture.ProcessLoopback;

/// <summary>
/// Singleton registry that:
///   1. Enumerates running processes that have an active audio session
///   2. Hands out per-process capture instances, dedup'ing concurrent requests
/// </summary>
public sealed class ProcessCaptureRegistry : IProcessLoopbackCapture
{
    private readonly ILogger<ProcessCaptureRegistry> _logger;

    // Self-exclusion: capturing our own audio path would create a feedback loop.
    // Self is refused at:
    //   - EnumerateProcesses(): never surfaces self
    //   - TryAttach(): throws for self
    //   - IsSelfProcess(): exposed so other modules can filter
    //
    // Self-exclusion set: OBMENIA's own executables + the current process name.
    // OrdinalIgnoreCase because Windows process names are case-insensitive.
    private static readonly HashSet<string> SelfExeNames = BuildSelfExeNames();

    /// <summary>
    /// Built once per process lifetime. The two fixed names stay in the set even if reading the
    /// current process fails, so the known executables are always excluded.
    /// </summary>
    private static HashSet<string> BuildSelfExeNames()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "OBMENIA.Api.exe", "OBMENIA.Web.exe" };
        try
        {
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            // ProcessName carries no extension, while ExeName values elsewhere end in ".exe", so
            // the suffix is appended to make lookups match.
            if (!string.IsNullOrEmpty(self.ProcessName)) set.Add(self.ProcessName + ".exe");
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Null or empty names are never treated as self, so callers must still reject blank names
    /// themselves.
    /// </summary>
    public bool IsSelfProcess(string exeName)
        => !string.IsNullOrEmpty(exeName) && SelfExeNames.Contains(exeName);
    // Keyed by ExeName — two Player rows pointing at the same exe share capture.
    private readonly Lock _lock = new();
    private readonly Dictionary<CaptureKey, SharedProcessLoopbackCapture> _captures = new();
    /// <summary>
    /// Reverse map used by Detach to find which shared capture a player belongs to. A repeat attach
    /// for the same playerId overwrites its entry.
    /// </summary>
    private readonly Dictionary<Guid, CaptureKey> _playerToKey = new();

    public ProcessCaptureRegistry(ILogger<ProcessCaptureRegistry> logger)
    {
        _logger = logger;
    }

    public bool IsSupported => ProcessLoopbackInterop.IsOsSupported();

    public IReadOnlyList<ProcessInfo> EnumerateProcesses()
    {
        if (!IsSupported) return Array.Empty<ProcessInfo>();

        var results = new List<ProcessInfo>(64);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // native WASAPI audio sessions first — highest recall
        // (catches Electron menu-bar / no-window processes).
        foreach (var info in ProcessInfoEnumerator.EnumerateAudioSessions(_logger))
        {
            if (IsSelfProcess(info.ExeName)) continue;
            // Deduplicates by exe name, not PID, so only the first audio session per exe is
            // listed. The case-insensitive comparer means "Foo.exe" and "foo.exe" collapse into
            // one entry.
            if (!seen.Add(info.ExeName)) continue;
            results.Add(info with
            {
                Pid = (int)ResolvePid(info.ExeName, (uint)info.Pid)
            });
        }

        // additional processes with windows but no active audio session
        try
        {
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                // Reading properties of another process can throw, for example on access denied or
                // when it has exited. One bad process is skipped instead of aborting the whole
                // listing.
                try
                {
                    // Only bother with visible processes — background services aren't playable
                    if (string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;

                    var exe = TryGetExeName(p);
                    if (string.IsNullOrEmpty(exe)) continue;
                    if (IsSelfProcess(exe)) continue;   // never advertise our own audio path
                    if (!seen.Add(exe)) continue;

                    results.Add(new ProcessInfo
                    {
                        ExeName = exe,
                        Pid = p.Id,
                        HasAudioSession = false,
                        DisplayName = null,
                        WindowTitle = p.MainWindowTitle
                    });
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Process enumeration failed");
        }

        return results;
    }

    private static string? TryGetExeName(System.Diagnostics.Process p)
    {
        try
        {
            var name = p.ProcessName;
            return string.IsNullOrEmpty(name) ? null : name + ".exe";
        }
        catch
        {
            return null;
        }
    }

    public IProcessCaptureHandle? TryAttach(Guid playerId, string processName, uint? pidHint = null)
    {
        if (!IsSupported)
            throw new PlatformNotSupportedException("Process loopback requires Windows 10 build 19041 or later.");

        if (string.IsNullOrWhiteSpace(processName))
            throw new ArgumentException("processName required", nameof(processName));

        // Self-exclusion: never capture OBMENIA's own audio path.
        if (IsSelfProcess(processName))
        {
            throw new InvalidOperationException(
                $"Cannot capture OBMENIA's own process ({processName}); this would create an audio feedback loop.");
        }

        var resolvedPid = ResolvePid(processName, pidHint);
        // A resolved PID of 0 means no matching process was found. Returning null rather than
        // throwing lets callers treat this as "not running".
        if (resolvedPid == 0) return null;

        // pid / tree-root disambiguation so multi-instance processes like
        // Edge (msedge.exe spawns 20+ tabs all with the same name) attach
        // to the correct tab.
        if (pidHint.HasValue && pidHint.Value > 0 && resolvedPid != pidHint.Value)
        {
            _logger.LogInformation(
                "ProcessLoopback PID hint {Hint} not usable for {Exe}; attaching to tree root {Pid}",
                pidHint.Value, processName, resolvedPid);
        }

        var key = new CaptureKey(processName);
        SharedProcessLoopbackCapture capture;
        bool needsStart;
        // Create-or-share happens under the lock so concurrent requests for the same exe get one
        // capture. StartAsync runs outside the lock because it blocks.
        lock (_lock)
        {
            if (!_captures.TryGetValue(key, out var existing))
            {
                existing = new SharedProcessLoopbackCapture(_logger, processName);
                _captures[key] = existing;
                needsStart = true;
            }
            else
            {
                needsStart = false;
            }
            capture = existing;
        }

        if (needsStart)
        {
            try
            {
                // Only the first requester starts the capture. A second caller that arrives
                // meanwhile gets the same instance and may subscribe before start has finished.
                capture.StartAsync(resolvedPid).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // The half-created entry is removed so the next attach tries a fresh start instead
                // of sharing a failed capture.
                lock (_lock) { _captures.Remove(key); }
                _logger.LogError(ex, "Failed to start process loopback capture for {Exe}", processName);
                throw;
            }
        }

        // Create a decoding BASS push stream that the shared capture feeds.
        Bass.CurrentDevice = 0;
        // The stream uses the capture's own rate and channel count, so no resampling happens here.
        // Decode means it is pulled by a consumer, not played directly.
        var pushStream = Bass.CreateStream(
            capture.SampleRate, capture.Channels,
            ManagedBass.BassFlags.Float | ManagedBass.BassFlags.Decode, StreamProcedureType.Push);

        if (pushStream == 0)
        {
            var err = Bass.LastError;
            _logger.LogError("Failed to create BASS push stream for process loopback: {Err}", err);
            throw new InvalidOperationException($"Failed to create push stream: {err}");
        }

        capture.AddSubscriber(new SharedProcessLoopbackCapture.Subscriber
        {
            PlayerId = playerId,
            PushStreamHandle = pushStream
        });

        lock (_lock)
        {
            // Registered only after the subscriber is added, so Detach never finds a mapping
            // without a subscriber.
            _playerToKey[playerId] = key;
        }

        return new Handle(this, playerId, pushStream, resolvedPid, capture.SampleRate, capture.Channels);
    }

    public void Detach(Guid playerId)
    {
        CaptureKey key;
        lock (_lock)
        {
            // Unknown or already-detached players return quietly, which makes Detach idempotent.
            if (!_playerToKey.TryGetValue(playerId, out key)) return;
            _playerToKey.Remove(playerId);
        }

        SharedProcessLoopbackCapture? capture;
        lock (_lock)
        {
            _captures.TryGetValue(key, out capture);
        }

        if (capture is null) return;

        // RemoveSubscriber reports whether this was the last user. Only then is the shared capture
        // dropped and stopped.
        var isEmpty = capture.RemoveSubscriber(playerId);
        if (!isEmpty) return;

        lock (_lock)
        {
            _captures.Remove(key);
        }

        // Stop happens after removal from the map, so a concurrent attach for the same exe creates
        // a new capture instead of reusing one that is stopping.
        try { capture.StopAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Error stopping capture for {Exe}", key.ExeName); }
    }

    public void StopAll()
    {
        List<SharedProcessLoopbackCapture> snapshot;
        lock (_lock)
        {
            // The snapshot is taken and the maps are cleared under the lock, and the captures are
            // stopped outside it, so blocking stops don't hold the lock.
            snapshot = _captures.Values.ToList();
            _captures.Clear();
            _playerToKey.Clear();
        }

        foreach (var c in snapshot)
        {
            try { c.StopAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { _logger.LogWarning(ex, "StopAll error for {Exe}", c.ExeName); }
        }
    }

    // ----- handle ---------------------------------------------------------

    private sealed class Handle : IProcessCaptureHandle
    {
        private readonly ProcessCaptureRegistry _owner;
        private int _disposed;

        public Guid PlayerId { get; }
        public int PushStreamHandle { get; }
        public uint AttachedPid { get; }
        public int SampleRate { get; }
        public int Channels { get; }

        public Handle(ProcessCaptureRegistry owner, Guid playerId, int pushStream, uint attachedPid, int sampleRate, int channels)
        {
            _owner = owner;
            PlayerId = playerId;
            PushStreamHandle = pushStream;
            AttachedPid = attachedPid;
            SampleRate = sampleRate;
            Channels = channels;
        }

        public void Dispose()
        {
            // Makes Dispose run once even when called concurrently. Detach runs before the push
            // stream is freed, so the capture stops feeding the handle before it goes away.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _owner.Detach(PlayerId); } catch { }
            try { Bass.StreamFree(PushStreamHandle); } catch { }
        }
    }

    // ----- helpers --------------------------------------------------------

    /// <summary>
    /// Immutable key for capture sharing: the exe name, compared case-insensitively.
    /// </summary>
    private readonly record struct CaptureKey(string ExeName)
    {
        public bool Equals(CaptureKey other)
            => string.Equals(ExeName, other.ExeName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lowercasing keeps the hash consistent with the case-insensitive Equals. For example,
        /// "App.exe" and "app.exe" hash to the same value.
        /// </summary>
        public override int GetHashCode()
            => ExeName.ToLowerInvariant().GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves <paramref name="exeName"/> + optional <paramref name="pidHint"/> to the
    /// ProcessTree root PID that should actually be attached to.
    ///
    /// Multi-instance processes (msedge.exe, electron, etc.) run several processes
    /// under the same exe name, so the hint alone may not be the right one to attach to.
    /// </summary>
    private uint ResolvePid(string exeName, uint? pidHint)
    {
        return ProcessTreeRootResolver.Resolve(BuildProcessSnapshot(exeName), pidHint);
    }

    /// <summary>
    /// Snapshot of processes whose name matches <paramref name="exeName"/>, for tree-root
    /// resolution. Deliberately NOT gated on audio sessions: every matching process is
    /// included, with its audio-session state recorded alongside.
    /// </summary>
    private IReadOnlyList<ProcessTreeNode> BuildProcessSnapshot(string exeName)
    {
        // Strip .exe for the Process.GetProcessesByName call.
        var nameKey = exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                      ? exeName[..^4]
                      : exeName;
        System.Diagnostics.Process[] matches;
        try { matches = System.Diagnostics.Process.GetProcessesByName(nameKey); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ProcessLoopback: failed to enumerate processes for {Exe}", exeName);
            return Array.Empty<ProcessTreeNode>();
        }
        try
        {
            if (matches.Length == 0) return Array.Empty<ProcessTreeNode>();

            // Audio-active PIDs — recorded per node; must never reject a matched process.
            HashSet<uint> audioPids;
            try
            {
                // If this lookup fails, every node is simply marked as having no audio session and
                // resolution still goes ahead.
                audioPids = new HashSet<uint>(
                    ProcessInfoEnumerator.EnumerateAudioSessions(_logger).Select(s => (uint)s.Pid));
            }
            catch { audioPids = new HashSet<uint>(); }

            var nodes = new List<ProcessTreeNode>(matches.Length);
            foreach (var c in matches)
            {
                try
                {
                    var pid = (uint)c.Id;
                    // ProcessStartTime lets the resolver disambiguate OS-reused PIDs.
                    nodes.Add(new ProcessTreeNode(
                        Pid: pid,
                        ParentPid: ProcessLoopbackInterop.TryGetParentPid(pid) ?? 0u,
                        StartTime: c.StartTime,
                        HasAudioSession: audioPids.Contains(pid)));
                }
                catch { /* process disappeared between calls */ }
            }
            return nodes;
        }
        finally
        {
            // Every Process object from GetProcessesByName is disposed, including ones skipped
            // because they threw.
            foreach (var c in matches) c.Dispose();
        }
    }
}
