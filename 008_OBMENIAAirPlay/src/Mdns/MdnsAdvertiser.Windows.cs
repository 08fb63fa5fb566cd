/*
 * Registers a DNS-SD service through the Windows DNS API. BeginRegister copies the TXT pairs into
 * unmanaged UTF-16 strings and has DnsServiceConstructInstance build the instance. It then fills a
 * zeroed register request with that instance, the OnComplete callback and a GCHandle to the
 * context, and submits it. A result other than pending is handed to the context's completion
 * source at once.
 */
using System.Runtime.InteropServices;

namespace OBMENIA.AirPlay.Mdns;

/// <summary>The registration half: builds the native service instance and request and submits it.</summary>
public sealed partial class MdnsAdvertiser
{
    unsafe DnsSdInterop.DNS_SERVICE_REGISTER_REQUEST* _request;

    /// <summary>
    /// Caller holds the gate. Every native string and array is recorded in the fields that
    /// Cleanup frees, so a failure part-way leaves nothing behind.
    /// </summary>
    unsafe uint BeginRegister(string serviceName, string hostName, int port,
        IReadOnlyList<KeyValuePair<string, string>> txt, Ctx ctx)
    {
        // Zeroed, so slots not filled yet are null pointers.
        _keys = (char**)NativeMemory.AllocZeroed((nuint)txt.Count, (nuint)sizeof(char*));
        _values = (char**)NativeMemory.AllocZeroed((nuint)txt.Count, (nuint)sizeof(char*));
        for (var i = 0; i < txt.Count; i++)
        {
            _keys[i] = (char*)NativeString(txt[i].Key);
            _values[i] = (char*)NativeString(txt[i].Value);
        }

        // The two zeros are priority and weight; the two nulls leave the IPv4 and IPv6 addresses
        // unset.
        _instance = DnsSdInterop.DnsServiceConstructInstance(serviceName, hostName, null, null,
            (ushort)port, 0, 0, (uint)txt.Count, _keys, _values);
        if (_instance is null)
        {
            throw new InvalidOperationException($"DNS-SD could not build the instance for {serviceName}");
        }

        _request = (DnsSdInterop.DNS_SERVICE_REGISTER_REQUEST*)NativeMemory.AllocZeroed(
            (nuint)sizeof(DnsSdInterop.DNS_SERVICE_REGISTER_REQUEST));
        _request->Version = DnsSdInterop.DNS_QUERY_REQUEST_VERSION1;
        _request->pServiceInstance = _instance;
        // Taking this address requires OnComplete to be a static UnmanagedCallersOnly method.
        _request->pRegisterCompletionCallback = &OnComplete;

        // The handle keeps ctx alive while native code holds it as an opaque context pointer.
        var handle = GCHandle.Alloc(ctx);
        _request->pQueryContext = (void*)GCHandle.ToIntPtr(handle);

        var r = DnsSdInterop.DnsServiceRegister(_request, null);
        // Only a pending request calls back, and the callback frees the handle.
        if (r != DnsSdInterop.DNS_REQUEST_PENDING)
        {
            handle.Free();
            ctx.Tcs.TrySetResult(r);
        }

        return r;
    }

    /// <summary>
    /// Records each pointer in _strings before returning it, so it is freed with the rest.
    /// </summary>
    nint NativeString(string value)
    {
        var p = Marshal.StringToHGlobalUni(value);
        _strings.Add(p);
        return p;
    }
}

static partial class DnsSdInterop
{
    [LibraryImport("dnsapi.dll")]
    public static unsafe partial uint DnsServiceRegister(DNS_SERVICE_REGISTER_REQUEST* pRequest, void* pCancel);

    [LibraryImport("dnsapi.dll")]
    public static unsafe partial uint DnsServiceDeRegister(DNS_SERVICE_REGISTER_REQUEST* pRequest, void* pCancel);

    public unsafe struct DNS_SERVICE_REGISTER_REQUEST
    {
        public uint Version;

        public uint InterfaceIndex;

        public DNS_SERVICE_INSTANCE* pServiceInstance;

        public delegate* unmanaged<uint, void*, DNS_SERVICE_INSTANCE*, void> pRegisterCompletionCallback;

        public void* pQueryContext;

        public nint hCredentials;

        public int unicastEnabled;
    }
}
