/*
 * Collects the processes behind the audio sessions on the default output device, as ProcessInfo
 * records flagged as having an audio session. EnumerateAudioSessions walks the COM chain step by
 * step and, for each distinct process id, hands off to TryBuildProcessInfo for the name, window
 * title and file description. Every failure path yields an empty list or skips a single entry
 * rather than throwing. The capture registry calls it both when listing candidate processes and
 * when recording which matched PIDs are audio-active.
 */
using System.Diagnostics;
using OBMENIA.Core.Abstractions;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Interop;

namespace OBMENIA.Audio.Capture.ProcessLoopback;

/// <summary>
/// Enumerates processes that currently have an active WASAPI audio session.
///
/// Algorithm:
///   1. COM IMMDeviceEnumerator → GetDefaultAudioEndpoint(eRender, eMultimedia)
///   2. IMMDevice.Activate(IAudioSessionManager2)
///   3. IAudioSessionManager2.GetSessionEnumerator → IAudioSessionEnumerator
///   4. For each session:
///      - IAudioSessionEnumerator.GetSession(index) → IAudioSessionControl
///      - QI → IAudioSessionControl2 → GetProcessId()
///   5. Resolve PID → process name via System.Diagnostics.Process.GetProcessById
///
/// Deduplicates by PID (a process can own several sessions).
/// </summary>
internal static class ProcessInfoEnumerator
{
    public static IReadOnlyList<ProcessInfo> EnumerateAudioSessions(ILogger logger)
    {
        if (!ProcessLoopbackInterop.IsOsSupported())
            return Array.Empty<ProcessInfo>();

        // A zero value means the interface was never obtained, so the finally block releases only
        // what was actually acquired, whichever step returned early.
        nint enumeratorPtr = 0, devicePtr = 0, sessionMgrPtr = 0, sessionEnumeratorPtr = 0;

        try
        {
            // Initialize COM multithreaded for our worker thread context
            ProcessLoopbackInterop.CoInitializeEx(0, 0); // COINIT_MULTITHREADED

            var hr = ProcessLoopbackInterop.CoCreateInstance(
                in ProcessLoopbackInterop.CLSID_MMDeviceEnumerator,
                0,
                (uint)ProcessLoopbackInterop.CLSCTX.CLSCTX_ALL,
                in ProcessLoopbackInterop.IID_IMMDeviceEnumerator,
                out enumeratorPtr);

            // A negative HRESULT is a COM failure; a null pointer is treated the same way, ending
            // enumeration with an empty list.
            if (hr < 0 || enumeratorPtr == 0)
            {
                return Array.Empty<ProcessInfo>();
            }

            // Only the default render endpoint in the multimedia role is inspected, so sessions
            // playing on other output devices are not reported.
            hr = ProcessLoopbackInterop.MMDeviceEnumerator_GetDefaultAudioEndpoint(
                enumeratorPtr,
                (int)ProcessLoopbackInterop.EDataFlow.eRender,
                (int)ProcessLoopbackInterop.ERole.eMultimedia,
                out devicePtr);

            if (hr < 0 || devicePtr == 0)
            {
                return Array.Empty<ProcessInfo>();
            }

            // Activate IAudioSessionManager2
            hr = ProcessLoopbackInterop.MMDevice_Activate(
                devicePtr,
                in ProcessLoopbackInterop.IID_IAudioSessionManager2,
                (uint)ProcessLoopbackInterop.CLSCTX.CLSCTX_ALL,
                0,
                out sessionMgrPtr);

            if (hr < 0 || sessionMgrPtr == 0)
            {
                return Array.Empty<ProcessInfo>();
            }

            hr = ProcessLoopbackInterop.AudioSessionManager2_GetSessionEnumerator(
                sessionMgrPtr, out sessionEnumeratorPtr);
            if (hr < 0 || sessionEnumeratorPtr == 0)
            {
                return Array.Empty<ProcessInfo>();
            }

            hr = ProcessLoopbackInterop.AudioSessionEnumerator_GetCount(sessionEnumeratorPtr, out var count);
            // Zero sessions and a failed count both return an empty list before any per-session
            // work is done.
            if (hr < 0 || count <= 0)
            {
                return Array.Empty<ProcessInfo>();
            }

            // pull PIDs from sessions, resolve to process names.
            // Sessions without a process id (pid=0) are skipped.
            var seenPids = new System.Collections.Generic.HashSet<uint>();
            // The capacity is an upper bound; skipped or duplicate sessions leave the list shorter
            // than count.
            var results = new List<ProcessInfo>(count);

            for (int i = 0; i < count; i++)
            {
                // Each session pointer obtained here is released in the inner finally, including
                // when a later check takes the continue path.
                hr = ProcessLoopbackInterop.AudioSessionEnumerator_GetSession(sessionEnumeratorPtr, i, out var sessionPtr);
                if (hr < 0 || sessionPtr == 0) continue;

                nint control2Ptr = 0;
                try
                {
                    hr = ProcessLoopbackInterop.SessionControl_QueryInterface(
                        sessionPtr, in ProcessLoopbackInterop.IID_IAudioSessionControl2, out control2Ptr);
                    if (hr < 0 || control2Ptr == 0) continue;

                    uint pid;
                    hr = ProcessLoopbackInterop.SessionControl2_GetProcessId(control2Ptr, out pid);
                    // A PID of 0 marks a session without an owning process, so it is skipped.
                    if (hr < 0 || pid == 0) continue;

                    // Deduplication happens before the process lookup, so a process owning three
                    // sessions is looked up once; a PID whose lookup fails also stays in the set,
                    // and its later sessions are skipped too.
                    if (!seenPids.Add(pid)) continue; // dedupe

                    var info = TryBuildProcessInfo((int)pid);
                    if (info is not null)
                        results.Add(info with { HasAudioSession = true });
                }
                finally
                {
                    if (control2Ptr != 0) ProcessLoopbackInterop.IUnknown_Release(control2Ptr);
                    ProcessLoopbackInterop.IUnknown_Release(sessionPtr);
                }
            }

            return results;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Audio session enumeration failed");
            return Array.Empty<ProcessInfo>();
        }
        finally
        {
            // Releases run in reverse order of acquisition: enumerator, manager, device, then the
            // device enumerator.
            if (sessionEnumeratorPtr != 0) ProcessLoopbackInterop.IUnknown_Release(sessionEnumeratorPtr);
            if (sessionMgrPtr != 0) ProcessLoopbackInterop.IUnknown_Release(sessionMgrPtr);
            if (devicePtr != 0) ProcessLoopbackInterop.IUnknown_Release(devicePtr);
            if (enumeratorPtr != 0) ProcessLoopbackInterop.IUnknown_Release(enumeratorPtr);
        }
    }

