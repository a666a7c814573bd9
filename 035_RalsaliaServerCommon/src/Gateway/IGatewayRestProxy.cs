using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Gateway {
	/// <summary>
	/// A callback to be invoked when configuration result is returned
	/// </summary>
	/// <param name="result"></param>
	public delegate void OnGatewayConfigurationResult(GatewayRestError result);

	/// <summary>
	/// A callback to be invoked when a logon message setup has returned
	/// </summary>
	/// <param name="result"></param>
	public delegate void OnGatewayLogonMessageResult(GatewayRestError result);

	/// <summary>
	/// A callback to be invoked when status of the gateway is obtained.
	/// </summary>
	/// <param name="status"></param>
	/// <param name="node"></param>
	public delegate void OnGatewayStatus(GatewayRestError status, GatewayServerNode node);

	/// <summary>
	/// A rest api, determining gateway api
	/// </summary>
	public interface IGatewayRestProxy {
		/// <summary>
		/// Updates the gateway configuration (in async mode)
		/// </summary>
		/// <param name="updatedNode"></param>
		/// <param name="callback"></param>
		void ConfigureGateway(GatewayServerNode updatedNode, OnGatewayConfigurationResult callback);

		/// <summary>
		/// Gets status of the gateway in async mode
		/// </summary>
		/// <param name="callback"></param>
		void GetGatewayStatus(OnGatewayStatus callback);

		/// <summary>
		/// Sets the logon notification message (logon screen message)
		/// </summary>
		/// <param name="message"></param>
		/// <param name="callback"></param>
		void SetGatewayLogonMessage(string message, OnGatewayLogonMessageResult callback);
	}
}
