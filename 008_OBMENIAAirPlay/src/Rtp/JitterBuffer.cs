using System.Buffers.Binary;

namespace OBMENIA.AirPlay.Rtp;

/// <summary>
/// Whole-packet jitter buffer for decoded RTP audio, keyed purely by packet sequence number
/// (timestamps are not used). Playback starts once the buffered depth reaches the latency target;
/// after that the depth is held inside a tolerance band by dropping or repeating single frames.
/// Packets that arrive behind the read cursor once playback has started are dropped, and a
/// repeated sequence leaves the existing packet in place.
/// </summary>
sealed class JitterBuffer
{
    public const int BytesPerFrame = 4;

    readonly Slot[] _slots;
    readonly Lock _lock = new();

    sealed class Slot
    {
        public ushort Seq;

        public bool Present;

        public int Length;

        public required byte[] Pcm;
    }

    // First missing seq of a gap -> (count, retransmit requests sent, last request ticks).

    readonly Dictionary<ushort, Pending> _pending = [];

    readonly int _capacity;

    readonly int _packetBytes;

    readonly int _latencyFrames;

    readonly int _toleranceFrames;

    readonly int _framesPerPacket;

    bool _hasHead;

    bool _primed;

    ushort _headSeq;

    ushort _maxSeq;

    int _headOffset;

    sealed class Pending(ushort count)
    {
        public readonly ushort Count = count;

        public int Times;

        public long LastTicks = long.MinValue;
    }

    public JitterBuffer(int latencyFrames, int framesPerPacket = 352, int capacityPackets = 1024, int toleranceFrames = 441)
    {
        _latencyFrames = latencyFrames;
        _framesPerPacket = framesPerPacket;
        _capacity = capacityPackets;
        _toleranceFrames = toleranceFrames;
        _packetBytes = framesPerPacket * BytesPerFrame;
        _slots = new Slot[capacityPackets];
        for (var i = 0; i < capacityPackets; i++)
            _slots[i] = new Slot { Pcm = new byte[_packetBytes] };
    }

    public bool IsPrimed
    {
        get { using (_lock.EnterScope()) return _primed; }
    }

    public int DepthFrames
    {
        get { using (_lock.EnterScope()) return DepthFramesLocked(); }
    }

    int DepthFramesLocked()
    {
        if (!_hasHead)
        {
            return 0;
        }

        // Sequence distance is taken as a signed 16-bit value so wraparound works: head 65535 and
        // max 1 give 2, so 3 packets ahead. A negative distance means the head has passed the
        // newest packet and the depth is zero.
        var ahead = (short)(ushort)(_maxSeq - _headSeq) + 1;

        // Partly read head packet: the frames already consumed from it are subtracted. With 352
        // frames per packet, 3 packets ahead and 704 bytes read, the depth is 1056 - 176 = 880
        // frames.
        return ahead <= 0 ? 0 : (ahead * _framesPerPacket) - (_headOffset / BytesPerFrame);
    }

