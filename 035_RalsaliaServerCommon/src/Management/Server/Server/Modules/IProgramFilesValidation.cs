/*
 * Contract that applies a set of IApplicationValidator checks, each comparing six machine
 * inventories, and returns the problems as a sequence. The overloads differ only in which of CVD,
 * container, base image and new layers they receive, and every one also takes the validators to
 * apply.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IProgramFilesValidation
    {
        IEnumerable<ValidationProblem> Validate(Pvd pvd, BaseImage baseLayer, IEnumerable<IApplicationValidator> validators);
        IEnumerable<ValidationProblem> Validate(Pvd pvd, BaseImage baseImage, IList<BaseImage> newLayers, IEnumerable<IApplicationValidator> validators);
        IEnumerable<ValidationProblem> Validate(Container container, BaseImage baseImage, IList<BaseImage> newLayers, IEnumerable<IApplicationValidator> validators);
        IEnumerable<ValidationProblem> Validate(Container container, Pvd pvd, IEnumerable<IApplicationValidator> validators);

        /// <summary>
        /// The widest overload, taking the container, CVD, new base image and new layers together.
        /// </summary>
        IEnumerable<ValidationProblem> Validate(Container container, Pvd pvd, BaseImage newBaseimage, IList<BaseImage> newLayers, IEnumerable<IApplicationValidator> validators);
    }
}
