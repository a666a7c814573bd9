/*
 * Merges every action recorded for one program key into a single row. It keeps the highest
 * operation seen, one action per inventory item name, and the layer of the latest action.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public class ProgramListRow : IProgramListRow
    {
        private ProgramListOperation maxOperation;
        public ProgramListOperation MaxOperation
        {
            get { return maxOperation; }
        }

        private IDictionary<string, IProgramListAction> cvds =
            new Dictionary<string, IProgramListAction>();

        public IDictionary<string, IProgramListAction> Cvds
        {
            get { return cvds; }
        }

        private BaseImage layerToBlame;
        public BaseImage LayerToBlame
        {
            get { return layerToBlame; }
        }

        public void Add(IProgramListAction action)
        {
            // Compares the underlying enum values, starting from the default value zero, so the
            // warning reflects whichever added operation has the largest numeric value.
            if (action.Operation > maxOperation)
                maxOperation = action.Operation;

            // A later action from an item with the same name overwrites the earlier one.
            cvds[action.InventoryItem.Name()] = action;

            // Overwritten on every call, so this is the layer of the most recently added action,
            // not necessarily of the one that set maxOperation.
            layerToBlame = action.LayerToBlame;
        }

        public string Warning()
        {
            return ProgramListAction.OperationString(maxOperation);
        }
    }
}
