/*
 * Calls three background services of the running app directly, not through HTTP: the UDP discovery
 * beacon, the folder-scan coordinator with its endpoints, and the reassigner that moves zones off
 * devices that are gone. Each test gets its services from the shared ApiApp, so anything it adds
 * (folders, zones) is removed in a finally block. Results that arrive asynchronously are read
 * through the app's event publisher or a UDP receive with a timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Endpoints;
using OBMENIA.Api.Services;
using OBMENIA.Api.Services.Discovery;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Tests.Api;

/// <summary>Discovery beacon, library scans and zone re-pointing, on the services of the running app.</summary>
[Collection(nameof(ApiApp))]
public sealed class ApiServicesTests(ApiApp app)
{
    [Fact]
    public async Task Discovery_beacon_answers_a_discover_datagram_and_ignores_other_bytes()
    {
        // The test waits for Started and then reads LocalPort, rather than using the configured
        // value, to learn where the beacon is listening.
        var beacon = new DiscoveryBeaconService(new DiscoveryBeaconOptions(0, true),
            app.Services.GetRequiredService<DiscoveryInfoProvider>(), TimeProvider.System, NullLogger<DiscoveryBeaconService>.Instance);
        await beacon.StartAsync(CancellationToken.None);
        await beacon.Started;
        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var target = new IPEndPoint(IPAddress.Loopback, beacon.LocalPort);
            // "hello" is sent first, so any reply to it would be queued ahead of the discover
            // reply.
            await udp.SendAsync("hello"u8.ToArray(), target);
            await udp.SendAsync("OBMENIA_DISCOVER"u8.ToArray(), target);

            // The first datagram received must parse as JSON and carry this app's instance id. A 5
            // s wait bounds the test if nothing arrives.
            var reply = JsonDocument.Parse((await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer).RootElement;
            var second = udp.ReceiveAsync();

            Assert.Equal(app.Services.GetRequiredService<AppSettings>().InstanceId, reply.GetProperty("instanceId").GetString());
            // No second datagram may arrive within 500 ms, which shows that the "hello" bytes got
            // no answer.
            Assert.NotSame(second, await Task.WhenAny(second, Task.Delay(500)));
        }
        finally
        {
            await beacon.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task A_scan_started_on_a_folder_is_listed_and_can_be_cancelled()
    {
        var dir = Directory.CreateTempSubdirectory("obmenia-scan-");
        // 400 one-byte files give the scan enough work that it is still running when the test
        // lists and cancels it.
        for (var i = 0; i < 400; i++) File.WriteAllBytes(Path.Combine(dir.FullName, $"track{i}.mp3"), [0]);
        var library = app.Services.GetRequiredService<IMediaLibrary>();
        var coordinator = app.Services.GetRequiredService<LibraryScanCoordinator>();
        var folder = (await library.AddFolderAsync(dir.FullName, recursive: false, watchEnabled: false)).Folder!;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The test subscribes and asks for the first item before starting the scan, so the
        // completion event cannot be missed. The 30 s token limits how long it waits.
        var completions = app.Services.GetRequiredService<IEventPublisher>().SubscribeAsync<LibraryScanCompletedEvent>(stop.Token).GetAsyncEnumerator();
        var nextCompletion = completions.MoveNextAsync();
        try
        {
            var started = (Accepted<ScanResponse>)(await ScanEndpoints.StartScan(new StartScanRequest { FolderId = folder.Id }, library, coordinator, Admin())).Result;
            var listed = (Ok<ScanResponse[]>)ScanEndpoints.ListScans(coordinator, Admin()).Result;
            var cancel = ScanEndpoints.CancelScan(started.Value!.ScanId, coordinator, Admin()).Result;
            while (await nextCompletion && completions.Current.ScanId != started.Value.ScanId) nextCompletion = completions.MoveNextAsync();

            Assert.Contains(listed.Value!, s => s.ScanId == started.Value.ScanId && s.FolderPath == dir.FullName);
            Assert.IsType<NoContent>(cancel);
            Assert.True(completions.Current.Cancelled);
            // Once the scan has completed, the coordinator no longer knows its id, so a second
            // cancel returns NotFound.
            Assert.IsType<NotFound>(ScanEndpoints.CancelScan(started.Value.ScanId, coordinator, Admin()).Result);
        }
        finally
        {
            await completions.DisposeAsync();
            await library.RemoveFolderAsync(folder.Id);
            dir.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Two zones point at a device key that does not exist. "Too high" has its fourth argument set
    /// to the present device's channel count, and the test expects it to be skipped while "Fits",
    /// at 0, is moved.
    /// </summary>
    [Fact]
    public async Task Reassigner_moves_zones_of_an_offline_device_to_a_present_one()
    {
        var zones = app.Services.GetRequiredService<IZoneManager>();
        zones.SetZoneLimit(() => 0);
        var present = (await app.Services.GetRequiredService<IAudioEngine>().GetDevicesAsync()).First(d => d.ChannelCount > 0);
        var gone = "Gone " + Guid.NewGuid().ToString("N")[..6];
        var fits = new ZoneDefinition(Guid.NewGuid(), "Fits", gone, 0, false);
        var tooHigh = new ZoneDefinition(Guid.NewGuid(), "Too high", gone, present.ChannelCount, false);
        await zones.CreateAsync(fits);
        await zones.CreateAsync(tooHigh);
        var reassigner = app.Services.GetRequiredService<ZoneDeviceReassigner>();
        try
        {
            var offline = await reassigner.GetOfflineDevicesAsync();
            // The startup list can be consumed only once; the second call returns an empty list.
            var startup = await reassigner.ConsumeStartupOfflineDevicesAsync();
            var startupAgain = await reassigner.ConsumeStartupOfflineDevicesAsync();
            var result = await reassigner.ReassignAsync(gone, present.Id);

            Assert.Equal(2, offline.Single(g => g.DeviceKey == gone).Zones.Count);
            Assert.Contains(startup, g => g.DeviceKey == gone);
            Assert.Empty(startupAgain);
            Assert.Equal(["Fits"], result.Moved);
            Assert.Equal("Too high", Assert.Single(result.Skipped).Name);
            // After a move, the zone's DeviceKey holds the target device's Name, not its Id.
            Assert.Equal(present.Name, (await zones.GetDefinitionsAsync()).Single(d => d.Id == fits.Id).DeviceKey);
            await Assert.ThrowsAsync<InvalidOperationException>(() => reassigner.ReassignAsync(gone, Guid.NewGuid()));
        }
        finally
        {
            await zones.DeleteManyAsync([fits.Id, tooHigh.Id]);
        }
    }

    /// <summary>
    /// Builds an admin context with unrestricted scope, so the endpoint methods can be called
    /// directly without going through authentication.
    /// </summary>
    private static AuthContext Admin()
    {
        var auth = new AuthContext();
        auth.SignIn(false, Guid.Empty, "admin", UserRole.Admin, null, [], ResourceScope.Unrestricted);
        return auth;
    }
}