    /// <summary>
    /// Returns null when the process has exited or its name cannot be read; the title and
    /// description are optional and stay null if reading them fails.
    /// </summary>
    private static ProcessInfo? TryBuildProcessInfo(int pid)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);

            string exeName;
            try
            {
                // Appending ".exe" gives the same name form that the registry compares against its
                // self-exclusion set and uses as the capture key.
                exeName = p.ProcessName + ".exe";
            }
            catch
            {
                return null; // access denied on system processes
            }

            // MainWindowTitle is often set for windowed apps; for
            // headless tooling it's blank. Try anyway.
            string? windowTitle = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(p.MainWindowTitle))
                    windowTitle = p.MainWindowTitle;
            }
            catch { }

            string? displayName = null;
            try
            {
                // Reading another process's main module can throw, for example on access denial,
                // which leaves displayName null without discarding the entry.
                var desc = p.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(desc)) displayName = desc;
            }
            catch { }

            return new ProcessInfo
            {
                ExeName = exeName,
                Pid = pid,
                HasAudioSession = true,
                DisplayName = displayName,
                WindowTitle = windowTitle
            };
        }
        catch
        {
            // Process.GetProcessById throws when the PID is no longer running, for instance when
            // the process exited after its session was enumerated.
            return null;
        }
    }
}
