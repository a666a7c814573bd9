/*
 * Chooses how paths are translated for a validated CVD request.
 */
using System.ServiceModel;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.CvdExplorer;

namespace Ralsalia.Management.Explorer
{
	public class PathTranslatorFactory
	{
		private readonly IExplorerFileAccessor fileAccessor;

		public PathTranslatorFactory(IExplorerFileAccessor fileAccessor)
		{
			this.fileAccessor = fileAccessor;
		}

		public IPathTranslator CreatePathTranslator(CvdAccessInfo cvdAccessInfo, ImageVersion version, ServerEventMajorCode errorCode)
		{
			// A null UserSid marks an admin request, as returned by ExplorerValidator; admins get
			// the admin translator without a profile lookup.
			if (cvdAccessInfo.UserSid == null)
			{
				return new AdminPathTranslator(fileAccessor);
			}

			// With no version, the profile info from validation is kept as it is.
			if (version == null)
			{
				return new PathTranslator(cvdAccessInfo, fileAccessor);
			}
			// Otherwise the profile at that version replaces it. The first entry whose LocalSid
			// equals the SID wins, compared ordinally.
			var userProfileInfos = fileAccessor.GetUserProfileInfos(cvdAccessInfo.Cvd, version);
			if (userProfileInfos != null)
			{
				foreach (var userProfileInfo in userProfileInfos)
				{
					if (string.Equals(userProfileInfo.LocalSid, cvdAccessInfo.UserSid))
					{
						var updatedCvdAccessInfo = new CvdAccessInfo(cvdAccessInfo.Cvd, cvdAccessInfo.UserSid, userProfileInfo.ProfileInfo, cvdAccessInfo.AllCvds);
						return new PathTranslator(updatedCvdAccessInfo, fileAccessor);
					}
				}
			}
			// Reached when the list is null or has no entry with a matching SID.
			throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvdAccessInfo.Cvd.PvdId, errorCode, ServerEventMinorCode.ExplorerUserNotFound));
		}
	}
}
