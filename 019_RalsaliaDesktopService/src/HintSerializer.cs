/*
 * Reads and writes hints in a flat binary record format: a 32-bit type, the index number, a 32-bit
 * byte count, then the path in UTF-16. Reading expects the index as 64 bits. It stops at end of
 * stream or at a record whose byte count is zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
   public class HintSerializer
   {
      public static ICollection<Hint> Deserialize(IBinaryStreamReader reader)
      {
         var result = new List<Hint>();
         Deserialize(reader, hint => result.Add(hint));
         return result;
      }

      public static void Deserialize(IBinaryStreamReader reader, Action<Hint> action)
      {
         ExtractHints(reader, action);
      }

      public static void Serialize(ICollection<Hint> hints, IBinaryStreamWriter writer)
      {
         foreach (var hint in hints)
            SerializeHint(hint, writer);
      }

      private static void SerializeHint(Hint hint, IBinaryStreamWriter writer)
      {
         writer.Write(BitConverter.GetBytes((uint) hint.HintType));
         writer.Write(BitConverter.GetBytes(hint.IndexNumber));
         // The length is in bytes, not characters. For example, c:\a gives 4 times 2, which is 8.
         writer.Write(BitConverter.GetBytes(hint.FilePath.Length*sizeof (char)));
         writer.Write(Encoding.Unicode.GetBytes(hint.FilePath));
      }

      private static void ExtractHints(IBinaryStreamReader reader, Action<Hint> action)
      {
         Hint hint = null;
         // BuildHint returns false at end of stream or on a zero length. Either one ends the loop
         // for good.
         while (BuildHint(reader, out hint))
         {
            if (hint != null)
               action(hint);
         }
      }

      private static bool BuildHint(IBinaryStreamReader reader, out Hint hint)
      {
         hint = null;
         if (EOF(reader))
            return false;

         var type = reader.ReadUInt32();
         var index = reader.ReadUInt64();
         var length = reader.ReadInt32();
         // A zero length stops all further reading, so any bytes after it are ignored.
         if (length == 0)
            return false;

         var buffer = reader.ReadBytes(length);
         var filepath = Encoding.Unicode.GetString(buffer);
         if (filepath != null)
            hint = new Hint(filepath, (DriverConstants.HintType) type, index);

         return true;
      }

      private static bool EOF(IBinaryStreamReader reader)
      {
         return reader.IsEndOfFile();
      }
   }
}
