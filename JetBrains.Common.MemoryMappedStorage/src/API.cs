/*
 * Declares the P/Invoke entry points of the native memory-mapped storage library and the error
 * convention the wrapper classes share. Each native call takes a ref IntPtr that the caller sets
 * to zero. A non-zero value after the call points to a native ErrorInfo, which
 * ErrorUtils.CheckError turns into a managed Exception after freeing it. The static constructor
 * first loads the native DLL from an architecture-specific subfolder beside this assembly, so the
 * DllImport by bare file name binds to that copy.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace JetBrains.Common.MemoryMappedStorage
{
  public static class MemoryMappedStorage
  {
    /// <summary>
    /// Used only by the static constructor; SetLastError keeps the Win32 error code of a failed
    /// load for the exception built from it.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
    static extern IntPtr LoadLibrary(string lpFileName);

    private const string ApiDllName = "JetBrains.Common.MemoryMappedStorage.dll";

    /// <summary>
    /// Section id meaning no section: it is passed as the parent to address top-level sections, and
    /// the enumerator stops when a native lookup returns it.
    /// </summary>
    public const uint NullSectionId = uint.MaxValue;

    [DllImport(ApiDllName)]
    public static extern void MMSReleaseErrorInfo(IntPtr err);

    [DllImport(ApiDllName)]
    public static extern IntPtr MMSCreateStorage(IntPtr fileHandle, long startPos, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSOpenStorage(IntPtr fileHandle, long startPos, bool readOnly, ref IntPtr err);

    [DllImport(ApiDllName)]
    public static extern void MMSReleaseStorage(IntPtr storage, ref IntPtr err);

    [DllImport(ApiDllName)]
    public static extern bool MMSIsStorageReadOnly(IntPtr storage, ref IntPtr err);

    [DllImport(ApiDllName)]
    public static extern void MMSSectionInfo(IntPtr stor, uint sect, ref uint type, ref uint ver, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern uint MMSSectionFirstChild(IntPtr stor, uint parentSect, ref uint listSize, ref uint type, ref uint ver, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern uint MMSSectionChildAt(IntPtr stor, uint parentSect, uint index, ref uint type, ref uint ver, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern uint MMSSectionNext(IntPtr stor, uint sect, ref uint type, ref uint ver, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern uint MMSCreateSection(IntPtr stor, uint parentSect, uint type, uint ver, ref IntPtr err);

    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionCreateHeader(IntPtr stor, uint sect, uint size, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionGetHeader(IntPtr stor, uint sect, ref uint size, ref IntPtr err);

    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionData(IntPtr stor, uint sect, bool readOnly, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataEx(IntPtr stor, uint sect, ushort elementSize, ushort segmentAlignmentBit, ushort alignmentBit, uint preferredRegionSize, bool readOnly, ref IntPtr err);

    [DllImport(ApiDllName)]
    public static extern void MMSReleaseSectionData(IntPtr stor, IntPtr data, ref IntPtr err);

    [DllImport(ApiDllName)]
    public static extern bool MMSSectionDataIsFixedSized(IntPtr data, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern void MMSSectionDataFixSize(IntPtr data, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataAlloc(IntPtr data, uint count, ref uint offset, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataAllocMax(IntPtr data, ref uint count, ref uint offset, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataTake(IntPtr data, ref uint offset, uint count, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataTakeMax(IntPtr data, ref uint offset, ref uint count, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataTakeAllocMax(IntPtr data, ref uint offset, ref uint count, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataTakeBackMax(IntPtr data, ref uint offset, ref uint count, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern IntPtr MMSSectionDataTakePage(IntPtr data, ref uint offset, ref uint count, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern uint MMSSectionDataSize(IntPtr data, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern uint MMSSectionDataReadySize(IntPtr data, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern bool MMSSectionDataSetReady(IntPtr data, uint offset, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern bool MMSSectionDataUnmapTo(IntPtr data, uint offset, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern bool MMSSectionDataUnmapRange(IntPtr data, uint start, uint end, ref IntPtr err);
    [DllImport(ApiDllName)]
    public static extern ushort MMSSectionDataElementSize(IntPtr data, ref IntPtr err);

    /// <summary>
    /// Mirrors the native error record that CheckError reads. Pack = 4 puts message at offset 4 on
    /// 64-bit too, so the native struct must use the same packing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ErrorInfo
    {
      public int code;
      public IntPtr message;
    }

    /// <summary>
    /// An explicit static constructor runs before the first call to any extern method of this
    /// class; reading constants such as NullSectionId does not trigger it. Example: a 64-bit
    /// process loads x64.dbg\JetBrains.Common.MemoryMappedStorage.dll from the folder of this
    /// assembly.
    /// </summary>
    static MemoryMappedStorage()
    {
      var subfolder = IntPtr.Size == 8 ? "x64" : "x86";
      subfolder += ".dbg";
      var currentAssembly = typeof(MemoryMappedStorage).Assembly;
      var dllPath = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(currentAssembly.Location), subfolder), ApiDllName);
      // Once a module with this file name is loaded, Windows resolves later DllImport loads of the
      // same name to it instead of searching the default paths.
      if (LoadLibrary(dllPath) == IntPtr.Zero)
      {
        // The string-only Win32Exception constructor takes its error code from the last Win32
        // error, which SetLastError on LoadLibrary preserves.
        throw new Win32Exception("Cannot load " + ApiDllName);
      }
    }
  }

  internal static class ErrorUtils
  {
    /// <summary>
    /// Zero means success and returns at once. Otherwise it reads the record and copies the message
    /// before MMSReleaseErrorInfo frees it, then throws the message as a plain Exception; the code
    /// field is not used.
    /// </summary>
    internal static void CheckError(IntPtr err)
    {
      if (err != IntPtr.Zero)
      {
        MemoryMappedStorage.ErrorInfo errorInfo =
                    (MemoryMappedStorage.ErrorInfo) Marshal.PtrToStructure(err, typeof (MemoryMappedStorage.ErrorInfo));
        string message = Marshal.PtrToStringAnsi(errorInfo.message);
        MemoryMappedStorage.MMSReleaseErrorInfo(err);
        throw new Exception(message);
      }
    }
  }
}
