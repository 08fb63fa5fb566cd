using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OBMENIA.AirPlay.Mdns;
using OBMENIA.Api.Contracts;

namespace OBMENIA.Api.Services.Discovery;

/// <summary>
/// Advertises this instance as <see cref="ServiceType"/> over mDNS so a phone can find it without UDP
/// broadcast and without the user knowing an IP. The instance name is the friendly name and the TXT
/// record carries <c>id</c>, the version, the auth flag and the API port.
/// </summary>
public sealed class DiscoveryMdnsService(
    bool enabled,
    Func<IMdnsAdvertiser> advertiserFactory,
    DiscoveryInfoProvider info,
    ILogger<DiscoveryMdnsService> logger) : BackgroundService
{
    public const string ServiceType = "_obmenia._tcp";

    // Signalled after a changed ExposeToLocalNetwork/ApiPort/InstanceName setting is written.
    // BackgroundService gets no configuration notifications, so without this the
    // advertisement says the old port and auth flag until an API restart.
    private readonly SemaphoreSlim _refresh = new(0, 1);
    private IMdnsAdvertiser? _current;

    public void RequestRefresh()
    {
        // With a maximum count of 1, any number of refresh requests made while one is still
        // pending fold into a single refresh. A request that arrives after shutdown, when the
        // semaphore is already disposed, is ignored.
        try { if (_refresh.CurrentCount == 0) _refresh.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!enabled)
        {
            logger.LogInformation("mDNS discovery advertisement disabled (ExposeToLocalNetwork is off)");
            return;
        }

        try
        {
            // Each pass registers from the current settings, waits for a refresh signal, then
            // deregisters. The old advertisement is only removed once a new one has been asked
            // for.
            while (!stoppingToken.IsCancellationRequested)
            {
                await RegisterCurrentAsync(stoppingToken).ConfigureAwait(false);

                try { await _refresh.WaitAsync(stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }

                await DeregisterCurrentAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit path, so a live advertisement is withdrawn when the service
            // stops.
            await DeregisterCurrentAsync().ConfigureAwait(false);
        }
    }

    private async Task RegisterCurrentAsync(CancellationToken ct)
    {
        DiscoveryInfoResponse doc = info.Build();
        // A new advertiser is made for each registration, and each one is disposed exactly once,
        // either here on failure or in DeregisterCurrentAsync.
        IMdnsAdvertiser adv = advertiserFactory();
        try
        {
            await adv.RegisterAsync(
                doc.InstanceName,
                doc.ApiPort,
                ObmeniaTxtRecord.Build(doc.InstanceId, doc.Version, doc.AuthEnabled, doc.ApiPort),
                ct).ConfigureAwait(false);
            // _current is set only after RegisterAsync succeeds, so deregistration never runs
            // against an advertiser that never registered.
            _current = adv;
            logger.LogInformation("Advertising {Name}.{Type}.local on port {Port}",
                doc.InstanceName, ServiceType, doc.ApiPort);
        }
        catch (OperationCanceledException)
        {
            await adv.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "mDNS registration of {Name}.{Type}.local failed; mobile discovery via mDNS is unavailable until the next refresh", doc.InstanceName, ServiceType);
            // On failure _current stays null and the loop still waits for the next refresh, which
            // is the next chance to register.
            await adv.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task DeregisterCurrentAsync()
    {
        // The exchange hands the advertiser to exactly one caller, so a second deregistration call
        // does nothing.
        IMdnsAdvertiser? adv = Interlocked.Exchange(ref _current, null);
        if (adv is null) return;
        try { await adv.DeregisterAsync().ConfigureAwait(false); }
        catch (Exception ex) { logger.LogWarning(ex, "mDNS deregistration of {Type} failed", ServiceType); }
        finally { await adv.DisposeAsync().ConfigureAwait(false); }
    }

    public override void Dispose()
    {
        base.Dispose();
        // Disposing the semaphore after base.Dispose is why RequestRefresh has to tolerate
        // ObjectDisposedException.
        _refresh.Dispose();
    }
}
