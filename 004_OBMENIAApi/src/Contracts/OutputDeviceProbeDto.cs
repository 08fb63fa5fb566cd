using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Contracts;

/// <summary>One probed output device: the fields of MatrixRouter.OutputDeviceProbe, in its order.</summary>
public sealed record OutputDeviceProbeDto(
    Guid DeviceId, string DeviceName,
    [property: JsonConverter(typeof(JsonStringEnumConverter<DeviceType>))] DeviceType DeviceType, int NativeDeviceId,
    int ChannelCount, int EngineSampleRate,
    bool? WasapiIsStarted, bool? WasapiIsEnabled, bool? WasapiIsInitialized,
    bool? WasapiIsDefault, bool? WasapiIsLoopback,
    int? WasapiMixFreq, int? WasapiMixChans, float? WasapiBufferLength,
    long? WasapiCallbackAgeMs,
    bool? AsioInfoOk, int? AsioInputChannelCount, int? AsioOutputChannelCount,
    int? AsioBufferGranularity, int? AsioMinBufferLength, int? AsioMaxBufferLength,
    int? AsioPreferredBufferLength,
    double? AsioRate, double? AsioCpuPercent,
    int[]? AsioActiveOutputChannels, int? BassLastErrorCode,
    string? ProbeError);
