/*
 * Builds a COM object by hand in native memory so that native audio activation can call back into
 * managed code. Each instance allocates a struct that points to one shared vtable and holds a
 * reference count and a GCHandle to the managed instance. ActivateCompleted uses that handle to
 * find the instance and settle the task. The last Release, whether it comes from native code or
 * from Dispose, frees the handle and the struct.
 */
using System.Runtime.InteropServices;

namespace OBMENIA.Audio.Interop;

/// <summary>
/// A COM-callable IActivateAudioInterfaceCompletionHandler (also IAgileObject, which
/// ActivateAudioInterfaceAsync requires) handed to <see cref="ProcessLoopbackInterop.ActivateAudioInterfaceAsync"/>.
/// <see cref="CompletionTask"/> completes with the activated IAudioClient pointer, or faults with
/// the activation's HRESULT. The native object is reference counted; Dispose drops the managed
/// side's reference.
/// </summary>
internal sealed unsafe class ActivateCompletionHandler : IDisposable
{
    private static readonly Guid IID_IUnknown = new("00000000-0000-0000-C000-000000000046");
    private static readonly Guid IID_IAgileObject = new("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90");
    private static readonly Guid IID_IActivateAudioInterfaceCompletionHandler = new("41D949AB-9862-444A-80F6-C261334DA5EB");
    private static readonly nint* VTable = CreateVTable();

    /// <summary>
    /// VTable must stay the first field, since COM callers read the vtable pointer from the
    /// object's first word.
    /// </summary>
    private struct NativeObject
    {
        public nint* VTable;
        public int RefCount;
        public nint Handle;
    }

    /// <summary>
    /// Asynchronous continuations keep awaiting code from running on the native thread inside
    /// ActivateCompleted.
    /// </summary>
    private readonly TaskCompletionSource<nint> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private NativeObject* _native;
    private int _disposed;

    public ActivateCompletionHandler()
    {
        _native = (NativeObject*)NativeMemory.AllocZeroed((nuint)sizeof(NativeObject));
        _native->VTable = VTable;
        _native->RefCount = 1;
        _native->Handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
    }

    /// <summary>The IActivateAudioInterfaceCompletionHandler pointer to pass to native code.</summary>
    public nint NativePointer => (nint)_native;

    public Task<nint> CompletionTask => _completion.Task;

    public void Dispose()
    {
        // The exchange lets only the first Dispose call release, even if Dispose is called twice
        // or from two threads.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            Release(_native);
    }

    private static nint* CreateVTable()
    {
        var vtable = (nint*)NativeMemory.Alloc((nuint)(4 * sizeof(nint)));
        // The slot order must match the interface: the three IUnknown methods first, then
        // ActivateCompleted.
        vtable[0] = (nint)(delegate* unmanaged<NativeObject*, Guid*, nint*, int>)&QueryInterface;
        vtable[1] = (nint)(delegate* unmanaged<NativeObject*, uint>)&AddRef;
        vtable[2] = (nint)(delegate* unmanaged<NativeObject*, uint>)&ReleaseThunk;
        vtable[3] = (nint)(delegate* unmanaged<NativeObject*, nint, int>)&ActivateCompleted;
        return vtable;
    }

    [UnmanagedCallersOnly]
    private static int QueryInterface(NativeObject* self, Guid* iid, nint* result)
    {
        if (*iid == IID_IUnknown || *iid == IID_IAgileObject || *iid == IID_IActivateAudioInterfaceCompletionHandler)
        {
            Interlocked.Increment(ref self->RefCount);
            *result = (nint)self;
            return 0;
        }
        *result = 0;
        return unchecked((int)0x80004002); // E_NOINTERFACE
    }

    [UnmanagedCallersOnly]
    private static uint AddRef(NativeObject* self) => (uint)Interlocked.Increment(ref self->RefCount);

    [UnmanagedCallersOnly]
    private static uint ReleaseThunk(NativeObject* self) => (uint)Release(self);

    private static int Release(NativeObject* self)
    {
        // For example, the count starts at 1, QueryInterface makes it 2, a native Release brings
        // it to 1, and Dispose brings it to 0, which frees the handle and the struct; self is
        // invalid after that.
        int count = Interlocked.Decrement(ref self->RefCount);
        if (count == 0)
        {
            GCHandle.FromIntPtr(self->Handle).Free();
            NativeMemory.Free(self);
        }
        return count;
    }

    [UnmanagedCallersOnly]
    private static int ActivateCompleted(NativeObject* self, nint operation)
    {
        var handler = (ActivateCompletionHandler)GCHandle.FromIntPtr(self->Handle).Target!;
        try
        {
            int hr = ProcessLoopbackInterop.ActivateOperation_GetActivateResult(operation, out int activateHr, out nint activated);
            // A failure of GetActivateResult itself replaces the activation result, so either
            // failure faults the task.
            if (hr < 0) activateHr = hr;
            if (activateHr < 0)
            {
                // Releases any interface handed back together with a failure, so that it does not
                // leak.
                if (activated != 0) ProcessLoopbackInterop.IUnknown_Release(activated);
                handler._completion.TrySetException(Marshal.GetExceptionForHR(activateHr)
                    ?? new InvalidOperationException($"Audio interface activation failed 0x{activateHr:X8}"));
            }
            else
            {
                // On success the pointer's reference is not released here; it passes to whoever
                // awaits the task.
                handler._completion.TrySetResult(activated);
            }
        }
        catch (Exception ex)
        {
            handler._completion.TrySetException(ex);
        }
        // Returns S_OK in every case; failures reach the caller through the task instead.
        return 0;
    }
}
