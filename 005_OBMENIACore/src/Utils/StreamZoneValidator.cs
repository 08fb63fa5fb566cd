/*
 * Checks a stream zone's settings against fixed limits and against the other zone definitions, and
 * also suggests a free server port. Validate throws InvalidOperationException naming the zone at
 * the first rule broken. It requires StreamSettings, a bitrate of 32–320 kbps, and at least one of
 * the built-in server or the cast target; each enabled side then has its own port and address
 * checks. SuggestPort treats the server port of every stream zone that has settings as taken, even
 * when that zone's server is disabled.
 */
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Utils;

public static class StreamZoneValidator
{
    /// <summary>
    /// Server ports start above the well-known range of 0–1023, while cast ports may be anything
    /// from 1 up.
    /// </summary>
    public const int MinPort = 1024;
    public const int MaxPort = 65535;
    public const int MinBitrateKbps = 32;
    public const int MaxBitrateKbps = 320;
    public const int DefaultPortRangeStart = 8600;

    public static void Validate(
        ZoneDefinition definition,
        IReadOnlyList<ZoneDefinition> allDefinitions)
    {
        var settings = definition.StreamSettings
            ?? throw new InvalidOperationException($"Stream zone '{definition.Name}': stream settings are required.");

        if (settings.BitrateKbps < MinBitrateKbps || settings.BitrateKbps > MaxBitrateKbps)
        {
            throw new InvalidOperationException($"Stream zone '{definition.Name}': bitrate must be {MinBitrateKbps}-{MaxBitrateKbps} kbps.");
        }

        if (!settings.ServerEnabled && !settings.CastEnabled)
        {
            throw new InvalidOperationException($"Stream zone '{definition.Name}': enable the built-in server, the cast target, or both.");
        }

        if (settings.ServerEnabled)
        {
            if (settings.ServerPort is < MinPort or > MaxPort)
            {
                throw new InvalidOperationException($"Stream zone '{definition.Name}': server port must be {MinPort}-{MaxPort}.");
            }

            // The zone is excluded by Id, so validating a zone against a list that already
            // contains it does not report a clash with itself; only other stream zones with their
            // server enabled count.
            var portConflict = allDefinitions.FirstOrDefault(d =>
                d.Id != definition.Id
                && d.Kind == ZoneKind.Stream
                && d.StreamSettings is { ServerEnabled: true } other
                && other.ServerPort == settings.ServerPort);

            if (portConflict is not null)
            {
                throw new InvalidOperationException(
                    $"Stream zone '{definition.Name}': port {settings.ServerPort} is already used by stream zone '{portConflict.Name}'.");
            }
        }

        if (settings.CastEnabled)
        {
            if (string.IsNullOrWhiteSpace(settings.CastUrl))
            {
                throw new InvalidOperationException(
                    $"Stream zone '{definition.Name}': cast server address is required when casting is enabled.");
            }

            // The cast port is checked only when casting is on, so a stale value is accepted while
            // casting is off.
            if (settings.CastPort is < 1 or > MaxPort)
            {
                throw new InvalidOperationException($"Stream zone '{definition.Name}': cast port must be 1-{MaxPort}.");
            }
        }
    }

    public static int SuggestPort(IReadOnlyList<ZoneDefinition> allDefinitions, int start = DefaultPortRangeStart)
    {
        var used = allDefinitions
            .Where(d => d.Kind == ZoneKind.Stream && d.StreamSettings is not null)
            .Select(d => d.StreamSettings!.ServerPort)
            .ToHashSet();

        var candidate = start;
        // The search counts upward from start past taken ports, e.g. with 8600 and 8601 taken and
        // start 8600 it returns 8602.
        while (used.Contains(candidate))
        {
            candidate++;
        }

        return candidate;
    }
}
