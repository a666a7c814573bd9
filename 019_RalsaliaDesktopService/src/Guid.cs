/*
 * Tests only the shape of a braced GUID string: both braces and a 38-character length. The
 * characters in between are not checked.
 */
namespace Ralsalia.Desktop.Service
{
   public class GuidUtils
   {
      public static bool LooksLikeAGuid(string s)
      {
         return s.StartsWith("{") && s.EndsWith("}") && s.Length == guidSize;
      }
      
      private static readonly int guidSize = "{4D36E967-E325-11CE-BFC1-08002BE10318}".Length;
   }
}
