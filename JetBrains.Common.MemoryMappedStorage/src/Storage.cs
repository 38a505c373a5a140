/*
 * Owns a native storage handle over a caller-supplied file handle at a byte offset, either as new
 * storage or by opening existing storage. Section, SectionsList and SectionData pass this Handle
 * to the native calls they make.
 */
using System;

namespace JetBrains.Common.MemoryMappedStorage
{
  public class Storage : IDisposable
  {
    internal readonly IntPtr Handle;

    private Storage(IntPtr handle)
    {
      Handle = handle;
    }

    public void Dispose()
    {
      IntPtr err = IntPtr.Zero;
      MemoryMappedStorage.MMSReleaseStorage(Handle, ref err);
      ErrorUtils.CheckError(err);
    }

    public static Storage Create(IntPtr fileHandle, long startPos = 0)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr handle = MemoryMappedStorage.MMSCreateStorage(fileHandle, startPos, ref err);
      ErrorUtils.CheckError(err);
      return new Storage(handle);
    }

    /// <summary>
    /// readOnly is passed to native code; IsReadOnly asks the native side for the resulting state.
    /// </summary>
    public static Storage Open(IntPtr fileHandle, long startPos = 0, bool readOnly = false)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr handle = MemoryMappedStorage.MMSOpenStorage(fileHandle, startPos, readOnly, ref err);
      ErrorUtils.CheckError(err);
      return new Storage(handle);
    }

    public bool IsReadOnly()
    {
      IntPtr err = IntPtr.Zero;
      bool isReadOnly = MemoryMappedStorage.MMSIsStorageReadOnly(Handle, ref err);
      ErrorUtils.CheckError(err);
      return isReadOnly;
    }
  }
}
