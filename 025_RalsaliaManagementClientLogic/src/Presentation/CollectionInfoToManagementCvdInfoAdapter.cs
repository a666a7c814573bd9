/*
 * Wraps a collection as a ManagementCvdInfo so it can sit in a CVD selection list. Its PvdId
 * reuses the collection's numeric id, its Name gets a "Collection: " prefix, and Source hands back
 * the wrapped collection.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class CollectionInfoToManagementCvdInfoAdapter : ManagementCvdInfo
    {
        private readonly CollectionInfo source;

        public CollectionInfoToManagementCvdInfoAdapter(CollectionInfo source)
        {
            this.source = source;
            this.PvdId = new PvdId(source.CollectionId.Id);
            this.Name = "Collection: " + source.Name;
        }

        public CollectionInfo Source
        {
            get { return source; }
        }
    }
}
