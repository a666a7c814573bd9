/*
 * Joins a domain or workgroup directly with NetJoinDomain on each attempt. No preparation is
 * needed, so PrepareForJoinAttempt always succeeds.
 */
namespace Ralsalia.Desktop.Shims
{
	using Ralsalia.Common.Logger;
	using Ralsalia.Desktop.Common;
	using static Ralsalia.Desktop.Common.EventCodes;

	public class LegacyDomainJoinStrategy : DomainJoinStrategy
	{
		private static ILogger logger = LogFactory.GetLogger(typeof(LegacyDomainJoinStrategy));

		public LegacyDomainJoinStrategy(DomainLogUtils domainLogUtils, string userName, string password, string domainName, string accountOu, bool isDomain)
			: base(domainLogUtils, userName, password, domainName, accountOu, isDomain)
		{
		}

		public override AttemptResult JoinAttempt()
		{
			uint domainJoinResult = JoinDomain();
			switch (domainJoinResult)
			{
				case 0:
					domainLogUtils.LogSuccess();
					return AttemptResult.CompletedSuccessfully;
				case 2691:
					domainLogUtils.LogSuccessAlreadyJoined();
					return AttemptResult.CompletedSuccessfully;
				// If this was a domain join with an OU, the OU is dropped and a warning is sent,
				// so the retry joins without it. Otherwise the code is logged as an ordinary
				// retriable error. Both paths return Retry.
				case 2224:
					if (isDomain && !string.IsNullOrEmpty(accountOu))
					{
						ResetOu();
					}
					else
					{
						domainLogUtils.LogRetriableError(domainJoinResult);
					}

					return AttemptResult.Retry;
				default:
					// Codes that are not in the set are retried; codes in the set end the join.
					if (nonRetriableClientDomainJoinErrors.Contains(domainJoinResult))
					{
						domainLogUtils.LogNonRetriableError(domainJoinResult);
						return AttemptResult.NonRetriableFailure;
					}

					domainLogUtils.LogRetriableError(domainJoinResult);
					return AttemptResult.Retry;
			}
		}

		public override AttemptResult PrepareForJoinAttempt()
		{
			return AttemptResult.CompletedSuccessfully;
		}

		private uint JoinDomain()
		{
			logger.DebugFormat("Calling NetJoinDomain with username {0}, domain {1}, OU {2}, isDomain {3}", userName, domainName, accountOu, isDomain);
			// Base options are 34; a domain join adds bit 1, giving 35.
			uint options = 34u;
			if (isDomain)
			{
				options |= 1u;
			}

			var result = win32Api.NetJoinDomain(null, domainName, accountOu, userName, password, options);

			logger.DebugFormat("NetJoinDomain result: {0}", result);
			return result;
		}

		private void ResetOu()
		{
			domainLogUtils.SendWarningLogNoCode(EventCodes.MinorCode.JOIN_DOMAIN_FAILED_TO_JOIN_WITH_OU_JOINING_WO_OU, EventCodes.MinorCode.SUCCESSFULLY_JOINED_WORKGROUP);
			// Both copies of the OU are cleared, so later logs and the next NetJoinDomain call
			// both use no OU.
			domainLogUtils.AccountOu = null;
			this.accountOu = null;
		}
	}
}
