/*
 * Represents a section by its id, type and version. Its per-section operations each take the
 * Storage to act on, because a Section holds no storage reference itself. Instances come either
 * from SectionsList, which builds them from values returned by native calls, or from the internal
 * constructor, which queries type and version natively.
 */
using System;

namespace JetBrains.Common.MemoryMappedStorage
{
  public class Section
  {
    public readonly uint Id;
    public readonly uint Type;
    public readonly uint Version;

    public Section(uint id = MemoryMappedStorage.NullSectionId, uint type = 0, uint version = 0)
    {
      Id = id;
      Type = type;
      Version = version;
    }

    public struct Header
    {
      public IntPtr data;
      public uint size;
    }

    /// <summary>
    /// NullSectionId skips the native query and gives type and version 0, matching the public
    /// constructor's defaults.
    /// </summary>
    internal Section(Storage stor, uint id)
    {
      Id = id;
      if (id != MemoryMappedStorage.NullSectionId)
      {
        IntPtr err = IntPtr.Zero;
        MemoryMappedStorage.MMSSectionInfo(stor.Handle, id, ref Type, ref Version, ref err);
        ErrorUtils.CheckError(err);
      }
      else
      {
        Type = 0;
        Version = 0;
      }
    }

    public bool IsValid
    {
      get { return Id != MemoryMappedStorage.NullSectionId; }
    }

    /// <summary>
    /// The returned size is the requested one, not a value read back from native code.
    /// </summary>
    public Header CreateHeader(Storage stor, uint size)
    {
      IntPtr err = IntPtr.Zero;
      Header header = new Header {data = MemoryMappedStorage.MMSSectionCreateHeader(stor.Handle, Id, size, ref err), size = size};
      ErrorUtils.CheckError(err);
      return header;
    }

    public Header GetHeader(Storage stor)
    {
      IntPtr err = IntPtr.Zero;
      Header header = new Header();
      header.data = MemoryMappedStorage.MMSSectionGetHeader(stor.Handle, Id, ref header.size, ref err);
      ErrorUtils.CheckError(err);
      return header;
    }

    /// <summary>
    /// The returned SectionData must be disposed to release the native data handle; it has no
    /// finalizer.
    /// </summary>
    public SectionData GetData(Storage stor, bool readOnly)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr dataHandle = MemoryMappedStorage.MMSSectionData(stor.Handle, Id, readOnly, ref err);
      ErrorUtils.CheckError(err);
      return new SectionData(stor.Handle, dataHandle);
    }

    public SectionData GetDataEx(Storage stor, ushort elementSize, ushort segmentAlignmentBit = 0, ushort alignmentBit = 0, uint preferredRegionSize = 0, bool readOnly = false)
    {
      IntPtr err = IntPtr.Zero;
      IntPtr dataHandle = MemoryMappedStorage.MMSSectionDataEx(stor.Handle, Id, elementSize, segmentAlignmentBit, alignmentBit, preferredRegionSize, readOnly, ref err);
      ErrorUtils.CheckError(err);
      return new SectionData(stor.Handle, dataHandle);
    }
  }
}
