/*
 * Unit checks of core rules that need no audio engine or host. They cover volume scale
 * conversions, stream zone validation, parsing of air-alert trigger configs, instance identity and
 * JSON round trips through ObmeniaJsonContext. Each test builds its own objects, so the tests
 * share no state.
 */
using System.Text.Json;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Serialization;
using OBMENIA.Core.Utils;

namespace OBMENIA.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void Volume_log_scale_round_trips_and_zero_is_silence()
    {
        // On the logarithmic scale, 0 has to map to exactly 0, which is silence, not just a very
        // small gain.
        Assert.Equal(0f, VolumeHelper.ToLinear(0f, VolumeScale.Logarithmic));
        // The top of the scale maps to full gain, compared to 3 decimal places.
        Assert.Equal(1f, VolumeHelper.ToLinear(1f, VolumeScale.Logarithmic), 3);
        var linear = VolumeHelper.ToLinear(0.5f, VolumeScale.Logarithmic);
        // The slider midpoint has to give a linear gain below 0.5 but not near zero. A log scale
        // puts its middle well under half the gain.
        Assert.InRange(linear, 0.01f, 0.5f);
        // FromLinear has to undo ToLinear: 0.5 goes to linear and back to 0.5, within 3 decimals.
        Assert.Equal(0.5f, VolumeHelper.FromLinear(linear, VolumeScale.Logarithmic), 3);
        // A fader at -60 dB sits at the bottom of the slider.
        Assert.Equal(0f, VolumeHelper.FaderDecibelsToSlider(-60f));
        // Far below any usable level, -120 dB gives a linear gain of exactly 0.
        Assert.Equal(0f, VolumeHelper.FromDecibels(-120f, VolumeScale.Linear));
    }

    /// <summary>
    /// Builds a stereo stream zone on channel 0 at the given port and 128 kbps, so each test below
    /// changes only the setting it checks.
    /// </summary>
    private static ZoneDefinition StreamZone(string name, int port) => new(Guid.NewGuid(), name, "stream", 0, true)
    {
        Kind = ZoneKind.Stream,
        StreamSettings = new StreamZoneSettings { ServerPort = port, BitrateKbps = 128 },
    };

    [Fact]
    public void Stream_zone_validation_reports_port_clash_bitrate_and_missing_cast_url()
    {
        var a = StreamZone("A", 8600);
        var b = StreamZone("B", 8600);
        var all = new List<ZoneDefinition> { a, b };

        // Zone C is not in the list and uses a free port, so validation must pass without
        // throwing.
        StreamZoneValidator.Validate(StreamZone("C", 8700), all);
        // Zone B shares port 8600 with zone A, and the message has to name the zone that already
        // holds the port.
        var clash = Assert.Throws<InvalidOperationException>(() => StreamZoneValidator.Validate(b, all));
        Assert.Contains("already used by stream zone 'A'", clash.Message);

        // Moving B to 8601 clears the port clash, so the failure that follows can only come from
        // the 16 kbps bitrate.
        b.StreamSettings!.ServerPort = 8601;
        b.StreamSettings.BitrateKbps = 16;
        Assert.Throws<InvalidOperationException>(() => StreamZoneValidator.Validate(b, all));

        b.StreamSettings.BitrateKbps = 128;
        // Once casting is enabled, a missing cast server address is the only remaining fault, and
        // the message says so.
        b.StreamSettings.CastEnabled = true;
        Assert.Contains("cast server address", Assert.Throws<InvalidOperationException>(() => StreamZoneValidator.Validate(b, all)).Message);
        // With 8600 and 8601 taken by A and B, the suggested port is 8602.
        Assert.Equal(8602, StreamZoneValidator.SuggestPort(all));
    }

    [Fact]
    public void Air_alert_config_round_trips_and_rejects_bad_input()
    {
        // The region list holds " 31 " with spaces, a plain "31" and "14". This tests trimming and
        // duplicates in one input.
        var json = """{"regionIds":[" 31 ","31","14"],"alertTypes":["AIR"],"becomes":"Red","debounceSeconds":30,"fireOnStartup":true}""";

        Assert.True(AirAlertTriggerConfig.TryParse(json, out var config, out var error));
        Assert.Null(error);
        // " 31 " is trimmed and then merged with "31", keeping first-seen order, which leaves
        // ["31", "14"].
        Assert.Equal(["31", "14"], config!.RegionIds);
        Assert.Equal(AirAlertBecomes.Red, config.Becomes);
        // ToJson output has to parse again and serialize to the same text, so the format is stable
        // over a round trip.
        Assert.True(AirAlertTriggerConfig.TryParse(config.ToJson(), out var again, out _));
        Assert.Equal(config.ToJson(), again!.ToJson());

        // An empty string, malformed JSON and a config with no regions are each rejected through
        // the false return, not by throwing.
        Assert.False(AirAlertTriggerConfig.TryParse("", out _, out error));
        Assert.False(AirAlertTriggerConfig.TryParse("{not json", out _, out error));
        Assert.False(AirAlertTriggerConfig.TryParse("""{"regionIds":[],"alertTypes":[],"becomes":"Red","debounceSeconds":0,"fireOnStartup":false}""", out _, out error));
        // For the config without regions, the error names the region rule.
        Assert.Contains("region", error);
    }

    [Fact]
    public void Instance_identity_keeps_a_valid_id_and_checks_names()
    {
        var settings = new AppSettings();
        // The first call returns true because it assigns a new id. The second returns false and
        // leaves that id unchanged.
        Assert.True(InstanceIdentity.EnsureInstanceId(settings));
        var id = settings.InstanceId;
        Assert.False(InstanceIdentity.EnsureInstanceId(settings));
        Assert.Equal(id, settings.InstanceId);

        // With no name set, the resolved name is the machine name.
        Assert.Equal(Environment.MachineName, InstanceIdentity.ResolveName(settings));
        settings.InstanceName = "  Hall  ";
        // A set name is trimmed before use.
        Assert.Equal("Hall", InstanceIdentity.ResolveName(settings));
        // A name containing a dot gets an error message back. An empty name gets null and is
        // allowed, since it falls back to the machine name.
        Assert.NotNull(InstanceIdentity.ValidateName("a.b"));
        Assert.Null(InstanceIdentity.ValidateName(""));
    }

    [Fact]
    public void Workspace_and_settings_round_trip_through_the_json_context()
    {
        var device = new Device(Guid.NewGuid(), "Speakers", 1, 2, 48000) { DeviceType = DeviceType.Wasapi };
        var workspace = new Workspace
        {
            Name = "Shop",
            Devices = [device],
            ZoneDefinitions = [new ZoneDefinition(Guid.NewGuid(), "Bar", "Speakers|Wasapi", 0, true) { Volume = new Level(0.5f) }],
            Jingles = [new Jingle { Name = "Ding", FilePath = "ding.wav", LastTargetType = JingleTargetType.Zones }],
        };

        // Serializing and parsing through the generated Workspace type info proves the context
        // covers devices, zone levels and jingle enums.
        var back = JsonSerializer.Deserialize(JsonSerializer.Serialize(workspace, ObmeniaJsonContext.Default.Workspace), ObmeniaJsonContext.Default.Workspace)!;
        Assert.Equal(device.Id, back.Devices[0].Id);
        Assert.Equal(DeviceType.Wasapi, back.Devices[0].DeviceType);
        Assert.Equal(0.5f, back.ZoneDefinitions![0].Volume.Value);
        Assert.Equal(JingleTargetType.Zones, back.Jingles[0].LastTargetType);

        // AppSettings gets its own round trip, covering an int, a string list and a double.
        var settings = new AppSettings { ApiPort = 6001, ExcludedOutputDevices = ["X"], VenueLatitude = 50.4 };
        var settingsBack = JsonSerializer.Deserialize(JsonSerializer.Serialize(settings, ObmeniaJsonContext.Default.AppSettings), ObmeniaJsonContext.Default.AppSettings)!;
        Assert.Equal((6001, "X", 50.4), (settingsBack.ApiPort, settingsBack.ExcludedOutputDevices[0], settingsBack.VenueLatitude));
    }
}
