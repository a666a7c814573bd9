using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// A registry value row of the layer rules window: the value path as shown, and whether it is
    /// a factory rule (shown only on request, never written back).
    /// </summary>
    public class RegistryValuePathWrapper
    {
        public RegistryValuePathWrapper(RegistryValuePath valuePath, bool factory)
        {
            ValuePath = valuePath;
            IsFactoryRule = factory;
        }

        public RegistryValuePath ValuePath { get; private set; }

        public string KeyPath
        {
            get { return ValuePath.KeyPath != null ? ValuePath.KeyPath.Value : null; }
        }

        public string ValueName
        {
            get { return ValuePath.ValueName; }
        }

        public bool IsFactoryRule { get; private set; }

        public static void AddFactoryToLists(ObservableCollection<RegistryValuePathWrapper> collection, IEnumerable<RegistryValuePath> factorySection)
        {
            if (factorySection == null)
                return;
            foreach (var value in factorySection)
                collection.Add(new RegistryValuePathWrapper(value, true));
        }

        public static void RemoveFactoryFromList(ObservableCollection<RegistryValuePathWrapper> collection)
        {
            foreach (var value in collection.Where(v => v.IsFactoryRule).ToList())
                collection.Remove(value);
        }
    }
}
