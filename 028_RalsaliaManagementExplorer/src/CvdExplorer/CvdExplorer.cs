/*
 * Entry point for browsing a Cvd's archived images. For each public operation it asks the
 * environment for a path translator bound to the access info, version and event code. The
 * translator turns the path into an accessor plus an accessor-side path, and the call is forwarded
 * with the Cvd and the user SID. Directory listing reports failures under the browsing-folder
 * code, while file stream, file info and entry type use the file-read code.
 */
using System.ServiceModel;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
	public class CvdExplorer : ICvdExplorer
	{
		private readonly IExplorerEnvironmentProvider env;

		public CvdExplorer(IExplorerEnvironmentProvider env)
		{
			this.env = env;
		}

		public DirContentsWithArchiveInfo GetDirectoryContents(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path)
		{
			var translatedPath = TranslatePath(path, version, cvdAccessInfo, ServerEventMajorCode.ExplorerBrowsingFolder);
			return translatedPath.Value.GetDirectoryContents(cvdAccessInfo.Cvd, version, translatedPath.Key, cvdAccessInfo.UserSid);
		}

		public IFileStream OpenFileStream(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path)
		{
			var translatedPath = TranslatePath(path, version, cvdAccessInfo, ServerEventMajorCode.ExplorerFileRead);
			return translatedPath.Value.OpenFileStream(cvdAccessInfo.Cvd, version, translatedPath.Key, cvdAccessInfo.UserSid);
		}

		public ManagementFileInfo GetFileInfo(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path)
		{
			var translatedPath = TranslatePath(path, version, cvdAccessInfo, ServerEventMajorCode.ExplorerFileRead);
			return translatedPath.Value.GetFileInfo(cvdAccessInfo.Cvd, version, translatedPath.Key, cvdAccessInfo.UserSid);
		}

		public EntryType GetEntryType(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path)
		{
			var translatedPath = TranslatePath(path, version, cvdAccessInfo, ServerEventMajorCode.ExplorerFileRead);
			return translatedPath.Value.GetEntryType(cvdAccessInfo.Cvd, version, translatedPath.Key, cvdAccessInfo.UserSid);
		}

		/// <summary>
		/// A new translator is created on every call from the current access info and version. The
		/// same errorCode goes both to the factory and into any fault raised here.
		/// </summary>
		private System.Collections.Generic.KeyValuePair<string, IExplorerFileAccessor> TranslatePath(string path, ImageVersion version, CvdAccessInfo cvdAccessInfo, ServerEventMajorCode errorCode)
		{
			var factory = env.CreatePathTranslator(cvdAccessInfo, version, errorCode);

			var translatedPath = factory.TranslatePath(path);

			// A null accessor means the path maps to nothing. The fault carries the Cvd id, the
			// caller's major code, a path-not-found minor code and the untranslated path.
			if (translatedPath.Value == null)
			{
				throw new FaultException<ManagementServerFaultCode>(
					new ManagementServerFaultCode(cvdAccessInfo.Cvd.PvdId,
						errorCode, ServerEventMinorCode.ExplorerPathNotFound,
						path));
			}

			return translatedPath;
		}
	}
}
