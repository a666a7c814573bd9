/*
 * Converts a driver-reported path to a normalized, lowercase DOS path with any stream suffix
 * removed. It returns null when no DOS path is found.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
   public class HintTranslator
   {
      private const char StreamDelimitter = ':';

      public static string Translate(string hint)
      {
         string dosPath = T.Self.GetDosPath(hint);
         if (dosPath == null)
            return null;
         string withoutStream = ChompStream(dosPath);
         return PathUtils.Normalize(withoutStream).ToLowerInvariant();
      }

      /// <summary>
      /// Cuts at the second colon, the one after the drive. For example, c:\dir\f.txt:s:$DATA
      /// becomes c:\dir\f.txt, while a path with only the drive colon is returned unchanged.
      /// </summary>
      private static String ChompStream(string dosPath)
      {
         int first = dosPath.IndexOf(StreamDelimitter, 0);
         if (first == -1)
            return dosPath;

         int second = dosPath.IndexOf(StreamDelimitter, first + 1);
         if (second == -1)
            return dosPath;
         
         return dosPath.Substring(0, second);
      }
   }
}
