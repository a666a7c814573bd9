/*
 * Records one Pvd's result for a module file: the item it came from, that Pvd's version info and
 * the operation derived for it. ModuleConflict creates these and ModuleFile collects them.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    public class ModuleAction
    {
        public ModuleItem Item { get; set; }
        public FileVersionInfoWrapper Info { get; set; }
        public ModuleOperation Operation { get; set; }

        public ModuleAction() { }

        public ModuleAction(ModuleItem item, FileVersionInfoWrapper info, ModuleOperation operation)
        {
            Item = item;
            Info = info;
            Operation = operation;
        }
    }
}
