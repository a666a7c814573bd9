/*
 * Holds one read-only record of what an inventory item does to a program: the program, the
 * operation, the version currently present and the layer held responsible. It also turns
 * operations into display text. ProgramListReport creates one action for each call to its
 * recording methods. ProgramListRow.Add stores these actions and calls OperationString on the
 * row's highest operation to build its warning.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public class ProgramListAction : IProgramListAction
    {
        private readonly IProgramListItem inventoryItem;
        public IProgramListItem InventoryItem
        {
            get { return inventoryItem; }
        }

        private readonly AddRemoveProgram program;
        public AddRemoveProgram Program
        {
            get { return program; }
        }

        private readonly ProgramListOperation operation;
        public ProgramListOperation Operation
        {
            get { return operation; }
        }

        private readonly AddRemoveProgram currentVersion;
        public AddRemoveProgram CurrentVersion
        {
            get { return currentVersion; }
        }

        private BaseImage layerToBlame;
        public BaseImage LayerToBlame
        {
            get { return layerToBlame; }
        }

        /// <summary>
        /// No argument is checked here, so a null currentVersion only fails later, when
        /// CurrentVersionString reaches an operation that reads it.
        /// </summary>
        public ProgramListAction(IProgramListItem item, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            this.inventoryItem = item;
            this.program = program;
            this.operation = operation;
            this.currentVersion = currentVersion;
            this.layerToBlame = layerToBlame;
        }

        /// <summary>
        /// Chooses the text by operation. Install and AlreadyRemoved get a fixed "Not Installed"
        /// label. The operations that act on a program already present report currentVersion's
        /// DisplayVersion. Any other value gives an empty string.
        /// </summary>
        public string CurrentVersionString()
        {
            switch (operation)
            {
                case ProgramListOperation.Install:
                case ProgramListOperation.AlreadyRemoved:
                    return "Not Installed";
                case ProgramListOperation.Unchanged:
                case ProgramListOperation.Upgrade:
                case ProgramListOperation.MajorUpgrade:
                case ProgramListOperation.Downgrade:
                case ProgramListOperation.MajorDowngrade:
                case ProgramListOperation.Remove:
                case ProgramListOperation.RemoveUpgradedVersion:
                case ProgramListOperation.RemoveDowngradedVersion:
                    // Dereferences currentVersion, so for these operations the constructor must
                    // have received a non-null current version.
                    return currentVersion.DisplayVersion;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Static, so ProgramListRow can label its highest operation without holding an action. The
        /// four one-word operations reuse the enum member name, so Upgrade gives "Upgrade". The
        /// compound ones get spaced wording. Unchanged and AlreadyRemoved fall to the default and
        /// give an empty string, which a row's Warning passes on unchanged.
        /// </summary>
        public static string OperationString(ProgramListOperation operation)
        {
            ProgramListOperation op = operation;
            switch (op)
            {
                case ProgramListOperation.Install:
                case ProgramListOperation.Upgrade:
                case ProgramListOperation.Downgrade:
                case ProgramListOperation.Remove:
                    return operation.ToString();
                case ProgramListOperation.MajorUpgrade:
                    return "Major upgrade";
                case ProgramListOperation.MajorDowngrade:
                    return "Major downgrade";
                case ProgramListOperation.RemoveUpgradedVersion:
                    return "Remove upgraded version";
                case ProgramListOperation.RemoveDowngradedVersion:
                    return "Remove downgraded version";
                default:
                    return "";
            }
        }
    }
}
