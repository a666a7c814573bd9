/*
 * Presents an MMC ScopeNodeCollection as an ITreeNodeCollection, passing enumeration, adds,
 * inserts and removes straight through to it.
 */
using System.Collections;
using Management.ClientCommon.Views;
using Microsoft.ManagementConsole;

namespace Ralsalia.Management.Adapters
{
    public class MmcTreeNodeCollectionAdapter : ITreeNodeCollection
    {
        private readonly ScopeNodeCollection internalCollection;
        
        public MmcTreeNodeCollectionAdapter(ScopeNodeCollection collection)
        {
            internalCollection = collection;
        }

        #region ITreeNodeCollection Members

        public IEnumerator GetEnumerator()
        {
            return internalCollection.GetEnumerator();
        }

        public void Add(IManagementTreeNode node)
        {
            // Only MmcManagementTreeNodeAdapter instances can be stored; any other
            // IManagementTreeNode implementation makes this cast, and the ones below, throw
            // InvalidCastException.
            internalCollection.Add((MmcManagementTreeNodeAdapter)node);
        }

        public void Insert(int i, IManagementTreeNode node)
        {
            internalCollection.Insert(i, (MmcManagementTreeNodeAdapter)node);
        }
    
        public void Remove(IManagementTreeNode node)
        {
            internalCollection.Remove((MmcManagementTreeNodeAdapter)node);
        }

  	#endregion
    }
}
