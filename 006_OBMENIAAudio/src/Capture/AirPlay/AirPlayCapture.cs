/*
 * Bridges an AirPlay receiver into BASS. The constructor creates a 44.1 kHz stereo Float32 push
 * stream on device 0 and subscribes OnPcm to the receiver's PcmAvailable event. Each decoded
 * 16-bit chunk is converted by PcmConvert.Int16ToFloat32 into a reusable scratch buffer and
 * appended to that stream. The stream is decode-only, so its data leaves only when something reads
 * from PushStreamHandle. StartAsync and StopAsync are forwarded to the receiver. Dispose runs
 * once: it unsubscribes, stops and disposes the receiver, then frees the stream.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using ManagedBass;
using Microsoft.Extensions.Logging;
using OBMENIA.AirPlay;

namespace OBMENIA.Audio.Capture.AirPlay;

/// <summary>
/// AirPlay 1 受信をチャンネルとして扱うアダプタ。
/// RAOP デコード済み PCM(16bit/44.1kHz/stereo) を Float32 に変換して
/// プッシュストリームへ書き込む。チャンネル ID は <see cref="PlayerId"/>。
/// </summary>
internal sealed class AirPlayCapture : IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Set to 1 by the first Dispose through Interlocked.Exchange; any later or concurrent call
    /// reads back 1 and returns.
    /// </summary>
    private int _disposed;

    /// <summary>このキャプチャを識別するプレイヤー ID。</summary>
    public Guid PlayerId { get; }

    /// <summary>BASS プッシュストリームハンドル。</summary>
    public int PushStreamHandle { get; }

    /// <summary>RAOP レシーバ本体。</summary>
    public IAirPlayReceiver Receiver { get; }

    /// <summary>int16→Float32 変換用スクラッチ（ホットパスでのアロケーション回避）。</summary>
    private byte[] _floatScratch = new byte[44100 / 5 * 2 * 4];

    public AirPlayCapture(ILogger logger, IAirPlayReceiver receiver, Guid playerId)
    {
        _logger = logger;
        Receiver = receiver;
        PlayerId = playerId;

        // Decode-only push stream on the no-sound device.
        Bass.CurrentDevice = 0;
        // With Decode the stream is not played on a device. Float matches the 4-byte samples that
        // OnPcm writes.
        PushStreamHandle = Bass.CreateStream(
            44100,
            2,
            BassFlags.Float | BassFlags.Decode,
            StreamProcedureType.Push);
        if (PushStreamHandle == 0)
        {
            throw new InvalidOperationException($"Failed to create AirPlay push stream: {Bass.LastError}");
        }

        // Subscribing last means OnPcm only runs once PushStreamHandle holds a non-zero handle.
        Receiver.PcmAvailable += OnPcm;
    }

    /// <summary>
    /// Reuses _floatScratch across calls without locking. When the stream is backlogged, the whole
    /// chunk is dropped rather than trimmed.
    /// </summary>
    private void OnPcm(ReadOnlySpan<byte> pcm16)
    {
        // Latency guard: keep the AirPlay→BASS backlog bounded, matching other capture paths.
        if (PushStreamGuard.IsBacklogged(PushStreamHandle))
        {
            return;
        }

        // 16bit PCM → Float32 に変換してから書き込む
        int floatBytes = pcm16.Length / 2 * 4;
        // Each 2-byte sample becomes a 4-byte float. A 1764-byte chunk (441 stereo frames) gives
        // 882 samples and 3528 bytes, while an empty or 1-byte chunk gives 0 and is skipped.
        if (floatBytes == 0)
        {
            return;
        }
        // The initial scratch holds 44100 / 5 * 2 * 4 = 70560 bytes, which is 200 ms of stereo
        // Float32. A larger chunk replaces it with an exact-size array, and it never shrinks.
        if (_floatScratch.Length < floatBytes)
        {
            _floatScratch = new byte[floatBytes];
        }

        PcmConvert.Int16ToFloat32(pcm16, _floatScratch);

        unsafe
        {
            fixed (byte* p = _floatScratch)
            {
                // Passes floatBytes rather than the scratch length, because the scratch may be
                // larger than this chunk. The array stays pinned only for the duration of the
                // call.
                Bass.StreamPutData(PushStreamHandle, (IntPtr)p, floatBytes);
            }
        }
    }

    public Task StartAsync(AirPlayEndpointOptions options, CancellationToken ct) => Receiver.StartAsync(options, ct);

    public Task StopAsync() => Receiver.StopAsync();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Unsubscribed first so no further chunk is written while the receiver stops and the
        // stream is freed.
        Receiver.PcmAvailable -= OnPcm;
        try
        {
            Receiver.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            // A stop failure is only logged at debug level, and teardown continues.
            _logger.LogDebug(e, "AirPlay receiver stop failed");
        }

        try
        {
            Receiver.Dispose();
        }
        catch
        {
            // best-effort teardown
        }

        try
        {
            Bass.StreamFree(PushStreamHandle);
        }
        catch
        {
            // handle may already be invalidated if the device shut down
        }
    }
}

/// <summary>Converts little-endian int16 PCM to Float32.</summary>
internal static class PcmConvert
{
    /// <summary>
    /// Converts each little-endian int16 to s / 32768, so -32768 maps to -1.0 and 32767 to about
    /// 0.99997. dst must hold at least twice src's length, and a trailing odd byte in src is
    /// ignored.
    /// </summary>
    public static void Int16ToFloat32(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int frames = src.Length / 2;
        var floats = MemoryMarshal.Cast<byte, float>(dst.Slice(0, frames * 4));
        for (int i = 0; i < frames; i++)
        {
            short s = BinaryPrimitives.ReadInt16LittleEndian(src.Slice(i * 2, 2));
            floats[i] = s / 32768f;
        }
    }
}
