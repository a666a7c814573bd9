// Stand-in for Microsoft.JScript.GlobalObject of the .NET Framework's JScript library, which Mono
// does not ship: the login page sends the password through the browser's encodeURIComponent, and
// LoginController turns it back with decodeURIComponent, the UTF-8 %XX decoding done here.
using System;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        public static string decodeURIComponent(object encodedURI)
        {
            return Uri.UnescapeDataString(Convert.ToString(encodedURI));
        }
    }
}
