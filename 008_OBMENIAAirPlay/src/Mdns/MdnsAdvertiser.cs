using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

#pragma warning disable CA1416, SYSLIB1054

namespace OBMENIA.AirPlay.Mdns;

/// <summary>
/// DNS-SD advertiser over the Win32 <c>DnsServiceRegister</c> / <c>DnsServiceDeRegister</c> API.
/// Publishes <c>instance.serviceType.local</c> (RAOP by default) on the local host name and
/// withdraws it on deregistration or disposal, freeing the native request once the OS is done
/// with it.
/// </summary>
public sealed partial class MdnsAdvertiser(ILogger logger, string serviceType = "_raop._tcp") : IMdnsAdvertiser, IAsyncDisposable
{
    readonly Lock _gate = new();

    unsafe DnsSdInterop.DNS_SERVICE_INSTANCE* _instance;

    readonly List<nint> _strings = [];

    unsafe char** _keys;

    unsafe char** _values;

    bool _registered;

    bool _disposed;

    sealed class Ctx
    {
        public required MdnsAdvertiser Owner { get; init; }

        public readonly TaskCompletionSource<uint> Tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// DNS-SD keeps the request and completion callback alive until the final callback fires,
    /// including for deregistration. When one completes, either finish a deferred free or publish
    /// the result to a caller that may have timed out waiting for it.
    /// </summary>
    [UnmanagedCallersOnly]
    static unsafe void OnComplete(uint status, void* context, DnsSdInterop.DNS_SERVICE_INSTANCE* instance)
    {
        try
        {
            if (context is null)
            {
                return;
            }

            // Each handle is freed exactly once here, so a context is good for one callback only.
            var handle = GCHandle.FromIntPtr((IntPtr)context);
            try
            {
                if (handle.Target is not Ctx ctx)
                {
                    return;
                }

                var owner = ctx.Owner;
                // The owner's gate is taken on the native callback thread; callers never hold it
                // while waiting on Tcs, so this cannot deadlock.
                using (owner._gate.EnterScope())
                {
                    owner._nativeOpOutstanding = false;
                    if (owner._cleanupPending)
                    {
                        owner._cleanupPending = false;
                        owner.Cleanup();
                    }
                }

                // Set outside the gate, and continuations run asynchronously, so waiters never run
                // on the native thread.
                ctx.Tcs.TrySetResult(status);
            }
            finally
            {
                handle.Free();
            }
        }
        catch
        {
            // Never let a managed exception unwind into native DNS-SD.
        }
    }

    bool _nativeOpOutstanding; // a DnsServiceRegister/DeRegister callback is still pending

    bool _cleanupPending;      // DeregisterAsync timed out; defer Cleanup to the callback

    public async Task RegisterAsync(string instanceName, int port,
        IReadOnlyList<KeyValuePair<string, string>> txt, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var serviceName = $"{instanceName}.{serviceType}.local";
        var hostName = Dns.GetHostName() + ".local";

        var ctx = new Ctx { Owner = this };

        uint r;
        using (_gate.EnterScope())
        {
            if (_registered)
            {
                throw new InvalidOperationException("already registered");
            }

            // A throw while building or publishing the request must not strand native memory,
            // so a failed attempt is cleaned up before rethrowing.
            try
            {
                r = BeginRegister(serviceName, hostName, port, txt, ctx);
            }
            catch
            {
                Cleanup();
                throw;
            }

            // Both pending and immediate success count as accepted; any other status frees the
            // native memory at once.
            if (r is not DnsSdInterop.DNS_REQUEST_PENDING and not DnsSdInterop.ERROR_SUCCESS)
            {
                Cleanup();

                throw new InvalidOperationException($"DNS-SD register failed (0x{r:X})");
            }

            _registered = true;
            _nativeOpOutstanding = true; // until OnComplete
        }

        uint status;

        try
        {
            status = await ctx.Tcs.Task.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            // The OS still holds the request and its context handle until the callback fires,
            // so nothing is freed here.
            logger.LogWarning(ex, "DNS-SD register for {Service} did not complete in time; leaving it pending for later deregistration", serviceName);
            throw;
        }

        if (status != DnsSdInterop.ERROR_SUCCESS)
        {
            using (_gate.EnterScope())
            {
                // Cleared under the gate so that a later deregister does not call into the OS for
                // a failed registration.
                _registered = false;
                Cleanup();
            }

            throw new InvalidOperationException($"DNS-SD register failed (0x{status:X})");
        }

        logger.LogInformation("Advertised {Service} on port {Port}", serviceName, port);
    }

    public async Task DeregisterAsync()
    {
        Ctx ctx;
        uint r;
        using (_gate.EnterScope())
        {
            if (!_registered)
            {
                // A registration may have timed out while its callback is still outstanding:
                // leave the free to that callback.
                if (_nativeOpOutstanding)
                {
                    _cleanupPending = true;
                    return;
                }

                Cleanup();
                return;
            }

            _registered = false;

            ctx = new Ctx { Owner = this };

            r = BeginDeregister(ctx);
            // On other statuses the callback will not fire, so the request is freed below instead.
            if (r is DnsSdInterop.DNS_REQUEST_PENDING or DnsSdInterop.ERROR_SUCCESS)
            {
                _nativeOpOutstanding = true; // until OnComplete
            }
        }

        try
        {
            if (r == DnsSdInterop.DNS_REQUEST_PENDING)
            {
                await ctx.Tcs.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
        }
        catch (TimeoutException ex)
        {
            // OnComplete may still fire with this ctx handle: defer Cleanup to it.
            using (_gate.EnterScope())
            {
                _cleanupPending = true;
            }

            logger.LogDebug(ex, "DNS-SD deregister did not complete in time; deferring cleanup to its callback");
            return;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "DNS-SD deregister did not complete cleanly");
        }

        using (_gate.EnterScope())
        {
            Cleanup();
        }
    }

    unsafe uint BeginDeregister(Ctx ctx)
    {
        var handle = GCHandle.Alloc(ctx);

        // A new handle for each operation, because OnComplete freed the handle used by the
        // registration.
        _request->pQueryContext = (void*)GCHandle.ToIntPtr(handle);

        return DnsSdInterop.DnsServiceDeRegister(_request, null);
    }

    unsafe void Cleanup()
    {
        if (_instance is not null)
        {
            DnsSdInterop.DnsServiceFreeInstance(_instance);
            _instance = null;
        }

        if (_request is not null)
        {
            // Request was NativeMemory.Alloc'd – Free, NOT AllocHGlobal's FreeHGlobal.
            NativeMemory.Free(_request);
            _request = null;
        }

        foreach (var p in _strings)
        {
            Marshal.FreeHGlobal(p);
        }

        _strings.Clear();

        if (_keys is not null) { NativeMemory.Free(_keys); _keys = null; }

        if (_values is not null) { NativeMemory.Free(_values); _values = null; }
    }

    public async ValueTask DisposeAsync()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Dispose is idempotent through _disposed; the deregister runs outside the gate because it
        // awaits.
        await DeregisterAsync().ConfigureAwait(false);
    }
}
