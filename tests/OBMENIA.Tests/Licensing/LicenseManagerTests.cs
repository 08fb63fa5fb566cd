using System.Text.Json;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Models;
using OBMENIA.Stubs.LicenseServer;

namespace OBMENIA.Tests.Licensing;

public class LicenseManagerTests : IAsyncLifetime
{
    private LicenseServerStub _server = null!;
    private readonly MemoryLicenseStore _store = new();

    public async Task InitializeAsync() => _server = await LicenseServerStub.StartAsync();
    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task No_stored_licence_is_status_None_and_not_operational()
    {
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);

        var result = await manager.CheckLicenseAsync();

        Assert.Equal(LicenseStatus.None, result.Status);
        Assert.False(LicenseFeatures.IsOperational(manager));
        Assert.False(manager.IsEnabled(LicenseFeature.Mcp));
    }

    [Fact]
    public async Task Activation_is_refused_with_the_servers_message()
    {
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);

        var result = await manager.ActivateAsync("ANY-KEY");

        Assert.Equal(LicenseStatus.None, result.Status);
        Assert.Equal(LicenseServerStub.RefusalMessage, result.Message);
        Assert.Null(manager.CurrentStatus);
        Assert.Null(_store.Jwt);
    }

    [Fact]
    public async Task Trial_is_refused_by_the_server_and_not_asked_for_twice()
    {
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);

        var refused = await manager.StartTrialAsync();
        Assert.Equal(LicenseServerStub.RefusalMessage, refused.Message);
        Assert.False(_store.TrialUsed);

        _store.TrialUsed = true;
        Assert.Equal(LicenseStatus.TrialExpired, (await manager.StartTrialAsync()).Status);
    }

    [Fact]
    public async Task Stored_licence_is_revalidated_after_an_upgrade_and_the_refusal_stands()
    {
        _store.Jwt = LicenseTestKit.Token();
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);

        var result = await manager.CheckLicenseAsync();

        Assert.Equal(LicenseStatus.None, result.Status);
        Assert.Equal(LicenseServerStub.RefusalMessage, result.Message);
    }

    [Fact]
    public async Task Clock_set_back_marks_the_licence_for_validation()
    {
        _store.Jwt = LicenseTestKit.Token();
        _store.ValidatedVersion = LicenseTestKit.AppVersion;
        _store.LastSeenUtc = DateTime.UtcNow.AddDays(3);
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);

        var result = await manager.CheckLicenseAsync();

        Assert.Equal(LicenseStatus.NeedsValidation, result.Status);
        Assert.Contains("clock", result.Message);
        Assert.False(LicenseFeatures.IsOperational(manager));
    }

    [Fact]
    public void Offline_request_names_the_key_and_this_computer()
    {
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);

        using var request = JsonDocument.Parse(manager.GenerateOfflineRequest(" KEY-1 "));

        Assert.Equal("KEY-1", request.RootElement.GetProperty("key_string").GetString());
        Assert.Equal(LicenseTestKit.ComputerId, request.RootElement.GetProperty("computer_id").GetString());
        Assert.Equal(LicenseTestKit.AppVersion, request.RootElement.GetProperty("app_version").GetString());
    }

    [Fact]
    public async Task Offline_licence_load_and_deactivation_change_the_status_and_say_so()
    {
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);
        var changes = new List<(LicenseStatus? Previous, LicenseStatus Current)>();
        manager.StatusChanged += (previous, current) => changes.Add((previous?.Status, current.Status));

        var loaded = await manager.LoadOfflineLicenseAsync(LicenseTestKit.LicFile(LicenseTestKit.Token()));
        Assert.Equal(LicenseStatus.Valid, loaded.Status);
        Assert.True(manager.IsEnabled(LicenseFeature.Mcp));
        Assert.Equal(4, manager.MaxZones());

        Assert.True(await manager.DeactivateAsync());
        Assert.Null(_store.Jwt);
        Assert.Equal(new (LicenseStatus?, LicenseStatus)[] { (null, LicenseStatus.Valid), (LicenseStatus.Valid, LicenseStatus.None) }, changes);
    }

    [Fact]
    public async Task Lic_file_for_another_computer_or_with_an_unknown_format_is_refused()
    {
        var manager = LicenseTestKit.Manager(_server.BaseUrl, _store);
        var otherComputer = LicenseTestKit.LicFile(LicenseTestKit.Token(computerId: "999999999999999"));
        var notBase64 = "not a licence file";

        Assert.NotEqual(LicenseStatus.Valid, (await manager.LoadOfflineLicenseAsync(otherComputer)).Status);
        Assert.NotEqual(LicenseStatus.Valid, (await manager.LoadOfflineLicenseAsync(notBase64)).Status);
        Assert.Null(manager.CurrentStatus);
        Assert.Null(_store.Jwt);
    }
}
