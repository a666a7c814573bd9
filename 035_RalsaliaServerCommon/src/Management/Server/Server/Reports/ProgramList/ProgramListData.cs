/*
 * Declares the parts of a program list row. An action is one item's operation on a program, with
 * its current version and the layer it blames. A row groups actions in a dictionary keyed by CVD
 * string and exposes a maximum operation, a layer and a warning. An inventory item names itself by
 * name, id and type.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public enum ProgramListOperation
    {
        Unchanged,
        Install,
        Upgrade,
        MajorUpgrade,
        Downgrade,
        MajorDowngrade,
        AlreadyRemoved,
        Remove,
        RemoveUpgradedVersion,
        RemoveDowngradedVersion
    }

    public interface IProgramListAction
    {
        IProgramListItem InventoryItem { get; }
        AddRemoveProgram Program { get; }
        ProgramListOperation Operation { get; }
        AddRemoveProgram CurrentVersion { get; }
        BaseImage LayerToBlame { get; }
        string CurrentVersionString();
    }

    public interface IProgramListRow
    {
        ProgramListOperation MaxOperation { get; }
        IDictionary<string, IProgramListAction> Cvds { get; }
        BaseImage LayerToBlame { get; }
        void Add(IProgramListAction action);
        string Warning();
    }

    public interface IProgramListItem
    {
        string Name();
        string Id();
        string ItemType();
        string IdWithType();
    }
}
