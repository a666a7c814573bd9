/*
 * Pairs an AddRemoveProgram entry with the BaseImage given as its source, so both travel together
 * through the program list code.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    internal class AddRemoveProgramExtended
    {
        public AddRemoveProgramExtended(AddRemoveProgram program, BaseImage baseImage)
        {
            Program = program;
            SourceImage = baseImage;
        }

        public AddRemoveProgram Program { get; set; }
        public BaseImage SourceImage { get; set; }
    }
}
