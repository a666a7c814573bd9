/*
 * Resolves the given server address, connects to the management server through
 * ExplorerApiRetryProxy and asks it to enable web access. The exit code is 0 when access is
 * enabled, 2 when the address argument is missing, and 1 when resolution fails, the server
 * refuses, or an exception occurs.
 */
using System;
using System.Net;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Tools.Installation
{
	public class WebEnsureEnabled
	{
		private const int ExitCodeSuccess = 0;
		private const int ExitCodeFailure = 1;
		private const int ExitCodeUsage = 2;

		private static void PrintUsage()
		{
		    Console.Error.WriteLine(@"Usage:");
            Console.Error.WriteLine(@"  {0} <serverAddress>", typeof(WebEnsureEnabled).Name);
		}

		/// <summary>
		/// Returns true only when the host resolves to an address other than IPAddress.Any.
		/// Resolution exceptions are printed and give false.
		/// </summary>
		private static Boolean ValidateHost(String host)
		{
			try
			{
				var ip = NetUtils.ResolveIpAddress(host);
				if (ip != IPAddress.Any)
				{
					return true;
				}
			}
			catch (Exception ex)
			{
			    Console.WriteLine("ERROR: Unable to resolve '{0}' - {1}", host, ex.Message);
			}
			return false;
		}
		public static int Main(String[] args)
		{
			if (args.Length < 1)
			{
				PrintUsage();
				return ExitCodeUsage;
			}

			// Only the first argument is used; any others are ignored.
			var hostAddress = args[0];
			if (!ValidateHost(hostAddress))
			{
				return ExitCodeFailure;
			}

			// The config-file provider is installed before the proxy is built.
			ConfigEnvironment.SetProvider(new ConfigFileEnvironmentProvider());

			// The using statement disposes the proxy on every return path, including the exception
			// branch.
			using (var managementApi = new ExplorerApiRetryProxy(new DummyUserImpersonator(), NetUtils.ConstructExplorerAddress(hostAddress)))
			{
				try
				{
					Console.WriteLine(@"Trying to establish a connection to supplied EvteTo Mirage Management Server ...");
                    if (managementApi.EnableWebAccess())
                    {
                        Console.WriteLine(@"Web Access is enabled");
                        return ExitCodeSuccess;
                    }

                    Console.WriteLine(@"Connection successful, but unable to enable Web Access");
                    return ExitCodeFailure;
				}
				catch (Exception ex)
				{
                    Console.WriteLine(@"Unhandled exception during connection to EvteTo Mirage Management Server: " + ex);
					return ExitCodeFailure;
				}
			}
		}
	}
}
