/*
 * Result codes of gateway REST calls, with Succeed fixed at zero.
 */
using log4net.Core;

namespace Ralsalia.Server.Common.Gateway {
	public enum GatewayRestErrorCode {
		Succeed = 0,
		NetworkError,
		ConfigurationRejected,
		Unknown
	}
}
