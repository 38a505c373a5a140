/*
 * Writes a small section tree into a new file through a writable Storage, then opens the same file
 * again read-only and walks the tree recursively, printing each section's type, version, header
 * bytes and elements as hex. The first using block disposes the data, storage and stream before
 * the file is opened again for reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using JetBrains.Common.MemoryMappedStorage;

namespace Example
{
  /// <summary>
  /// Stores a section with a header and a child with a few elements in the given file, then reopens
  /// the file read-only and prints what it holds.
  /// </summary>
  internal static class Program
  {
    private static int Main(string[] args)
    {
      // Exactly one argument, the file path, is accepted; it is created or truncated below.
      if (args.Length != 1)
      {
        Console.Error.WriteLine("Usage: Example <file>");
        return 1;
      }

      using (var file = new FileStream(args[0], FileMode.Create, FileAccess.ReadWrite))
      using (var storage = Storage.Create(file.SafeFileHandle.DangerousGetHandle()))
      {
        var top = new SectionsList(storage).CreateSection(1, 1);
        // The header is made 4 bytes long, and the 4 bytes are copied straight into the memory it
        // maps.
        Marshal.Copy(new byte[] {1, 2, 3, 4}, 0, top.CreateHeader(storage, 4).data, 4);
        // A list built with a parent section holds that section's children, so this makes a nested
        // section under top.
        var child = new SectionsList(storage, top).CreateSection(2, 3);
        using (var data = child.GetDataEx(storage, sizeof(int)))
        {
          uint offset = 0;
          // Alloc reserves 3 four-byte elements, sets offset to where they start (0 in an empty
          // section) and returns their address.
          Marshal.Copy(new[] {10, 20, 30}, 0, data.Alloc(3, ref offset), 3);
        }
      }

      using (var file = new FileStream(args[0], FileMode.Open, FileAccess.Read))
      using (var storage = Storage.Open(file.SafeFileHandle.DangerousGetHandle(), readOnly: true))
        Print(storage, new SectionsList(storage), "");
      return 0;
    }

    private static void Print(Storage storage, SectionsList list, string indent)
    {
      foreach (var section in list)
      {
        var header = section.GetHeader(storage);
        var headerBytes = new byte[header.size];
        // A section without a header gives a zero data pointer, so the copy is skipped.
        if (header.data != IntPtr.Zero)
          Marshal.Copy(header.data, headerBytes, 0, headerBytes.Length);
        var elements = new List<string>();
        using (var data = section.GetData(storage, true))
        {
          uint size = data.Size;
          int elementSize = data.ElementSize;
          // Each take returns at most one region's run.
          for (uint offset = 0, count; offset < size; offset += count)
          {
            // Asks for everything left; TakeMax lowers count to the elements that lie in one run,
            // and the loop advances offset by that amount.
            count = size - offset;
            var pointer = data.TakeMax(ref offset, ref count);
            var bytes = new byte[count * elementSize];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            for (var i = 0; i < bytes.Length; i += elementSize)
              elements.Add(Convert.ToHexString(bytes, i, elementSize));
          }
        }
        Console.WriteLine("{0}section {1}: type {2}, version {3}, header [{4}], elements [{5}]", indent, section.Id,
          section.Type, section.Version, Convert.ToHexString(headerBytes), string.Join(" ", elements));
        // Recurses into the children with two more spaces of indent; a section with no children
        // gives an empty list and ends the recursion.
        Print(storage, new SectionsList(storage, section), indent + "  ");
      }
    }
  }
}
