/*
 * Command-line tool that writes the layer groups from the management server into a CSV file. The
 * constructor parses two positional arguments into a static parameters object, validates them and
 * opens an admin API proxy. Go then pages through layer groups 200 at a time in ascending id
 * order. It appends each page's rows to one UTF-8 writer and writes the header row only with the
 * first page.
 */
using System;
using System.IO;
using System.Text;
using Ralsalia.Management.Common;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Tools.Common;


namespace Ralsalia.Server.Tools.LayerGroup
{
	[PublicTool("ExportLayerGroup", "Export all layer groups in the system onto a csv file")]
	public class ExportLayerGroup
	{
		/// <summary>
		/// Static and shared by every instance; the static parse and validate methods fill and read
		/// it.
		/// </summary>
		private static readonly ExportLayerGroupParameters parameters = new ExportLayerGroupParameters();
		private IAdminApi adminApi;

		private sealed class ExportLayerGroupParameters
		{
			public string csvFilePath;
			public string mgmtAddress;
		}

		public ExportLayerGroup(string[] args)
		{
			ParseParameters(args);
			ValidateParameters();

			adminApi = ConnectToServer(parameters.mgmtAddress);
		}

		public static int Main(string[] args)
		{
			try
			{
				new ExportLayerGroup(args).Go();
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


		public void Go()
		{
			var pageProperties = new PageProperties
			{
				PageIndex = 1,
				PageSize = 200,
				SortDescription = new SortDescription(ElementProperties.LAYERGROUP_ID, ElementsOrder.ASCENDING),
				Filter = FilterExpressions.Empty()
			};

			// Append false truncates an existing file; ValidateParameters only prints a warning
			// about that.
			var streamWriter = new StreamWriter(parameters.csvFilePath, false, Encoding.UTF8);
			int totalCount = 0;

			using (streamWriter)
			{
				QueryPage<LayerGroupInfo> layerGroupsQueryPage;
				do
				{
					layerGroupsQueryPage =
						adminApi.NextLayerGroups(pageProperties);

					// The header is tied to the page index the server returns, so only page 1
					// writes titles.
					var writeTitles = layerGroupsQueryPage.PageIndex == 1;
					LayerGroupParser.WriteLayerGroups(layerGroupsQueryPage.Elements, streamWriter,
						writeTitles);

					totalCount += layerGroupsQueryPage.TotalElements;

					// The same properties object is reused with only the index advanced, until the
					// server reports no next page.
					pageProperties.PageIndex++;
				} while (layerGroupsQueryPage.NextPageAvailable);
			}
			Console.Out.WriteLine("{0} layer groups were exported to {1}", totalCount, parameters.csvFilePath);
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
				// The second argument is lowercased, so a .CSV extension passes the EndsWith
				// check; arguments after the second are ignored.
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
				return;

			Console.WriteLine("The CSV file {0} already exists. It will be overwritten.", parameters.csvFilePath);
		}

		private static void PrintUsage()
		{
			Console.WriteLine("Usage: {0} <ManagementServerAddress> <CsvFilePath>", typeof(ExportLayerGroup).Name);
			Console.WriteLine("<CsvFilePath> - Exported path of layer group csv file");
			// Exit ends the process with -1 here, so Main's return 0 after a SyntaxException is
			// never reached.
			Environment.Exit(-1);
		}

		private IAdminApi ConnectToServer(string mgmtServerAddress)
		{
			IAdminApi adminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
			
			return adminApi;
		}
	}
}
