/*
 * Collects every action reported for one file path across Pvds. Each action is appended to the
 * serialized Cvds list and also filed by item Id into one of two private dictionaries.
 * MajorUpgrade and Upgrade go to GoodCvds, and every other operation goes to BadCvds. A later
 * action with the same item Id replaces the earlier one in its dictionary but still adds a second
 * entry to Cvds.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    public class ModuleFile
    {
        public ModuleFile(FileVersionInfoWrapper biInfo, string path) : this()
        {
            Path = path;
            // When biInfo is null, only Path is set, and FileVersion and FileDescription stay
            // null.
            if (biInfo != null)
            {
                FileVersion = biInfo.FileVersion;
                FileDescription = biInfo.FileDescription;
            }
        }

        public string Path { get; set; }
        public string FileVersion { get; set; }
        public string FileDescription { get; set; }

        [XmlIgnore]
        private IDictionary<string, ModuleAction> GoodCvds { get; set; }
        [XmlIgnore]
        private IDictionary<string, ModuleAction> BadCvds { get; set; }
        [XmlArray]
        public List<ModuleAction> Cvds { get; set; }
        private ModuleOperation MaxOperation { get; set; }

        public ModuleFile()
        {
            GoodCvds = new Dictionary<string, ModuleAction>();
            BadCvds = new Dictionary<string, ModuleAction>();
            MaxOperation = ModuleOperation.Unchanged;
            Cvds = new List<ModuleAction>();
        }

        public void AddModuleAction(ModuleAction action)
        {
            var collection = Collection(action.Operation);
            // Assumes action.Item is not null, since its Id is the dictionary key.
            collection[action.Item.Id] = action;
            Cvds.Add(action);
            if (action.Operation > MaxOperation)
            {
                MaxOperation = action.Operation;
            }
        }

        private IDictionary<string, ModuleAction> Collection(ModuleOperation operation)
        {
            switch (operation)
            {
                case ModuleOperation.MajorUpgrade:
                case ModuleOperation.Upgrade:
                    return GoodCvds;
                default:
                    return BadCvds;
            }
        }
    }
}
