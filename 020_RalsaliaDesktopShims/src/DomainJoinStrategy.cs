/*
 * Base for the domain join strategies. It holds the credentials, target domain and OU, loads the
 * non-retriable client error codes from configuration, and provides a shared leave operation.
 * Subclasses supply PrepareForJoinAttempt and JoinAttempt.
 */
namespace Ralsalia.Desktop.Shims
{
	using System.Collections.Generic;
	using Ralsalia.Common.Logger;
	using Ralsalia.Desktop.Common;

	public abstract class DomainJoinStrategy
	{
		protected IWin32Api win32Api = T.Self.GetWin32Api();

		protected IConfiguration config = T.Self.GetConfiguration();

		protected string domainName;

		protected string accountOu;

		protected bool isDomain;

		protected string userName;

		protected string password;

		protected DomainLogUtils domainLogUtils;

		protected HashSet<uint> nonRetriableClientDomainJoinErrors;

		private readonly ILogger logger = LogFactory.GetLogger(typeof(DomainJoinStrategy));

		protected DomainJoinStrategy(DomainLogUtils domainLogUtils, string userName, string password, string domainName, string accountOu, bool isDomain)
		{
			this.domainName = domainName;
			this.accountOu = accountOu;
			this.isDomain = isDomain;
			this.domainLogUtils = domainLogUtils;
			this.userName = userName;
			this.password = password;
			// The field initializers for win32Api and config run before this body, so config is
			// already set when this line reads it.
			this.nonRetriableClientDomainJoinErrors = GetRetriableErrorsHashSet("nonRetriableDomainJoinErrors");
		}

		public abstract AttemptResult JoinAttempt();

		public abstract AttemptResult PrepareForJoinAttempt();

		/// <summary>
		/// Parses each configured string with uint.Parse, so a non-numeric entry throws
		/// FormatException. Duplicates collapse, and an empty list gives an empty set.
		/// </summary>
		protected HashSet<uint> GetRetriableErrorsHashSet(string configKey)
		{
			var nonRetriableErrors = new HashSet<uint>();
			var nonRetriableErrorsArray = this.config.GetConfigMultiString(configKey);
			foreach (string nonRetriableError in nonRetriableErrorsArray)
			{
				nonRetriableErrors.Add(uint.Parse(nonRetriableError));
			}

			return nonRetriableErrors;
		}

		public virtual bool LeaveAttempt(out uint result)
		{
			result = 0;
			logger.DebugFormat("Calling NetUnjoinDomain with username {0}, password.IsNullOrEmpty={1}", userName, string.IsNullOrEmpty(password));
			// Unjoins the local machine with no flags. Codes 0, 2692 and 1332 all count as
			// success.
			result = win32Api.NetUnjoinDomain(null, userName, password, 0);
			logger.DebugFormat("NetUnjoinDomain result: {0}", result);

			return UnjoinedSuccessfuly(result);
		}

		private bool UnjoinedSuccessfuly(uint unjoinResult)
		{
			switch (unjoinResult)
			{
				case 0:
				case 2692:
				case 1332:
					return true;
				default:
					return false;
			}
		}
	}
}
