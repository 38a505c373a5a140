/*
 * Drives the memory-mapped storage on one temp file per test. Each test creates a storage, writes
 * sections, headers or element data, disposes it, then opens the file again, writable or
 * read-only, to check what persisted. OpenFile disposes the previous stream before it opens the
 * next, so one handle is open at a time and Dispose can delete the file. Element data uses 4-byte
 * ints in regions of RegionElements, which fixes the offsets that the Data and Unmapping tests
 * expect.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Common.MemoryMappedStorage;
using Xunit;

namespace JetBrains.Tests
{
    /// <summary>
    /// Drives the native storage through Storage, SectionsList, Section and SectionData, on a file of
    /// its own per test.
    /// </summary>
    public class StorageTests : IDisposable
    {
        // 4-byte elements in regions of 1024 elements.
        private const uint RegionElements = 1024;

        /// <summary>
        /// GetTempFileName creates an empty file, so OpenFile can use FileMode.Open.
        /// </summary>
        private readonly string myPath = Path.GetTempFileName();
        private FileStream myFile;

        public void Dispose()
        {
            myFile?.Dispose();
            File.Delete(myPath);
        }

        private IntPtr OpenFile(FileAccess access = FileAccess.ReadWrite)
        {
            myFile?.Dispose();
            myFile = new FileStream(myPath, FileMode.Open, access);
            return myFile.SafeFileHandle.DangerousGetHandle();
        }

        private Storage Create()
        {
            return Storage.Create(OpenFile());
        }

        private Storage Reopen(bool readOnly = false)
        {
            // The storage starts at byte 0 of the file here.
            return Storage.Open(OpenFile(readOnly ? FileAccess.Read : FileAccess.ReadWrite), 0, readOnly);
        }

        private static SectionData OpenData(Storage storage, Section section)
        {
            // The region size is given in bytes: 1024 elements × 4 = 4096.
            return section.GetDataEx(storage, sizeof(int), preferredRegionSize: RegionElements * sizeof(int));
        }

        private static void Write(IntPtr pointer, params int[] values)
        {
            Marshal.Copy(values, 0, pointer, values.Length);
        }

        private static int[] Read(IntPtr pointer, uint count)
        {
            var values = new int[count];
            Marshal.Copy(pointer, values, 0, values.Length);
            return values;
        }

        [Fact]
        public void Storage_CreatedAfterOtherBytes_ReopensWritableAndReadOnly()
        {
            // The storage begins after the 6 bytes of "prefix" and is opened at that same offset;
            // the prefix survives.
            File.WriteAllText(myPath, "prefix");
            using (var storage = Storage.Create(OpenFile(), 6))
                new SectionsList(storage).CreateSection(7, 1);
            Assert.StartsWith("prefix", File.ReadAllText(myPath));
            using (var storage = Storage.Open(OpenFile(FileAccess.Read), 6, true))
            {
                Assert.True(storage.IsReadOnly());
                Assert.Equal(7u, new SectionsList(storage).Single().Type);
            }
            using (var storage = Storage.Open(OpenFile(), 6))
                Assert.False(storage.IsReadOnly());
        }

        [Fact]
        public void Sections_FormATree_ByEnumerationAndIndex()
        {
            using (var storage = Create())
            {
                var top = new SectionsList(storage);
                var first = top.CreateSection(1, 10);
                top.CreateSection(2, 20);
                var children = new SectionsList(storage, first);
                children.CreateSection(3, 30);
                children.CreateSection(4, 40);
            }
            using (var storage = Reopen())
            {
                var top = new SectionsList(storage);
                Assert.Equal(new[] {(1u, 10u), (2u, 20u)}, top.Select(s => (s.Type, s.Version)));
                var children = new SectionsList(storage, top.GetAt(0));
                Assert.Equal(new uint[] {3, 4}, children.Select(s => s.Type));
                Assert.Equal(40u, children.GetAt(1).Version);
                // An index past the end gives a section whose IsValid is false instead of
                // throwing.
                Assert.False(children.GetAt(2).IsValid);
                Assert.Equal(2u, new SectionsList.SectionEnumerator(storage, top.GetAt(0)).Size);
                Assert.Empty(new SectionsList(storage, top.GetAt(1)));
            }
        }

        [Fact]
        public void Header_IsZeroFilled_AndKeptWithTheSection()
        {
            using (var storage = Create())
            {
                var list = new SectionsList(storage);
                var header = list.CreateSection(1, 1).CreateHeader(storage, 8);
                // A new header reads back as zeros.
                Assert.Equal(new[] {0, 0}, Read(header.data, 2));
                Write(header.data, 5, 6);
                list.CreateSection(2, 1);
            }
            using (var storage = Reopen())
            {
                var header = new SectionsList(storage).GetAt(0).GetHeader(storage);
                Assert.Equal(8u, header.size);
                Assert.Equal(new[] {5, 6}, Read(header.data, 2));
                // The second section never got a header, so it has no data pointer.
                Assert.Equal(IntPtr.Zero, new SectionsList(storage).GetAt(1).GetHeader(storage).data);
            }
        }

        [Fact]
        public void Data_AllocatesAndTakesWithinRegions()
        {
            using (var storage = Create())
            using (var data = OpenData(storage, new SectionsList(storage).CreateSection(1, 1)))
            {
                // count 5000 asks AllocMax below for more than one region holds.
                uint offset = 0, count = 5000;
                // The first 1000 elements fill offsets 0 to 999 of the first region, leaving 24.
                Write(data.Alloc(1000, ref offset), Enumerable.Range(0, 1000).ToArray());
                Assert.Equal(0u, offset);
                // 100 more do not fit in the first region's 24 left: a new region starts at 1000.
                Write(data.Alloc(100, ref offset), Enumerable.Range(1000, 100).ToArray());
                Assert.Equal(1000u, offset);
                // AllocMax lowers count to the rest of the second region, 1024 − 100 = 924,
                // starting at 1100, so Size becomes 2024.
                Write(data.AllocMax(ref count, ref offset), Enumerable.Range(1100, (int) count).ToArray());
                Assert.Equal((1100u, RegionElements - 100), (offset, count));

                offset = 990;
                count = 50;
                // Only 990 to 999 come back: the run starting at 990 ends at 1000, where the first
                // region's elements stop.
                Assert.Equal(Enumerable.Range(990, 10), Read(data.TakeMax(ref offset, ref count), count));
                offset = 1010;
                // count is still 10; TakeBackMax reads the 10 elements that end at 1010 and moves
                // offset back to their start, 1000.
                Assert.Equal(Enumerable.Range(1000, 10), Read(data.TakeBackMax(ref offset, ref count), count));
                Assert.Equal(1000u, offset);
                offset = 1500;
                count = 3;
                // Taking back from 1500 with count 3 gives the three elements just below it.
                Assert.Equal(new[] {1497, 1498, 1499}, Read(data.TakeBackMax(ref offset, ref count), count));

                // TakePage widens to the whole region holding offset 1497: it starts at 1000 and
                // holds 1024 elements.
                data.TakePage(ref offset, ref count);
                Assert.Equal((1000u, RegionElements), (offset, count));
                // Take reads exactly 202 elements from 1000; the last two hold 1200 and 1201.
                Assert.Equal(new[] {1200, 1201}, Read(data.Take(ref offset, 202), 202).Skip(200));

                offset = data.Size;
                count = 10;
                // The second region ends full at 2024, so the 10 new elements start a region
                // there, and Size becomes 2034.
                Write(data.TakeAllocMax(ref offset, ref count), 7, 8);
                Assert.Equal((2024u, 10u, 2034u), (offset, count, data.Size));
            }
            using (var storage = Reopen())
            using (var data = new SectionsList(storage).GetAt(0).GetData(storage, true))
            {
                uint offset = 2024, count = 100;
                // Only the 10 elements between 2024 and Size come back, although 100 were asked
                // for.
                Assert.Equal(new[] {7, 8}, Read(data.TakeAllocMax(ref offset, ref count), 2));
                Assert.Equal((4, 10u), ((int) data.ElementSize, count));
            }
        }

        [Fact]
        public void ReadySize_RisesOnlyWithinTheSize()
        {
            using (var storage = Create())
            using (var data = OpenData(storage, new SectionsList(storage).CreateSection(1, 1)))
            {
                uint offset = 0;
                data.Alloc(10, ref offset);
                // SetReady gives true only when it raises the ready size: 5 the first time, not 5
                // again, and not 11, which is past the 10 allocated.
                Assert.True(data.SetReady(5));
                Assert.False(data.SetReady(5));
                Assert.False(data.SetReady(11));
            }
            using (var storage = Reopen())
            using (var data = new SectionsList(storage).GetAt(0).GetData(storage, false))
                Assert.Equal(5u, data.ReadySize);
        }

        [Fact]
        public void FixedSize_Persists()
        {
            using (var storage = Create())
            using (var data = OpenData(storage, new SectionsList(storage).CreateSection(1, 1)))
            {
                Assert.False(data.IsFixedSized);
                data.FixSize();
            }
            using (var storage = Reopen())
            using (var data = new SectionsList(storage).GetAt(0).GetData(storage, false))
                Assert.True(data.IsFixedSized);
        }

        [Fact]
        public void Unmapping_ReleasesWholeRegionsOnly()
        {
            using (var storage = Create())
            using (var data = OpenData(storage, new SectionsList(storage).CreateSection(1, 1)))
            {
                uint offset = 0;
                Write(data.Alloc(RegionElements, ref offset), 1);
                Write(data.Alloc(10, ref offset), 2);
                // Unmapping releases only whole regions: below 1023 the first region is not
                // complete, at 1024 it is, and a repeat releases nothing.
                Assert.False(data.UnmapTo(RegionElements - 1));
                Assert.True(data.UnmapTo(RegionElements));
                Assert.False(data.UnmapTo(RegionElements));
                Assert.True(data.UnmapRange(RegionElements, RegionElements + 10));
                offset = 0;
                // The released first region is read again, and the 1 written at offset 0 is still
                // there.
                Assert.Equal(new[] {1}, Read(data.Take(ref offset, 1), 1));
            }
        }

        [Fact]
        public void Errors_BecomeExceptions()
        {
            File.WriteAllBytes(myPath, new byte[100]);
            // A file of 100 bytes that Create never wrote is rejected on open.
            Assert.Throws<Exception>(() => Reopen());

            using (var storage = Create())
            {
                var section = new SectionsList(storage).CreateSection(1, 1);
                section.CreateHeader(storage, 4);
                // xUnit's Throws<T> wants the exact type, so storage errors surface as plain
                // Exception. A section takes only one header.
                Assert.Throws<Exception>(() => section.CreateHeader(storage, 4));
                using (var data = OpenData(storage, section))
                {
                    uint offset = 0;
                    data.Alloc(10, ref offset);
                    // The data was opened with 4-byte elements; asking again with 8 fails.
                    Assert.Throws<Exception>(() => section.GetDataEx(storage, 8));
                    offset = 5;
                    // Elements 5 to 10 would run past the 10 allocated.
                    Assert.Throws<Exception>(() => data.Take(ref offset, 6));
                    offset = 10;
                    Assert.Throws<Exception>(() => data.Take(ref offset, 1));
                    data.FixSize();
                    // After FixSize the data can no longer grow.
                    Assert.Throws<Exception>(() => data.Alloc(1, ref offset));
                }
                using (var data = section.GetData(storage, true))
                    Assert.Throws<Exception>(() => data.SetReady(1));
            }
            using (var storage = Reopen(true))
            {
                var section = new SectionsList(storage).GetAt(0);
                var e = Assert.Throws<Exception>(() => new SectionsList(storage).CreateSection(2, 2));
                Assert.Equal("The storage is read-only", e.Message);
                // A read-only storage refuses new sections at the top level and under a parent
                // alike.
                Assert.Throws<Exception>(() => new SectionsList(storage, section).CreateSection(2, 2));
                using (var data = section.GetData(storage, false))
                    Assert.Throws<Exception>(() => data.FixSize());
            }
        }
    }
}
