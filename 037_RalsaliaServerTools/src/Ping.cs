using System;

namespace Ralsalia.Server.Tools
{
	/// <summary>
	/// Answers that the tools program starts and runs a tool; its run is not reported to the
	/// management server.
	/// </summary>
	[QuietTool]
	public class Ping
	{
		public static int Main(string[] args)
		{
			Console.WriteLine("Pong");
			return 0;
		}
	}
}
