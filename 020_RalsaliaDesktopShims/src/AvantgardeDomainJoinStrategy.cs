/*
 * Joins the machine to a domain offline, in two phases. PrepareForJoinAttempt asks the gofer for a
 * join blob and keeps it in lastBlob. JoinAttempt then passes that blob, with the Windows
 * directory, to NetRequestOfflineDomainJoin. A failure in either phase becomes Retry or
 * NonRetriableFailure: blob fetches are checked against the server error set, and the join call
 * against the base class's client error set. Each outcome is logged through domainLogUtils.
 */
namespace Ralsalia.Desktop.Shims
{
	using System.Collections.Generic;

	using Ralsalia.Common;
	using Ralsalia.Common.Logger;
	using Ralsalia.Desktop.Common;
	using Ralsalia.Desktop.Service;

	public class AvantgardeDomainJoinStrategy : DomainJoinStrategy
	{
		protected HashSet<uint> nonRetriableServerErrors;

		private readonly ILogger logger = LogFactory.GetLogger(typeof(AvantgardeDomainJoinStrategy));

		private IGofer gofer;

		/// <summary>
		/// Set only by a successful PrepareForJoinAttempt, so a failed fetch keeps the previous
		/// blob. If JoinAttempt runs before any fetch has succeeded, it passes null, and
		/// blob.Length then throws.
		/// </summary>
		private string lastBlob;

		public AvantgardeDomainJoinStrategy(DomainLogUtils domainLogUtils, string userName, string password, string domainName, string accountOu, bool isDomain)
			: base(domainLogUtils, userName, password, domainName, accountOu, isDomain)
		{
			this.nonRetriableServerErrors = GetRetriableErrorsHashSet("nonRetriableOfflineDomainJoinServerErrors");
			this.gofer = T.Self.CreateGofer();
		}

		public override AttemptResult JoinAttempt()
		{
			logger.InfoFormat("Starting Offline join domain attempt domainName={0} accountOu={1}, isDomain={2}", domainName, accountOu, isDomain);

			uint domainJoinResult = OfflineJoinDomain(lastBlob);
			if (domainJoinResult == 0u)
			{
				logger.InfoFormat("Offline join completed successfuly");
				domainLogUtils.LogSuccess();
				return AttemptResult.CompletedSuccessfully;
			}

			// Nonzero codes are checked against the client error set from the base class, not
			// against nonRetriableServerErrors.
			return CheckIfRetriableError(domainJoinResult);
		}

		public override AttemptResult PrepareForJoinAttempt()
		{
			logger.InfoFormat("Fetching blob for offline join domain attempt domainName={0} accountOu={1}, isDomain={2}", domainName, accountOu, isDomain);

			string blob;
			var getBlobResult = GetDomainJoinBlob(out blob);
			if (getBlobResult == AttemptResult.CompletedSuccessfully)
			{
				lastBlob = blob;
			}

			return getBlobResult;
		}

		private AttemptResult CheckIfRetriableError(uint joinDomainResult)
		{
			if (nonRetriableClientDomainJoinErrors.Contains(joinDomainResult))
			{
				logger.WarnFormat("Offline join non retriable error {0}", joinDomainResult);
				domainLogUtils.LogNonRetriableError(joinDomainResult);
				return AttemptResult.NonRetriableFailure;
			}

			logger.WarnFormat("Offline join retriable error {0}", joinDomainResult);
			domainLogUtils.LogRetriableError(joinDomainResult);
			return AttemptResult.Retry;
		}

		private AttemptResult GetDomainJoinBlob(out string blob)
		{
			blob = null;

			try
			{
				blob = gofer.GetDomainJoinBlob();
				return AttemptResult.CompletedSuccessfully;
			}
			catch (GoferException e)
			{
				logger.InfoFormat("GetDomainJoinBlob: failed with {0}", e.Status);
				return GetGoferAttemptResult(e);
			}
		}

		private AttemptResult GetGoferAttemptResult(GoferException exception)
		{
			// Any status that is not a DomainJoinError, including null, counts as retriable. A
			// code in the server set is checked before the Rejected flag, so that specific code is
			// the one logged.
			var clientError = exception.Status as DomainJoinError;
			if (clientError == null)
			{
				return AttemptResult.Retry;
			}

			if (nonRetriableServerErrors.Contains((uint)clientError.Win32Error))
			{
				domainLogUtils.LogNonRetriableError((uint)clientError.Win32Error);
				return AttemptResult.NonRetriableFailure;
			}
			else if (clientError.Rejected)
			{
				domainLogUtils.LogNonRetriableErrorRejected();
				return AttemptResult.NonRetriableFailure;
			}
			else
			{
				return AttemptResult.Retry;
			}
		}

		private uint OfflineJoinDomain(string blob)
		{
			var windowsDirectory = GetWindowsDirectory();
			logger.InfoFormat("Calling NetRequestOfflineDomainJoin with blobLength={0} windowsDirectory={1}", blob.Length, windowsDirectory);
			return win32Api.NetRequestOfflineDomainJoin(blob, 0x40000000u, windowsDirectory);
		}

		/// <summary>
		/// Returns the folder that contains the system folder, as computed by PathUtils.DirName on
		/// the system folder path.
		/// </summary>
		public static string GetWindowsDirectory()
		{
			var systemDir = T.Self.GetFolderPath(System.Environment.SpecialFolder.System);
			return PathUtils.DirName(systemDir);
		}
	}
}
