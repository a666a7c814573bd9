using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.Drivers {
	/// <summary>
	/// Represents an object which is capable of importing driver images.
	/// </summary>
	public interface IDriverImporter {
		/// <summary>
		/// Imports the given driver inf paths into the given folder, under the given logical id
		/// </summary>
		/// <param name="infPaths"></param>
		/// <param name="workTaskId"></param>
		/// <param name="folderId"></param>
		/// <param name="logicalId"></param>
		/// <param name="importDate"></param>
		/// <param name="queueStatus"></param>
		/// <returns></returns>
		int Import(IList<string> infPaths, long workTaskId, FolderId folderId, Signature logicalId, DateTime importDate, IQueueStatus queueStatus);
	}
}
