using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// A registry key row of the layer rules window: the key as shown, and whether it is a factory
    /// rule (shown only on request, never written back).
    /// </summary>
    public class KeysToDeleteWrapper
    {
        public KeysToDeleteWrapper(string key, bool factory)
        {
            Key = key;
            IsFactoryRule = factory;
        }

        public string Key { get; set; }

        public bool IsFactoryRule { get; private set; }

        public static void AddFactoryToLists(ObservableCollection<KeysToDeleteWrapper> collection, IEnumerable<RegistryKeyPath> factorySection)
        {
            if (factorySection == null)
                return;
            foreach (var key in factorySection)
                collection.Add(new KeysToDeleteWrapper(key.Value, true));
        }

        public static void RemoveFactoryFromList(ObservableCollection<KeysToDeleteWrapper> collection)
        {
            foreach (var key in collection.Where(k => k.IsFactoryRule).ToList())
                collection.Remove(key);
        }
    }
}
