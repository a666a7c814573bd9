/*
 * Command-line tool that loads layer groups from a CSV file into the management server. Arguments
 * are parsed and validated as in the export tool, except the file must already exist. Go sends the
 * raw file bytes to the server, which returns them as layer group records, then submits those
 * records for import and prints the count the import call returns. Main passes Go's result on as
 * the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Ralsalia.Management.Common;
using Ralsalia.Common;
using Ralsalia.Server.Tools.Common;


namespace Ralsalia.Server.Tools.LayerGroup
{
	[PublicTool("ImportLayerGroup", "Import layer group from .csv file")]
	public class ImportLayerGroup
	{
		private static readonly ImportLayerGroupParameters parameters = new ImportLayerGroupParameters();
		private IAdminApi adminApi;

		private sealed class ImportLayerGroupParameters
		{
			public string csvFilePath;
			public string mgmtAddress;
		}

		public ImportLayerGroup(string[] args)
		{
			ParseParameters(args);
			ValidateParameters();

			adminApi = ConnectToServer(parameters.mgmtAddress);
		}

		public static int Main(string[] args)
		{
			try
			{
				return new ImportLayerGroup(args).Go();
			}
			catch (SyntaxException e)
			{
				Console.WriteLine("Invalid program parameter(s): {0}", e.Message);
				Console.WriteLine();
				PrintUsage();
			}
			catch (Exception e)
			{
				Console.WriteLine("Unhandled exception: {0}", e);
				return -1;
			}
			return 0;
		}
		

		public int Go()
		{
			try
			{
				// The whole file is read into memory, and parsing is done by the server call
				// rather than locally.
				IList<LayerGroupInfo> layerGroupsToImport =
					adminApi.GetLayerGroupInfo(File.ReadAllBytes(parameters.csvFilePath));

				layerGroupsToImport = adminApi.ImportLayerGroups(layerGroupsToImport);
				Console.WriteLine("{0} layer groups were imported successfully.", layerGroupsToImport.Count);
				return 0;
			}
			catch (FaultException<ManagementServerFaultCode> e)
			{
				// Server faults report their minor code string. Any other failure, including a
				// file read error, prints the exception message, and both paths return -1.
				Console.WriteLine("Failed to import layer groups. {0}", e.Detail.MinorCodeString);
				return -1;
			}
			catch (Exception e)
			{
				Console.WriteLine("Failed to import layer groups. {0}", e.Message);
				return -1;
			}
		}


		private static void ParseParameters(string[] args)
		{
			int i = 0;
			if (args.Length >= 1)
			{
				parameters.mgmtAddress = args[i++];
			}

			if (args.Length >= 2)
			{
				// Lowercased like the export tool, so the existence check runs on the lowercased
				// path.
				parameters.csvFilePath = args[i].ToLower();
			}
		}

		private static void ValidateParameters()
		{
			if (string.IsNullOrEmpty(parameters.mgmtAddress))
			{
				throw new SyntaxException(string.Format("Invalid Management Server Address {0}", parameters.mgmtAddress));
			}

			if (string.IsNullOrEmpty(parameters.csvFilePath))
			{
				throw new SyntaxException(string.Format("Csv file path required"));
			}

			if (!parameters.csvFilePath.EndsWith(".csv"))
			{
				throw new SyntaxException(string.Format("Invalid CSV file: {0}", parameters.csvFilePath));
			}
			if (!File.Exists(parameters.csvFilePath))
			{
				throw new SyntaxException(string.Format("The file does not exist: {0}", parameters.csvFilePath));
			}
		}

		private static void PrintUsage()
		{
			Console.WriteLine("Usage: {0} <ManagementServerAddress> <CsvFilePath>", typeof(ImportLayerGroup).Name);
			Console.WriteLine("<CsvFilePath> - Path of layer group csv file, first line of the file should be description title.");
			// Exits with -1 itself, so Main's return after a SyntaxException is not reached.
			Environment.Exit(-1);
		}

		private IAdminApi ConnectToServer(string mgmtServerAddress)
		{
			IAdminApi adminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
			
			return adminApi;
		}
	}
}
