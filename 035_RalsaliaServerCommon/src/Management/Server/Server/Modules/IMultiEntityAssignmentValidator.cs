/*
 * Contract that checks one layer against many targets at once. Overloads cover containers, CVDs,
 * or container and CVD pairs, and each returns problems keyed by target. A separate method reports
 * whether a driver store exists.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IMultiEntityAssignmentValidator
    {

        /// <returns>returns the validation problems per container</returns>
        Dictionary<Container, ValidationProblem[]> Validate(IEnumerable<Container> containers, BaseImage layer);

        Dictionary<Pvd, ValidationProblem[]> Validate(IEnumerable<Pvd> pvds, BaseImage layer);
        Dictionary<KeyValuePair<Container, Pvd>, ValidationProblem[]> Validate(IEnumerable<KeyValuePair<Container, Pvd>> containers, BaseImage layer);
        bool DriverStoreExists();
    }
}
