/*
 * Contract for one assignment check on a container, CVD, base image and layers. IsBlocking and
 * IsLayerValidation let callers classify each validator.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IAssignmentValidator
    {
        ValidationProblem Validate(Container container, Pvd cvd, BaseImage baseImage, IList<BaseImage> layers);
        bool IsBlocking { get; }
        bool IsLayerValidation { get; }
    }
}
