/*
 * Declares a generic holder whose settable Info property carries a list of items.
 */
using System.Collections.Generic;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public interface IBatchedData<T>
    {
        IList<T> Info { get; set; }
    }
}
