/*
 * Positional record pairing a capture timestamp with a list of output-device probe entries.
 */
using System.ComponentModel.DataAnnotations;

namespace OBMENIA.Api.Contracts;

public sealed record DeviceProbeResponse(
    DateTime CapturedAtUtc,
    List<OutputDeviceProbeDto> Devices);
