/*
 * Contract that checks ids against loaded objects, using getIdFun to map each object to its id,
 * and takes server event codes.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Events;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IItemExistanceValidations
    {
        void ValidateExists<TId, TObj>(IList<TId> ids, IList<TObj> objects, Func<TObj, TId> getIdFun, ServerEventMinorCode minorCode, ServerEventMajorCode majorCode);
    }
}
