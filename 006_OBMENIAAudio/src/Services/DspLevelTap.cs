using OBMENIA.Core.Events;
using ManagedBass;

namespace OBMENIA.Audio.Services;

/// <summary>
/// Playback level tap: accumulates peak + RMS from blocks of interleaved 32-bit-float samples,
/// so the audio analysis engine gets one reading per drained window.
///
/// <see cref="Accumulate"/> runs on the audio thread and <see cref="Drain"/> runs on the
/// analysis thread, so a lock makes the accumulation and drain safe.
/// </summary>
public sealed class DspLevelTap
{
   private readonly int _channels;

   // Accumulators. Written by the audio thread (Accumulate), read + reset
   // by the analysis thread (Drain) — the lock makes that handoff safe.
   private double _sumSqL, _sumSqR;
   private float  _peakL,  _peakR;
   private long   _frames;
   private readonly Lock _lock = new();

   public DspLevelTap(int channels)
   {
      if (channels is not (1 or 2))
         throw new ArgumentOutOfRangeException(nameof(channels), channels, "Only mono or stereo mixers are tapped.");
      _channels = channels;
   }


   /// <summary>Fold one block of interleaved 32-bit-float samples into the accumulators.
   /// Non-finite samples are skipped (mono) or treated as silence (stereo); a block that
   /// yields no frames leaves the accumulated state untouched.</summary>
   public void Accumulate(ReadOnlySpan<float> interleaved)
   {
      // Fold into local accumulators first (no lock, no shared state touched
      // until the single guarded update below).
      double localSumSqL = 0, localSumSqR = 0;
      float localPeakL = 0, localPeakR = 0;
      long localFrames = 0;

      if (_channels == 1)
      {
         foreach (float s in interleaved)
         {
            if (!float.IsFinite(s)) continue; // NaN-safe
            float abs = MathF.Abs(s);
            // Squares are summed in double so long windows of small samples keep their precision.
            localSumSqL += (double)s * s;
            if (abs > localPeakL) localPeakL = abs;
            localFrames++;
         }
      }
      else
      {
         // A trailing unpaired sample is dropped, so a stereo block of odd length counts one frame
         // fewer than half its length.
         for (int i = 0; i + 1 < interleaved.Length; i += 2)
         {
            float l = interleaved[i], r = interleaved[i + 1];
            // Unlike mono, a non-finite stereo sample still counts its frame as silence, which
            // lowers that window's RMS rather than skipping the frame.
            if (!float.IsFinite(l)) l = 0f;
            if (!float.IsFinite(r)) r = 0f;
            localSumSqL += (double)l * l;
            localSumSqR += (double)r * r;
            float absL = MathF.Abs(l), absR = MathF.Abs(r);
            if (absL > localPeakL) localPeakL = absL;
            if (absR > localPeakR) localPeakR = absR;
            localFrames++;
         }
      }

      if (localFrames == 0) return; // nothing accumulated — never overwrite prior state

      // Single short locked update — the only cross-thread touch point with Drain.
      using (_lock.EnterScope())
      {
         _sumSqL += localSumSqL;
         _sumSqR += localSumSqR;
         // Peaks combine by maximum and sums by addition, so many blocks per window yield one
         // reading.
         if (localPeakL > _peakL) _peakL = localPeakL;
         if (localPeakR > _peakR) _peakR = localPeakR;
         _frames += localFrames;
      }
   }

   /// <summary>Drain the accumulated peak + RMS into an <see cref="AudioLevel"/> and reset
   /// the accumulators for the next window. Called from the analysis (non-audio) thread under
   /// the same lock <see cref="Accumulate"/> uses, so drain and accumulation are safe.</summary>
   public AudioLevel Drain()
   {
      double sumSqL, sumSqR;
      float peakL, peakR;
      long frames;

      // Single short locked read+reset — the other (Drain) cross-thread touch point with
      // Accumulate. All local work happens outside the lock.
      using (_lock.EnterScope())
      {
         sumSqL = _sumSqL;
         sumSqR = _sumSqR;
         peakL = _peakL;
         peakR = _peakR;
         frames = _frames;
         // The reset happens under the same lock as the read, so a block folded in between cannot
         // be lost or counted twice.
         _sumSqL = _sumSqR = 0;
         _peakL = _peakR = 0;
         _frames = 0;
      }

      // An empty window still reports stereo with zeroed right-channel values, while mono leaves
      // them null.
      if (frames == 0)
         return _channels == 2
            ? new AudioLevel(0f, 0f, 0f, 0f, 0f, 0f)
            : new AudioLevel(0f, 0f, 0f, null, null, null);

      // For example, mono samples 0.5 and -0.5 give sumSq 0.5 over 2 frames, so RMS is 0.5.
      float rms = (float)Math.Sqrt(sumSqL / frames);

      if (_channels == 1)
         return new AudioLevel(rms, peakL, peakL, null, null, null);

      float rmsR = (float)Math.Sqrt(sumSqR / frames);
      return new AudioLevel(rms, peakL, peakL, rmsR, peakR, peakR);
   }
}