    /// <param name="seq">RTP sequence number (client byte order).</param>
    /// <param name="pcm">Decoded interleaved 16-bit LE stereo for one packet.</param>
    public void Enqueue(ushort seq, ReadOnlySpan<byte> pcm)
    {
        using (_lock.EnterScope())
        {
            if (!_hasHead)
            {
                _hasHead = true;
                _headSeq = seq;
                _maxSeq = seq;
                _headOffset = 0;
            }

            // Signed distance from the read cursor; more than 32767 ahead counts as behind.
            var ahead = (short)(ushort)(seq - _headSeq);

            if (ahead < 0)
            {
                // Once playing, a packet behind the read cursor is too late to be played.
                if (_primed)
                {
                    return;
                }

                // Pre-prime reorder of the very first packets: slide the window back.
                _headSeq = seq;
                _headOffset = 0;
                ahead = 0;
            }

            // A packet at least a full ring ahead would land on slots still in use, so the buffer
            // restarts at this packet and must prime again.
            if (ahead >= _capacity)
            {
                FlushLocked();

                _hasHead = true;
                _headSeq = seq;
                _maxSeq = seq;
            }

            // Compared with the newest sequence seen: above 1 opens a gap, 0 or less is a reorder
            // or a retransmit filling an earlier hole.
            var delta = (short)(ushort)(seq - _maxSeq);

            if (delta > 1)
            {
                var gapFirst = (ushort)(_maxSeq + 1);

                // TryAdd keeps the retry state of a gap already recorded at the same start.
                _pending.TryAdd(gapFirst, new Pending((ushort)(delta - 1)));
            }

            if (delta > 0)
            {
                _maxSeq = seq;
            }

            // Slot index is seq modulo capacity. The stored Seq tells a live packet from a stale
            // one left in the same slot.
            var slot = _slots[seq % _capacity];
            if (slot.Present && slot.Seq == seq)
            {
                return;
            }

            // A short payload is zero-padded and a long one is truncated, so every slot always
            // holds exactly one packet of bytes.
            var n = Math.Min(pcm.Length, _packetBytes);
            pcm[..n].CopyTo(slot.Pcm);
            if (n < _packetBytes)
            {
                slot.Pcm.AsSpan(n).Clear();
            }

            slot.Seq = seq;
            slot.Present = true;
            slot.Length = _packetBytes;

            // Priming is checked only here, so playback starts on the arrival that first lifts the
            // depth to the latency target.
            if (!_primed && DepthFramesLocked() >= _latencyFrames)
            {
                _primed = true;
            }
        }
    }

    public void Flush()
    {
        using (_lock.EnterScope())
        {
            FlushLocked();
        }
    }

    /// <summary>
    /// Caller holds the lock. Slot bytes stay as they are; Present = false is enough to mark them
    /// empty.
    /// </summary>
    void FlushLocked()
    {
        foreach (var slot in _slots)
        {
            slot.Present = false;
        }

        _pending.Clear();
        _hasHead = false;
        _primed = false;
        _headOffset = 0;
    }

    /// <summary>
    /// Fills <paramref name="dst"/>: real frames where present, silence for missing packets.
    /// Returns 0 while priming. Once primed, one frame is dropped when the depth exceeds the
    /// latency target plus tolerance, and one frame is repeated when it falls below the target
    /// minus tolerance. When the buffer drains past the newest packet it stops and primes again.
    /// </summary>
    public int Read(Span<byte> dst)
    {
        using (_lock.EnterScope())
        {
            if (!_primed)
            {
                return 0;
            }

            var shipped = 0;

            var depth = DepthFramesLocked();
            // Only one frame is dropped or repeated per Read call, so the drift correction stays a
            // small step on each call.
            if (depth > _latencyFrames + _toleranceFrames)
            {
                // Dropping 4 bytes skips one stereo 16-bit frame.
                SkipLocked(BytesPerFrame);
            }
            else if (depth < _latencyFrames - _toleranceFrames && dst.Length >= BytesPerFrame
                && PeekFrameLocked(dst[..BytesPerFrame]))
            {
                shipped += BytesPerFrame;
            }

            while (shipped < dst.Length)
            {
                var slot = _slots[_headSeq % _capacity];
                var present = slot.Present && slot.Seq == _headSeq;

                // A missing packet at or before the newest seq is played as silence. Only running
                // past the newest seq stops playback.
                if (!present && (short)(ushort)(_maxSeq - _headSeq) < 0)
                {
                    // Drained past the newest packet: wait until enough audio arrives to prime again.
                    _primed = false;
                    return shipped;
                }

                var n = Math.Min(_packetBytes - _headOffset, dst.Length - shipped);

                if (present)
                {
                    slot.Pcm.AsSpan(_headOffset, n).CopyTo(dst[shipped..]);
                }
                else
                {
                    dst.Slice(shipped, n).Clear();
                }

                shipped += n;
                _headOffset += n;

                // A slot is cleared only when its whole packet is consumed, so a partly read
                // packet stays readable across calls.
                if (_headOffset >= _packetBytes)
                {
                    if (present)
                    {
                        slot.Present = false;
                    }

                    _headSeq++;
                    _headOffset = 0;
                }
            }

            return shipped;
        }
    }

