/*
 * Wraps a native section-data handle opened by Section.GetData or GetDataEx and exposes its
 * allocation, access, readiness and unmapping calls. Each member forwards to one native function,
 * uses the same err convention and throws through CheckError. The IntPtr results are raw pointers
 * returned by the library, and ref offset and count arguments come back as the native side wrote
 * them. The storage handle is kept only for the release call in Dispose.
 */
using System;

namespace JetBrains.Common.MemoryMappedStorage
{
  public class SectionData : IDisposable
  {
    /// <summary>
    /// Raw copy of the owning Storage's handle, used only by Dispose; holding it does not stop that
    /// Storage from being disposed.
    /// </summary>
    private readonly IntPtr myStorHandle;
    private readonly IntPtr myHandle;

    internal SectionData(IntPtr stor, IntPtr handle)
    {
      myStorHandle = stor;
      myHandle = handle;
    }

    /// <summary>
    /// Nothing else releases the native handle, since there is no finalizer; if the release reports
    /// an error, CheckError throws from Dispose.
    /// </summary>
    public void Dispose()
    {
      IntPtr err = IntPtr.Zero;
      MemoryMappedStorage.MMSReleaseSectionData(myStorHandle, myHandle, ref err);
      ErrorUtils.CheckError(err);
    }

    public bool IsFixedSized
    {
      get
      {
        IntPtr err = IntPtr.Zero;
        bool isFixedSized = MemoryMappedStorage.MMSSectionDataIsFixedSized(myHandle, ref err);
        ErrorUtils.CheckError(err);
        return isFixedSized;
      }
    }

    public void FixSize()
    {
      IntPtr err = IntPtr.Zero;
      MemoryMappedStorage.MMSSectionDataFixSize(myHandle, ref err);
      ErrorUtils.CheckError(err);
    }

    /// <summary>
    /// offset is both input and output: the value the native call writes back replaces the caller's
    /// variable, alongside the returned pointer.
    /// </summary>
    public IntPtr Alloc(uint count, ref uint offset)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr data = MemoryMappedStorage.MMSSectionDataAlloc(myHandle, count, ref offset, ref err);
      ErrorUtils.CheckError(err);
      return data;
    }

    /// <summary>
    /// The native call may rewrite both count and offset, so read them after it returns instead of
    /// reusing the values passed in.
    /// </summary>
    public IntPtr AllocMax(ref uint count, ref uint offset)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr data = MemoryMappedStorage.MMSSectionDataAllocMax(myHandle, ref count, ref offset, ref err);
      ErrorUtils.CheckError(err);
      return data;
    }

    public IntPtr Take(ref uint offset, uint count)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr data = MemoryMappedStorage.MMSSectionDataTake(myHandle, ref offset, count, ref err);
      ErrorUtils.CheckError(err);
      return data;
    }

    public IntPtr TakeMax(ref uint offset, ref uint count)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr data = MemoryMappedStorage.MMSSectionDataTakeMax(myHandle, ref offset, ref count, ref err);
      ErrorUtils.CheckError(err);
      return data;
    }

    public IntPtr TakeAllocMax(ref uint offset, ref uint count)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr data = MemoryMappedStorage.MMSSectionDataTakeAllocMax(myHandle, ref offset, ref count, ref err);
      ErrorUtils.CheckError(err);
      return data;
    }

    public IntPtr TakeBackMax(ref uint offset, ref uint count)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr data = MemoryMappedStorage.MMSSectionDataTakeBackMax(myHandle, ref offset, ref count, ref err);
      ErrorUtils.CheckError(err);
      return data;
    }

    public IntPtr TakePage(ref uint offset, ref uint count)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr data = MemoryMappedStorage.MMSSectionDataTakePage(myHandle, ref offset, ref count, ref err);
      ErrorUtils.CheckError(err);
      return data;
    }

    public uint Size
    {
      get
      {
        IntPtr err = IntPtr.Zero;
        uint size = MemoryMappedStorage.MMSSectionDataSize(myHandle, ref err);
        ErrorUtils.CheckError(err);
        return size;
      }
    }

    public uint ReadySize
    {
      get
      {
        IntPtr err = IntPtr.Zero;
        uint readySize = MemoryMappedStorage.MMSSectionDataReadySize(myHandle, ref err);
        ErrorUtils.CheckError(err);
        return readySize;
      }
    }

    /// <summary>
    /// The bool result is the native return value and is separate from errors, which throw instead.
    /// </summary>
    public bool SetReady(uint offset)
    {
      IntPtr err = IntPtr.Zero;
      bool res = MemoryMappedStorage.MMSSectionDataSetReady(myHandle, offset, ref err);
      ErrorUtils.CheckError(err);
      return res;
    }

    public bool UnmapTo(uint offset)
    {
      IntPtr err = IntPtr.Zero;
      bool res = MemoryMappedStorage.MMSSectionDataUnmapTo(myHandle, offset, ref err);
      ErrorUtils.CheckError(err);
      return res;
    }

    public bool UnmapRange(uint start, uint end)
    {
      IntPtr err = IntPtr.Zero;
      bool res = MemoryMappedStorage.MMSSectionDataUnmapRange(myHandle, start, end, ref err);
      ErrorUtils.CheckError(err);
      return res;
    }

    public ushort ElementSize
    {
      get
      {
        IntPtr err = IntPtr.Zero;
        ushort elemSize = MemoryMappedStorage.MMSSectionDataElementSize(myHandle, ref err);
        ErrorUtils.CheckError(err);
        return elemSize;
      }
    }
  }
}
