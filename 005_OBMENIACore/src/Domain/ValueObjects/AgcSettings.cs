namespace OBMENIA.Core.Domain.ValueObjects
{
    /// <summary>
    /// A zónára vonatkozó dinamika-szabályozó (AGC/limiter) beállítás:
    /// halk felvételek automatikus erősítése egy referenciaszint felé,
    /// plusz csúcslimit.
    /// Alapból KI van kapcsolva (Enabled=false), a funkció opt-in.
    /// </summary>
    public sealed record AgcSettings
    {
        /// <summary>Cél loudness-szint tartomány.</summary>
        public const float MinTargetLufs = -24f, MaxTargetLufs = -10f;

        /// <summary>Maximális erősség-emelés (dB).</summary>
        public const float MaxMaxBoostDb = 18f;

        /// <summary>Csúcslimit ceiling minimum (-6 dBFS; felső határ 0 dBFS = digitális csúcs).</summary>
        public const float MinCeilingDb = -6f;

        /// <summary>Limiter release idő-tartomány (ms, 20..500).</summary>
        public const float MinReleaseMs = 20f, MaxReleaseMs = 500f;

        /// <summary>Be van-e kapcsolva a dinamika-szabályozó a zónán (opt-in, alapból KI).</summary>
        public bool Enabled { get; set; } = false;

        /// <summary>Cél loudness-szint. Alapérték -16.</summary>
        public float TargetLufs { get; set; } = -16f;

        /// <summary>Max. erősség-emelés (alapérték +12 dB, 18 dB felső határig).</summary>
        public float MaxBoostDb { get; set; } = 12f;

        /// <summary>A szabályozó válaszideje (alapból Normal).</summary>
        public AgcSpeed Speed { get; set; } = AgcSpeed.Normal;

        /// <summary>Állva marad-e a szabályozó jingle alatt (alap: IGEN).</summary>
        public bool HoldDuringJingles { get; set; } = true;

        /// <summary>Be van-e kapcsolva a digitális csúcslimit a zónán (alapból BE).</summary>
        public bool LimiterEnabled { get; set; } = true;

        /// <summary>Csúcslimit ceiling (dBFS, alap: -1 dBFS).</summary>
        public float LimiterCeilingDb { get; set; } = -1f;

        /// <summary>Limiter release ideje (ms, alap: 100).</summary>
        public float LimiterReleaseMs { get; set; } = 100f;

        /// <summary>Alapértelmezett beállítás (kikapcsolt).</summary>
        public static AgcSettings Default => new();
    }
}
