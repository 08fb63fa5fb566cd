/*
 * Captures the audio of one process and its child processes through Windows process loopback.
 * StartAsync activates an IAudioClient asynchronously for the target PID and initializes it in
 * shared, event-driven mode with a fixed 44.1 kHz stereo Float32 format. It then fetches the
 * capture client, creates a capture event and a stop event, and starts a dedicated background
 * thread. That thread waits on both events and drains every pending packet into the FrameHandler;
 * it sends zeroed buffers when a packet is flagged silent or nothing arrives for 2 seconds.
 * StopAsync clears _running, signals the stop event and joins the thread, then releases the COM
 * objects and event handles; Dispose calls it synchronously.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using static OBMENIA.Audio.Interop.ProcessLoopbackInterop;

namespace OBMENIA.Audio.Capture.ProcessLoopback;

/// <summary>
/// Low-level Process Loopback capture for one PID, outputting 44.1kHz/stereo/Float32.
/// This class exposes a raw byte handler so the push stream can stay in BASS.
/// </summary>
internal sealed class ProcessLoopbackCapture : IDisposable
{
    /// <summary>
    /// The WASAPI loopback stream flag, combined with event-callback mode when the client is
    /// initialized.
    /// </summary>
    private const uint AudclntStreamFlagsLoopback = 0x0002_0000;

    private readonly ILogger _logger;
    /// <summary>
    /// Invoked only from the single capture thread, for every real or silent block.
    /// </summary>
    private readonly FrameHandler _frameHandler;

    // COM resources
    private nint _audioClient;
    private nint _captureClient;
    private nint _captureEvent;
    private nint _stopEvent;

    // Capture thread state
    private Thread? _thread;
    /// <summary>
    /// Written by StartAsync and StopAsync and polled by the capture loops on another thread.
    /// volatile keeps those reads from being cached.
    /// </summary>
    private volatile bool _running;

    // Output format (fixed: 44.1kHz stereo Float32)
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    /// <summary>
    /// Four bytes per Float32 sample, so a stereo frame is 8 bytes.
    /// </summary>
    public int BytesPerFrame => Channels * 4;

    // Silence buffer for SILENT packets (Float32)
    private byte[] _silenceBuffer = [];

    public ProcessLoopbackCapture(ILogger logger, FrameHandler frameHandler)
    {
        _logger = logger;
        _frameHandler = frameHandler;
    }

    /// <summary>
    /// Fills the activation parameters with the target PID in include-tree mode, copies them into
    /// an unmanaged block, and passes that block as a blob PROPVARIANT to
    /// ActivateAudioInterfaceAsync. The block pointer is returned rather than freed because
    /// activation keeps reading it until it completes. The caller frees it and releases the
    /// returned operation.
    /// </summary>
    private static unsafe (int hr, nint ParamsPtr, nint Op) BeginActivation(
        Audio.Interop.ActivateCompletionHandler handler, uint targetPid)
    {
        var p = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = (int)AUDIOCLIENT_ACTIVATION_TYPE.ProcessLoopback,
            ProcessLoopbackParams = new AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
            {
                TargetProcessId = targetPid,
                ProcessLoopbackMode = (int)PROCESS_LOOPBACK_MODE.IncludeTargetProcessTree,
            },
        };
        // The size of the marshalled struct serves as both the allocation size and the blob size.
        int sz = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
        nint ptrParams = Marshal.AllocHGlobal(sz);
        Marshal.StructureToPtr(p, ptrParams, false);

        var propVariant = new PROPVARIANT
        {
            vt = PROPVARIANT_VT_BLOB,
            blobSize = (uint)sz,
            blobData = ptrParams,
        };

        nint op;
        int hr = ActivateAudioInterfaceAsync(
            "VAD\\Process_Loopback",
            IID_IAudioClient,
            &propVariant,
            handler.NativePointer,
            out op);

        return (hr, ptrParams, op);
    }

    /// <summary>
    /// Activates Process Loopback for the given PID and begins capture on its own thread.
    /// </summary>
    public async Task StartAsync(uint targetPid, CancellationToken ct = default)
    {
        // A second start while capture is running is rejected.
        if (_running)
        {
            throw new InvalidOperationException("Capture already started");
        }

        // Explicit MTA
        int coInitHr = CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
        _logger.LogDebug("ProcessLoopback StartAsync: CoInitializeEx(MTA) hr=0x{Hr:X8} pid={Pid}", coInitHr, targetPid);

        // Disposed when StartAsync exits, which happens only after activation has completed or its
        // late completion has been awaited.
        using var handler = new Audio.Interop.ActivateCompletionHandler();

        int hr;
        {
            var (callHr, paramsPtr, activationOp) = BeginActivation(handler, targetPid);
            hr = callHr;
            _logger.LogDebug("ActivateAudioInterfaceAsync returned hr=0x{Hr:X8} op={Op}", hr, activationOp);
            try
            {
                if (hr < 0)
                {
                    throw Marshal.GetExceptionForHR(hr)
                        ?? new InvalidOperationException($"ActivateAudioInterfaceAsync failed 0x{hr:X8}");
                }
                try
                {
                    // The handler's task yields the activated IAudioClient pointer. Cancellation
                    // stops only this wait, not the activation itself.
                    _audioClient = await handler.CompletionTask.WaitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Activation still uses the parameter block and handler until it completes,
                    // so it is awaited here and any client it yields is released.
                    try
                    {
                        nint lateClient = await handler.CompletionTask.ConfigureAwait(false);
                        SafeRelease(ref lateClient);
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
                finally
                {
                    // The activation operation is released in every outcome, after activation has
                    // finished or been awaited.
                    if (activationOp != IntPtr.Zero)
                    {
                        IUnknown_Release(activationOp);
                    }
                }
            }
            finally
            {
                // Freed last on every path, after the completion has been awaited, so activation
                // never reads freed memory.
                if (paramsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(paramsPtr);
                }
            }
        }

        // Fixed format. Skip GetMixFormat/IsFormatSupported since those fail on this WASAPI path.
        SampleRate = 44100;
        // Must be set before the thread starts, because BytesPerFrame and all silence sizes derive
        // from it.
        Channels = 2;
        var wfx = BuildFloat32StereoFormat(SampleRate);

        uint flags = AudclntStreamFlagsLoopback
                   | AUDCLNT_STREAMFLAGS_EVENTCALLBACK;

        // bufferDuration is in 100-nanosecond units: 200 * 10 000 = 2 000 000, or 200 ms.
        // Periodicity is 0, as shared mode uses.
        hr = AudioClient_Initialize(_audioClient, AUDCLNT_SHAREMODE_SHARED, flags,
            bufferDuration: 200 * 10_000, periodicity: 0, wfx, IntPtr.Zero);
        if (hr < 0)
        {
            // Only the client is released here, since no events or services exist yet.
            SafeRelease(ref _audioClient);
            throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"IAudioClient::Initialize failed 0x{hr:X8}");
        }

        // Auto-reset, so WASAPI signals it when a buffer is ready and each wait consumes one
        // signal.
        _captureEvent = CreateEventW(IntPtr.Zero, bManualReset: false, bInitialState: false, IntPtr.Zero);
        if (_captureEvent == IntPtr.Zero)
        {
            throw new InvalidOperationException("CreateEventW (capture event) failed");
        }
        hr = AudioClient_SetEventHandle(_audioClient, _captureEvent);
        if (hr < 0)
        {
            throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"SetEventHandle failed 0x{hr:X8}");
        }

        // The capture client is a service of this audio client and is what DrainCaptureBuffer
        // reads packets from.
        hr = AudioClient_GetService(_audioClient, IID_IAudioCaptureClient, out _captureClient);
        if (hr < 0)
        {
            throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"GetService(IAudioCaptureClient) failed 0x{hr:X8}");
        }

        // Manual-reset, so once StopAsync sets it the event stays signalled and is seen even if
        // the capture event wins a wait.
        _stopEvent = CreateEventW(IntPtr.Zero, bManualReset: true, bInitialState: false, IntPtr.Zero);
        if (_stopEvent == IntPtr.Zero)
        {
            throw new InvalidOperationException("CreateEventW (stop event) failed");
        }

        hr = AudioClient_Start(_audioClient);
        if (hr < 0)
        {
            throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"IAudioClient::Start failed 0x{hr:X8}");
        }

        // Set before the thread starts so its while loop is entered immediately.
        _running = true;
        _thread = new Thread(CaptureThreadMain)
        {
            Name = $"OBMENIA.ProcessLoopback(PID={targetPid})",
            IsBackground = true,
        };
        if (OperatingSystem.IsWindows())
        {
            // The thread also joins the multithreaded apartment itself through CoInitializeEx.
            _thread.SetApartmentState(ApartmentState.MTA);
        }

        _thread.Start();
        _logger.LogInformation("Process-loopback capture started: pid={Pid} sr={SampleRate} ch={Channels}",
            targetPid, SampleRate, Channels);
    }

    /// <summary>
    /// Joins the MTA for its own lifetime and loops until stopped. Any exception is logged rather
    /// than propagated, and CoUninitialize runs only if its own CoInitializeEx succeeded.
    /// </summary>
    private void CaptureThreadMain()
    {
        bool coInited = CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED) >= 0;
        try
        {
            var waitHandles = new[] { _captureEvent, _stopEvent };
            while (_running)
            {
                // Index 0 is the capture event and index 1 is the stop event. When both are
                // signalled, the lower index is reported, so a pending buffer is drained first and
                // the stop is then caught through _running.
                uint waitResult = WaitForMultipleObjects(2, waitHandles, bWaitAll: false, dwMilliseconds: 2000);
                if (waitResult == WAIT_OBJECT_0 + 1)
                {
                    break;
                }

                // A timeout means 2000 ms passed with neither event signalled. For example, 200 ms
                // at 44.1 kHz is 8820 frames, or 70560 bytes of zeros.
                if (waitResult == WAIT_TIMEOUT)
                {
                    // No buffer ready: emit 200ms of silence to keep the feed
                    // live instead of starving the mixer.
                    PushSilenceForMs(200);
                    continue;
                }
                if (waitResult == WAIT_FAILED)
                {
                    _logger.LogWarning("ProcessLoopback WaitForMultipleObjects failed");
                    break;
                }

                // Reached only for WAIT_OBJECT_0, the capture event.
                DrainCaptureBuffer();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Process-loopback capture thread crashed");
        }
        finally
        {
            if (coInited)
            {
                CoUninitialize();
            }
        }
    }

    /// <summary>
    /// Pulls packets until none remain, an error occurs or capture stops. Every successful
    /// GetBuffer is matched by exactly one ReleaseBuffer, including the zero-frame case.
    /// </summary>
    private void DrainCaptureBuffer()
    {
        while (_running)
        {
            int hr = CaptureClient_GetNextPacketSize(_captureClient, out uint packetLength);
            // A zero packet size means the endpoint buffer is empty for now, so the thread goes
            // back to waiting.
            if (hr < 0 || packetLength == 0)
            {
                break;
            }

            hr = CaptureClient_GetBuffer(_captureClient, out nint data, out uint framesAvailable,
                out uint flags, out _, out _);
            if (hr < 0)
            {
                _logger.LogWarning("CaptureClient::GetBuffer failed 0x{Hr:X8}", hr);
                break;
            }

            if (framesAvailable == 0)
            {
                CaptureClient_ReleaseBuffer(_captureClient, 0);
                break;
            }

            // For example, 441 frames × 8 bytes = 3528 bytes.
            int bytes = (int)framesAvailable * BytesPerFrame;
            // For a silent packet the endpoint's data is not forwarded; a zeroed buffer of the
            // same size is sent instead.
            bool silent = (flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0;

            try
            {
                if (silent)
                {
                    EnsureSilenceBuffer(bytes);
                    unsafe
                    {
                        fixed (byte* p = _silenceBuffer)
                        {
                            _frameHandler((nint)p, bytes, silent: true);
                        }
                    }
                }
                else
                {
                    // The pointer refers to WASAPI's buffer and stays valid only until the
                    // ReleaseBuffer below, so the handler must use it before returning.
                    _frameHandler(data, bytes, silent: false);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Frame handler threw");
            }
            finally
            {
                // Released in finally so a throwing handler still returns the frames. The full
                // frame count is released whether the packet was silent or not.
                CaptureClient_ReleaseBuffer(_captureClient, framesAvailable);
            }
        }
    }

    /// <summary>
    /// Sends ms worth of zeroed frames: 200 ms gives 44100 × 200 / 1000 = 8820 frames, or 70560
    /// bytes. A handler exception is logged and swallowed.
    /// </summary>
    private void PushSilenceForMs(int ms)
    {
        int frames = SampleRate * ms / 1000;
        int bytes = frames * BytesPerFrame;
        EnsureSilenceBuffer(bytes);
        try
        {
            unsafe
            {
                fixed (byte* p = _silenceBuffer)
                {
                    _frameHandler((nint)p, bytes, silent: true);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Silence frame handler threw");
        }
    }

    /// <summary>
    /// Grows only, by replacing the array with a new zeroed one. Nothing writes into it, so every
    /// prefix stays silence.
    /// </summary>
    private void EnsureSilenceBuffer(int bytes)
    {
        if (_silenceBuffer.Length < bytes)
        {
            _silenceBuffer = new byte[bytes];
        }
    }

    /// <summary>Stops capture gracefully and releases COM resources.</summary>
    public Task StopAsync()
    {
        // Returns at once when capture is not running, so a repeated StopAsync or a Dispose after
        // StopAsync does nothing.
        if (!_running)
        {
            return Task.CompletedTask;
        }

        // Cleared before signalling so that both the wait loop and the drain loop exit on their
        // next check.
        _running = false;

        if (_stopEvent != IntPtr.Zero)
        {
            SetEvent(_stopEvent);
        }

        try
        {
            // Waits at most 2 seconds, and teardown continues even if the thread has not finished.
            _thread?.Join(TimeSpan.FromSeconds(2));
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Capture thread join threw");
        }

        try
        {
            if (_audioClient != IntPtr.Zero)
            {
                AudioClient_Stop(_audioClient);
            }
        }
        catch
        {
        }

        // The capture client is released before the audio client it was obtained from.
        SafeRelease(ref _captureClient);
        SafeRelease(ref _audioClient);

        // Handles are closed and zeroed, so they are never closed twice.
        if (_captureEvent != IntPtr.Zero)
        {
            CloseHandle(_captureEvent);
            _captureEvent = IntPtr.Zero;
        }
        if (_stopEvent != IntPtr.Zero)
        {
            CloseHandle(_stopEvent);
            _stopEvent = IntPtr.Zero;
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>Delegate invoked on the capture thread with a pointer to the PCM byte buffer.</summary>
    public delegate void FrameHandler(nint buffer, int byteCount, bool silent);
}
