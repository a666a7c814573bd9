/*
 * Declares the delegate shape an operation runs as, given its parameter strings.
 */
using System.Collections.Generic;

namespace Ralsalia.Server.Admin
{
    internal delegate void Operation(IList<string> parameters);
}
