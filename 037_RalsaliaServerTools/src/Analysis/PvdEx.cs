using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// A CVD row of a database export, with the machine and user names of its device.
	/// </summary>
	public class PvdEx : Pvd
	{
		public string MachineName { get; set; }

		public string UserName { get; set; }
	}
}
