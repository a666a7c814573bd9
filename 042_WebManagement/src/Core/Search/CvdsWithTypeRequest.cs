/*
 * Holds a list of CVDs, each tagged as reference or not, and splits it into id lists for callers.
 * Each getter projects Cvds to either PvdId or ContainerId, taking non-reference entries,
 * reference entries, or all of them.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Core.Search
{
    public class CvdsWithTypeRequest
    {
	    /// <summary>
	    /// One CVD entry; its Reference flag decides which subset getters include it.
	    /// </summary>
	    public class CvdWithType
        {
            public long PvdId { get; set; }
            public ContainerId ContainerId { get; set; }
            public string Name { get; set; }
            public bool Reference { get; set; }
            public bool Archived { get; set; }
        }

        public CvdWithType[] Cvds { get; set; }

        /// <summary>
        /// A null Cvds array throws here and in every getter; an empty array yields an empty list.
        /// </summary>
        public IList<PvdId> GetCvdsPvdIds()
        {
            // A new PvdId is built for each entry, and duplicate entries in Cvds stay duplicated
            // in the result.
            return Cvds.Where(cvd => cvd.Reference == false).Select(cvd => new PvdId(cvd.PvdId)).ToList();
        }

        public IList<PvdId> GetReferenceCvdsPvdIds()
        {
            return Cvds.Where(cvd => cvd.Reference ).Select(cvd => new PvdId(cvd.PvdId)).ToList();
        }

        public IList<PvdId> GetAllCvdsPvdIds()
        {
            return Cvds.Select(cvd => new PvdId(cvd.PvdId)).ToList();
        }

        public IList<ContainerId> GetCvdsContainerIds()
        {
            return Cvds.Where(cvd => cvd.Reference == false).Select(cvd => cvd.ContainerId).ToList();
        }

        public IList<ContainerId> GetReferenceCvdsContainerIds()
        {
            return Cvds.Where(cvd => cvd.Reference).Select(cvd => cvd.ContainerId).ToList();
        }

        public IList<ContainerId> GetAllCvdsContainerIds()
        {
            return Cvds.Select(cvd => cvd.ContainerId).ToList();
        }
    }
}