    /// <summary>
    /// Caller holds the lock. Stops early if the cursor reaches past the newest packet, so it never
    /// advances into unknown data.
    /// </summary>
    void SkipLocked(int count)
    {
        var remaining = count;

        while (remaining > 0)
        {
            if ((short)(ushort)(_maxSeq - _headSeq) < 0)
            {
                return;
            }

            var slot = _slots[_headSeq % _capacity];
            var present = slot.Present && slot.Seq == _headSeq;

            var n = Math.Min(_packetBytes - _headOffset, remaining);
            remaining -= n;
            _headOffset += n;

            if (_headOffset >= _packetBytes)
            {
                if (present)
                {
                    slot.Present = false;
                }

                _headSeq++;
                _headOffset = 0;
            }
        }
    }

    /// <summary>
    /// Copies the head frame without moving the cursor. It returns false only when there is nothing
    /// ahead to copy.
    /// </summary>
    bool PeekFrameLocked(Span<byte> dst)
    {
        if (!_hasHead || (short)(ushort)(_maxSeq - _headSeq) < 0)
        {
            return false;
        }

        var slot = _slots[_headSeq % _capacity];
        if (slot.Present && slot.Seq == _headSeq)
        {
            slot.Pcm.AsSpan(_headOffset, dst.Length).CopyTo(dst);
        }
        else
        {
            dst.Clear();
        }

        return true;
    }

    /// <summary>
    /// Computes NACKs from gap bookkeeping under the lock and returns them; the caller (audio
    /// thread) sends them off the lock.
    /// </summary>
    public List<(ushort first, ushort count)> DrainRetransmitRequests(long nowTicks, long ticksPerSecond)
    {
        using (_lock.EnterScope())
        {
            var batch = new List<(ushort first, ushort count)>();

            // One quarter of a second of ticks; with ticksPerSecond = 10,000,000 this is
            // 2,500,000.
            var minInterval = ticksPerSecond / 4;

            // A NACK goes out at most once per 250 ms until the retransmit lands, and at most
            // three times per gap.
            List<ushort> drop = null;

            // Removals are collected first and applied after the loop, because the dictionary
            // cannot change while it is being enumerated.
            foreach (var (first, pending) in _pending)
            {
                // A gap already behind the read cursor can never be played – forget it.
                if (_hasHead && (short)(ushort)(first - _headSeq) < 0)
                {
                    (drop ??= []).Add(first);

                    continue;
                }

                // The whole range already arrived (retransmit landed): nothing to request.
                if (IsRangeFilledLocked(first, pending.Count))
                {
                    (drop ??= []).Add(first);

                    continue;
                }

                if (pending.Times >= 3)
                {
                    continue;
                }

                // The first request for a gap goes out at once; only repeats are rate-limited.
                if (pending.Times != 0 && nowTicks - pending.LastTicks < minInterval)
                {
                    continue;
                }

                batch.Add((first, pending.Count));
                pending.Times++;
                pending.LastTicks = nowTicks;
            }

            if (drop is not null)
            {
                foreach (var first in drop)
                {
                    _pending.Remove(first);
                }
            }

            return batch;
        }
    }

    /// <summary>
    /// Caller holds the lock. Sequence numbers wrap modulo 65536 while walking the range.
    /// </summary>
    bool IsRangeFilledLocked(ushort first, ushort count)
    {
        for (var i = 0; i < count; i++)
        {
            var seq = (ushort)(first + i);

            var slot = _slots[seq % _capacity];
            if (!slot.Present || slot.Seq != seq)
            {
                return false;
            }
        }

        return true;
    }
}
