/*
 * Imports CVDs into a cluster from a volume exported elsewhere, driven by command-line flags and
 * the management admin API. The constructor parses and checks the flags, builds the API proxy and
 * resolves the optional target volume. Go then asks the server to import the source volume and
 * prints the resulting events. It pages through the CVDs carrying the source volume name, adds
 * them to a named collection (reused or created), and starts a task moving them to the target
 * volume. The shared cvdIds list must be filled before the collection and move steps read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ExportImportVolume
{
	[DevTool("Storage", "Import CVD's that were exported from remote cluster using the ExportVolume tool")]
	public class ImportVolume
	{
		private string serverAddress;
		private string sourceVolumePath;
		private string collectionName;
		private string sourceVolumeName;
		private string targetVolumeName;
		private PolicyIdentifier uploadPolicy;
		/// <summary>
		/// Stays -1 when no target volume name was given; otherwise it holds the id looked up by
		/// name.
		/// </summary>
		private int targetVolumeId;

		private readonly IAdminApi adminApi;
		/// <summary>
		/// Filled only by GetAllCvdIds, then read by CreateCollection and MoveCvds.
		/// </summary>
		private readonly List<PvdId> cvdIds;

		public ImportVolume(IEnumerable<string> args)
		{
			cvdIds = new List<PvdId>();
			serverAddress = null;
			sourceVolumePath = null;
			collectionName = null;
			uploadPolicy = null;
			targetVolumeName = null;
			targetVolumeId = -1;
			// The order is required: the proxy needs the checked serverAddress, and the target
			// volume lookup needs the proxy.
			ParseArguments(args.ToList());
			ParamsSanity();
			adminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
			targetVolumeId = GetTargetVolumeNAme();
		}

		/// <summary>
		/// A SyntaxException prints its message and the usage text; any other exception prints in
		/// full and returns -1.
		/// </summary>
		public static int Main(string[] args)
		{
			try
			{
				new ImportVolume(args).Go();
			}
			catch (SyntaxException e)
			{
				Console.Out.WriteLine(e.Message);
				Usage();
			}
			catch (Exception e)
			{
				Console.Out.WriteLine(e);
				return -1;
			}

			return 0;
		}

		private void Go()
		{
			// The call returns event ids; PrintEvents resolves them to readable event details.
			IList<EventId> importEvents = adminApi.ImportVolume(sourceVolumeName, sourceVolumePath,
				CreateImportedVolumeDescreption(), uploadPolicy);
			
			PrintEvents(importEvents);
			GetAllCvdIds();

			// The collection and move steps run only when at least one CVD carries the source
			// volume name.
			if (cvdIds.Count > 0)
			{
				CreateCollection();
				MoveCvds();
			}
			else
			{
				Console.Out.WriteLine("Nothing to import from: '{0}'", sourceVolumePath);
			}
		}

		private void MoveCvds()
		{
			// Any failure here is written to the console and swallowed, so Go still completes.
			try
			{
				TaskInfo task = adminApi.MoveCvdVolume(cvdIds, targetVolumeId);
				Console.Out.WriteLine("Moving {0} CVDs to volume {1}. TaskId: {2}", cvdIds.Count, targetVolumeName, task.TaskId);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
		}

		private void CreateCollection()
		{
			bool newCollection;

			CollectionId collectionId = GetCollectionId(out newCollection);

			adminApi.AddCvdsToCollection(collectionId, cvdIds);

			if(newCollection)
				Console.Out.WriteLine("Created collection: '{0}' with {1} CVDs", collectionName, cvdIds.Count);
			else
				Console.Out.WriteLine("Added to collection: '{0}' {1} CVDs", collectionName, cvdIds.Count);
		}

		/// <summary>
		/// Names are matched exactly and case-sensitively. Single throws if two existing
		/// collections share the name. With no match, a new collection is made with a UTC timestamp
		/// description.
		/// </summary>
		private CollectionId GetCollectionId(out bool newCollection)
		{
			IList<CollectionInfo> existingCollections = adminApi.ListAllCollections();

			if(existingCollections.Any(col => col.Name.Equals(collectionName)))
			{
				newCollection = false;
				return existingCollections.Single(col => col.Name.Equals(collectionName)).CollectionId;
			}

			newCollection = true;
			return adminApi.AddCollection(collectionName, String.Format("Imported CVDs on {0}(UTC)", DateTime.UtcNow), null);
		}

		/// <summary>
		/// The first page is fetched before the loop and the same PageProperties object is passed
		/// to every NextPvds call, its page index moved on before each next fetch. Each pass adds
		/// the current page and stops once that page reports no next page.
		/// </summary>
		private void GetAllCvdIds()
		{
			PageProperties properties = new PageProperties();
			ToolsCommonUtils.AddVolumeNameFilterForCvd(properties, sourceVolumeName);
			QueryPage<ManagementCvdInfo> cvdsPage = adminApi.NextPvds(properties);

			while (true)
			{
				cvdIds.AddRange(cvdsPage.Elements.Select(cvd => cvd.PvdId));
				if (!cvdsPage.NextPageAvailable)
					break;
				properties.PageIndex++;
				cvdsPage = adminApi.NextPvds(properties);
			}
		}

		private void PrintEvents(IList<EventId> importEvents)
		{
			IList<EventInfo> results = adminApi.GetEvents(importEvents);

			foreach (EventInfo eventInfo in results)
				Console.Out.WriteLine(FormatEventInfo(eventInfo));
		}

		private static string FormatEventInfo(EventInfo eventInfo)
		{
			// LongDescription acts as a format string. For example, "Imported {0}" with ["vol1"]
			// gives "Imported vol1"; a placeholder with no matching parameter throws
			// FormatException.
			string longMessage = String.Format(eventInfo.LongDescription, eventInfo.LongDescriptionParams);
			string shortMessage = eventInfo.ShortDescription;
			string exceptionMessage = eventInfo.ExceptionDescription;

			string res = String.Format("{0} {1}", longMessage, shortMessage);
			// The exception text goes on its own line, and only when there is some.
			if (!string.IsNullOrEmpty(exceptionMessage))
				res += String.Format("\nException: {0}", exceptionMessage);

			return res;
		}

		private static string CreateImportedVolumeDescreption()
		{
			return String.Format("Imported on: {0}(UTC)", DateTime.UtcNow);
		}

		private static void Usage()
		{
			Console.Out.WriteLine("Usage: {0}", typeof(ImportVolume).Name);
			Console.Out.WriteLine("\t-serverAddress [Management Server address]");
			Console.Out.WriteLine("\t-sourceVolumePath [UNC path of cvdsVolume to mount]");
			Console.Out.WriteLine("\t-sourceVolumeName [Name for volume]");
			Console.Out.WriteLine("\t-collectionName [Name for a collection for the added CVDs. Date will be added automatically]");
			Console.Out.WriteLine("\t-uploadPolicy [Upload policy for imported CVDs, example: 1 1.0]");
			Console.Out.WriteLine("\t-targetVolumeName [volume name] optional. volume ID to import into, or don't specify for auto select");
		}

		/// <summary>
		/// Consumes from the shared list, so each call moves parsing forward. A flag given as the
		/// last token, such as "-serverAddress" alone, throws here.
		/// </summary>
		private static string RemoveFirstArgument(IList<string> argsList)
		{
			if (argsList.Count == 0)
				throw new SyntaxException("Missing argument");

			string res = argsList[0];
			argsList.RemoveAt(0);
			return res;
		}

		private void ParseArguments(IList<string> argsList)
		{
			while (argsList.Count > 0)
			{
				string arg = RemoveFirstArgument(argsList);
				// Flags are lowercased first, so "-ServerAddress" and "-serveraddress" both match.
				switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
				{
					case "-serveraddress":
						serverAddress = RemoveFirstArgument(argsList);
						break;
					case "-sourcevolumepath":
						sourceVolumePath = RemoveFirstArgument(argsList);
						break;
					case "-sourcevolumename":
						sourceVolumeName = RemoveFirstArgument(argsList);
						break;
					case "-collectionname":
						collectionName = RemoveFirstArgument(argsList);
						break;
					case "-uploadpolicy":
						// A policy may span several tokens, so it is gathered separately rather
						// than taken as one value.
						uploadPolicy = GetPolicyId(argsList);
						break;
					case "-targetvolumename":
						targetVolumeName = RemoveFirstArgument(argsList);
						break;
					default:
						throw new SyntaxException(String.Format("Unexpected parameter: {0}", arg));
				}
			}
		}

		private static PolicyIdentifier GetPolicyId(IList<string> argsList)
		{
			string permissionIdArgs = RemoveIdArguments(argsList);
			return ParsePolicyId(permissionIdArgs);
		}

		private static PolicyIdentifier ParsePolicyId(string idStr)
		{ 
			if (StringUtils.EqualsIgnoreCase(idStr, "null"))
				return null;

			// Dots, commas, parentheses and spaces all separate parts. For example, "1 1.0 "
			// splits to ["1","1","0"], giving policy 1 with image version 1.0, and "5" gives
			// policy 5. Two parts, or none when the flag had no tokens, throw SyntaxException.
			// Non-numeric parts make int.Parse throw FormatException.
			string[] idParts = idStr.Split(new[] { ' ', ',', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
			if (idParts.Length == 3)
				return new PolicyIdentifier(int.Parse(idParts[0]), new ImageVersion(int.Parse(idParts[1]), int.Parse(idParts[2])));

			if(idParts.Length == 1)
				return new PolicyIdentifier(int.Parse(idParts[0]));

			throw new SyntaxException("Incorrect policy identifier format");
		}

		private static string RemoveIdArguments(IList<string> argsList)
		{
			StringBuilder res = new StringBuilder();
			// Collects tokens up to the next one starting with "-", each followed by a space. For
			// example, ["1","1.0","-x"] yields "1 1.0 " and leaves "-x" for ParseArguments.
			while (argsList.Count > 0 && !argsList[0].StartsWith("-", StringComparison.Ordinal))
				res.Append(RemoveFirstArgument(argsList)).Append(" ");

			return res.ToString();
		}

		/// <summary>
		/// targetVolumeName is the only flag not required here.
		/// </summary>
		private void ParamsSanity()
		{
			if (serverAddress == null)
				throw new SyntaxException("Missing parameter: serverAddress");

			if (sourceVolumePath == null)
				throw new SyntaxException("Missing parameter: sourceVolumePath");

			if (collectionName == null)
				throw new SyntaxException("Missing parameter: collectionName");

			// The object cast forces a reference null check, bypassing any == overload on
			// PolicyIdentifier.
			if ((object)uploadPolicy == null)
				throw new SyntaxException("Missing parameter: uploadPolicy");

			if (sourceVolumeName == null)
				throw new SyntaxException("Missing parameter: sourceVolumeName");
		}

		private int GetTargetVolumeNAme()
		{
			// Skips the server lookup entirely when no target volume name was given.
			if (targetVolumeName == null)
				return -1;
			return ToolsCommonUtils.GetVolumeId(adminApi, targetVolumeName);
		}
	}
}
