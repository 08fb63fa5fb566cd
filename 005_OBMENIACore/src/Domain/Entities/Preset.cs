using System;
using System.Collections.Generic;

namespace OBMENIA.Core.Domain.Entities;

public class EqPreset
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Gain per frequency band in dB. Length must match available bands (e.g. 10).
    /// </summary>
    public float[] Bands { get; set; } = new float[10];
}

public class CompressorPreset
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public float Threshold { get; set; } // dB
    public float Ratio { get; set; }     // :1
    public float AttackMs { get; set; }  // ms
    public float ReleaseMs { get; set; } // ms
    public float MakeupGain { get; set; } // dB
}

/// <summary>
/// Container for the saved presets, grouped by kind.
/// </summary>
public class PresetStore
{
    public List<EqPreset> EqPresets { get; set; } = new();
    public List<CompressorPreset> CompressorPresets { get; set; } = new();
}
