/*
 * Collection management view. It takes the list of current collections and raises events to add a
 * collection or to remove a given list of them.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface ICollectionControl
    {
        bool Manage { set; }

        IDataListContainerControl AllCollectionsControl { get; }

        void SetCurrentCollections(IList<CollectionInfo> collections);

        event Action<IList<CollectionInfo>> RemoveCollection;

        event Action AddCollection;
    }
}
