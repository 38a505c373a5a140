/*
 * Lists the child sections of a parent section, or the top-level sections when the parent is null,
 * which is sent to native code as NullSectionId. Indexed access and creation each make one native
 * call. Enumeration goes sibling by sibling: the enumerator fetches the first child eagerly and
 * then asks for the next sibling of the current one until an invalid id comes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Common.MemoryMappedStorage
{
  public class SectionsList : IEnumerable<Section>
  {
    private readonly Storage myStorage;
    private readonly Section myParentSection;

    public SectionsList(Storage stor, Section parentSection = null)
    {
      myStorage = stor;
      myParentSection = parentSection;
    }

    public Section GetAt(uint index)
    {
      IntPtr err = IntPtr.Zero;
      uint type = 0, ver = 0;
      // The Section is built from the returned values without another native query, and its id is
      // not checked for validity here.
      uint id = MemoryMappedStorage.MMSSectionChildAt(myStorage.Handle, myParentSection != null ? myParentSection.Id : MemoryMappedStorage.NullSectionId, index, ref type, ref ver, ref err);
      ErrorUtils.CheckError(err);
      return new Section(id, type, ver);
    }

    public Section CreateSection(uint type, uint ver)
    {
      IntPtr err = IntPtr.Zero;
      uint id = MemoryMappedStorage.MMSCreateSection(myStorage.Handle, myParentSection != null ? myParentSection.Id : MemoryMappedStorage.NullSectionId, type, ver, ref err);
      ErrorUtils.CheckError(err);
      return new Section(id, type, ver);
    }

    public IEnumerator<Section> GetEnumerator()
    {
      return new SectionEnumerator(myStorage, myParentSection);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Example with children A and B: the constructor fetches A. The first MoveNext only clears
    /// myBeforeFirst and returns true with A current. The second asks for the sibling after A and
    /// gets B. The third gets NullSectionId and returns false.
    /// </summary>
    public class SectionEnumerator : IEnumerator<Section>
    {
      private readonly Storage myStorage;
      private Section mySection;
      /// <summary>
      /// Filled by MMSSectionFirstChild at construction.
      /// </summary>
      public uint Size;
      private bool myBeforeFirst = true;

      public SectionEnumerator(Storage stor, Section parentSection = null)
      {
        myStorage = stor;

        IntPtr err = IntPtr.Zero;
        uint type = 0, ver = 0;
        uint id = MemoryMappedStorage.MMSSectionFirstChild(stor.Handle, parentSection != null ? parentSection.Id : MemoryMappedStorage.NullSectionId,
            ref Size, ref type, ref ver, ref err);
        ErrorUtils.CheckError(err);
        mySection = new Section(id, type, ver);
      }

      public bool MoveNext()
      {
        IntPtr err = IntPtr.Zero;
        if (!myBeforeFirst)
        {
          uint type = 0, ver = 0;
          uint id = MemoryMappedStorage.MMSSectionNext(myStorage.Handle, mySection.Id, ref type, ref ver, ref err);
          ErrorUtils.CheckError(err);
          mySection = new Section(id, type, ver);
        }
        else
          myBeforeFirst = false;

        return mySection.IsValid;
      }

      public void Reset()
      {
        throw new NotSupportedException();
      }

      public Section Current
      {
        get { return mySection; }
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      public void Dispose()
      {
      }
    }
  }
}
