using OBMENIA.Api.Contracts;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Utils;

namespace OBMENIA.Api.Services.Discovery;

/// <summary>
/// Builds the discovery document: minted instance id, friendly name, assembly version, the
/// <i>configured</i> API port, and whether auth currently gates the API. Pure projection of the
/// settings document plus the version string, so the mobile app gets the same document from every
/// discovery path.
/// </summary>
public sealed class DiscoveryInfoProvider(AppSettings settings, string version)
{
    /// <summary>
    /// The document is rebuilt from settings on every call, so the UDP and mDNS paths always agree.
    /// </summary>
    public DiscoveryInfoResponse Build() => new()
    {
        InstanceId = settings.InstanceId ?? string.Empty,
        InstanceName = InstanceIdentity.ResolveName(settings),
        Version = version,
        ApiPort = settings.ApiPort,  // settings, not Configuration["urls"]; restart-consistent + testable
        AuthEnabled = settings.AuthEnabled,
    };
}
