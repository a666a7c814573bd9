/*
 * Runs a full system-settings export from the command line and packs the result into one zip in
 * the output folder, using an external 7za.exe. It asks the management server to start an export
 * task, then runs every type in this assembly tagged with SettingsExportAttribute. It then clones
 * the driver library, exports app layers and base images, and archives settings files, USMT,
 * drivers and layers. A background TCP listener answers each connection with the current TaskState
 * name, and SetState pauses four seconds after each change so a polling client can see it. A
 * layers manifest stored inside the zip lets a later run detect an existing set and export
 * differentially.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using Ralsalia.Server.Tools.ExportImportLayers;

namespace Ralsalia.Server.Tools.ExportSystemSettings
{
	[PublicTool("SystemExport", "Exporting entire set of system settings")]
	[QuietTool]
	public class ExportSystemSettings
	{
		/// <summary>
		/// Manifest of exported layers, one "id,version,archive" line each; it lives in the output
		/// folder during a run and is stored inside the export zip between runs.
		/// </summary>
		private const string layersManifestFile = "layersManifest.lmf";
		/// <summary>
		/// Name of the export zip; PerformCleanup keeps entries with this name, and
		/// ValidateOutputFolder accepts a folder holding it.
		/// </summary>
		private const string exportSetName = "MirageSettingsExport.zip";
		private const string CompressorFileName = "7za.exe";
		/// <summary>
		/// 7-Zip arguments: {0} is the archive path and {1} the files to add. "u" updates the
		/// archive, -mm=deflate and -mx5 set method and level, and -y answers prompts with yes.
		/// </summary>
		private const string CompressorAddToArchiveParams = "u -mm=deflate -mx5 -y {0} {1}";
		/// <summary>
		/// 7-Zip "e" extracts without folder paths: {0} is the archive, {1} the target folder after
		/// -o, and {2} the entry name.
		/// </summary>
		private const string CompressorExtractFile = "e -y {0} -o{1} {2}";
		private const string CompressorUpdateFileToArchive = "u  -mm=deflate -mx5 -y {0} {1}";
		/// <summary>
		/// 7-Zip "d" deletes entries matching {1} from archive {0}, searching recursively because
		/// of -r.
		/// </summary>
		private const string CompressorRemoveFileFromArchive = "d {0} {1} -r";

		/// <summary>
		/// The name of the current value is the exact text the status listener sends to clients, so
		/// renaming a member changes what they receive.
		/// </summary>
		private enum TaskState
		{
			Start,
			ExportSettings,
			ExportBIs,
			Archiving,
			CleanDestination,
			Failed
		}

		/// <summary>
		/// Used both as 7za input wildcards and as Directory.EnumerateFiles patterns, so the files
		/// removed after archiving match the ones that were archived.
		/// </summary>
		private static string[] SettingsFileExtentions = new string[]
		{
			"*.xml",
			"*.config"
		};

		/// <summary>
		/// Filled by ParseOptions; an option that is not given leaves its field null.
		/// </summary>
		static string paramOutputFolder;
		static string paramMgmtServerAddress;
		static string paramTempFolder;
		static string paramCsvFile;

		static List<string> arguments;

		readonly string mgmntIpAddress;
		readonly string outputFolder;
		readonly string tempFolder;
		readonly string csvFile;
		
		private DateTime startTime;

		/// <summary>
		/// Written by the main thread through SetState and read by the listener thread for each
		/// client.
		/// </summary>
		TaskState currentState;

		TcpListener serverListener;
		int serverListenerPort;
		/// <summary>
		/// Loop flag for statusReporter; set by startServerListener and cleared by
		/// stopServerLister.
		/// </summary>
		bool listenerGo;

		public ExportSystemSettings(string mgmntIpAddress, string outputFolder, string tempFolder, string csvFile)
		{
			this.mgmntIpAddress = mgmntIpAddress;
			this.outputFolder = outputFolder;
			this.tempFolder = tempFolder;
			this.csvFile = csvFile;
			this.startTime = DateTime.Now;

			LogFactory.Init();
			Ralsalia.Common.Logger.Logger.SetContext(typeof(ExportSystemSettings));

			// Chosen before StartExportSettingsTask sends it to the server; the upper bound is
			// exclusive, so the port falls in 9000–9998.
			serverListenerPort = new Random().Next(9000, 9999);
		}

		public static void Main(string[] args)
		{
			arguments = new List<string>();
			arguments.AddRange(args);
			arguments.Add("propagateExcpetions");

			if (args.Length < 1)
			{
				PrintUsage();
				return;
			}

			try
			{
				// Parse options
				ParseOptions(args);

				// The real work
				RunExportSystemSettings(paramMgmtServerAddress, paramOutputFolder, paramTempFolder, paramCsvFile);
			} 
			catch( Exception e )
			{
				// Fatal exceptions are always rethrown, as is any exception when the caller passed
				// "propagateExcpetions" in args; ExecuteSettingsExportTools passes that flag to
				// the tools it invokes. Other exceptions are only printed.
				if (ExceptionUtils.IsExceptionFatal(e) || args.Contains("propagateExcpetions"))
				{
					throw;
				}

				Console.WriteLine("\rUnhandled exception during Export System Settings and layers:");
				Console.WriteLine(e);
			}
		}

		static void RunExportSystemSettings(string paramMgmtServerAddress, string paramOutputFolder, string paramTempFolder, string paramCsvFile = null)
		{
			var t = new ExportSystemSettings(paramMgmtServerAddress, paramOutputFolder, paramTempFolder, paramCsvFile);
			t.Run();
		}

		static void ParseOptions(string[] args)
		{
			// The index is advanced inside each case: the option is at i, its value at i+1, and
			// then i moves past both. For example, "-outputFolder X -MirageMgmtIp Y" reads X at 1
			// and Y at 3, then stops at 4. Parsing stops at the first argument without a leading
			// "-". A final option with no value throws IndexOutOfRangeException.
			for (int i = 0; i < args.Length; )
			{
				string option = args[i];
				if (!option.StartsWith("-"))
				{
					return;
				}

				switch (option)
				{
					case "-outputFolder":
						paramOutputFolder = args[++i];
						// Validation happens during parsing, so a missing output folder is created
						// before any export starts.
						ValidateOutputFolder(paramOutputFolder);
						i++;
						break;


					case "-MirageMgmtIp":
						paramMgmtServerAddress = args[++i];
						i++;
						break;

					case "-tempVolumePath":
						paramTempFolder = args[++i];
						i++;
						break;

					case "-layersFile":
						paramCsvFile = args[++i];
						i++;
						break;

					default:
						throw new ArgumentException("Unknown option " + option);
				}
			}
		}

		/// <summary>
		/// Accepts a missing folder (which it creates), an empty one, one holding only the export
		/// zip, or one holding exactly the zip plus a Layers.csv. Anything else throws with the
		/// full file list.
		/// </summary>
		private static void ValidateOutputFolder(string paramOutputFolder)
		{
			if( !Directory.Exists(paramOutputFolder) )
			{
				// not existing? create directory and quit validation
				Directory.CreateDirectory(paramOutputFolder);
				return;
			}

			// The search is recursive, so files in subfolders count toward the allowed one or two
			// files.
			var files = Directory.GetFiles(paramOutputFolder, "*.*", SearchOption.AllDirectories);
			if (!files.Any())
			{
				// empty directory. nothing else to do
				return;
			}

			if (files.Count() == 1 && files[0].EndsWith(exportSetName, StringComparison.CurrentCultureIgnoreCase))
			{
				// file contains only the a previous exportsSetGeneratedFile. nothing else to do
				return;
			}

			if(files.Count() == 2)
			{
				if(files.Any(f => f.EndsWith(exportSetName, StringComparison.CurrentCultureIgnoreCase)))
				{
					if(files.Any(f => f.EndsWith("Layers.csv", StringComparison.CurrentCultureIgnoreCase)))
					{
						// file contains the a previous exportsSetGeneratedFile, and the layers csv from a differential export. nothing else to do
						return;
					}
				}
			}

			throw new ArgumentException("Export directory must be empty or contain export set alone. Contain files: " + string.Join("\r\n", files));
		}

		static void PrintUsage()
		{
			Console.WriteLine("Usage: {0} [options] ", typeof(ExportSystemSettings).Name);
			Console.WriteLine("Options:\r\n\t -outputFolder <path> Path to place exported archives");
			Console.WriteLine("\t-MirageMgmtIp <ip>   Provide mgmt server ip");
			Console.WriteLine("\t-tempVolumePath <path>   Path to store temporary files and volumes");
			Console.WriteLine("\t-layersFile  [layers csv file. File Format: LayerId,LayerVersion ] (Optional, default will export all layers) ");
		}

		/// <summary>
		/// Two phases. Failures in settings or driver export abort before any layer work. Failures
		/// in the layer phase still reach the finally block, which cleans up, reports
		/// CleanDestination and clears the listener flag.
		/// </summary>
		void Run()
		{
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);

			// Clears leftovers from earlier runs before any export writes into the folder, keeping
			// only the export zip.
			PerformCleanup();
			Console.WriteLine("=== Export System Settings ===");

			// Runs outside the try blocks, so a failure to reach the server or start the listener
			// propagates to Main.
			StartExportSettingsTask();
			try
			{
				ExecuteSettingsExportTools();
				ExportDriverLibrary(outputFolder);
			}
			catch(Exception e)
			{
				Console.WriteLine("Aborting due to error: ");
				Console.WriteLine(e.Message);
				// NotifyFailure blocks for four seconds, so Failed is visible to pollers before
				// the cleanup below runs.
				NotifyFailure();
				PerformCleanup();
				return;
			}

			try
			{
				PrepareOutputFolderForLayerExtraction();

				var layers = GetAllLayers();

				ExtractAndArchiveRequiredLayers(layers);
				ArchiveSettingsToExportSet();

				Console.WriteLine("Done.");
			}
			catch(Exception e)
			{
				Console.WriteLine("Failed during layers export with error: {0}", e.Message);
				NotifyFailure();
			}
			finally
			{
				PerformCleanup();
				// Set after Failed has already been shown for four seconds, so pollers see the
				// failure and then the cleanup state.
				SetState(TaskState.CleanDestination);
				stopServerLister();
			}
		}

		/// <summary>
		/// Merges eligible app layers and base images into one list, which
		/// ExtractAndArchiveRequiredLayers later writes out.
		/// </summary>
		IList<BaseImageInfo> GetAllLayers()
		{
			IAdminApi adminApi = ConnectToServer(mgmntIpAddress);

			// ToList gives a mutable list that AddAll can append the base images to.
			IList<BaseImageInfo> layers = adminApi.GetAllEligibleAppLayers().ToList(); // note that the collection not the same, but used to union them
			var baseImages = adminApi.GetAllBaseImages();

			StaticUtils.AddAll<BaseImageInfo>(layers, baseImages);
			
			return layers;
		}

		void ExtractAndArchiveRequiredLayers(IList<BaseImageInfo> layers)
		{
			int newLayers;
			string layersCsvFile;

			// A given CSV is used as is; only rows with two non-blank fields are counted.
			if (csvFile != null && File.Exists(csvFile))
			{
				layersCsvFile = csvFile; // contain the selected layers to archive				
				newLayers= CountCsvLayers(csvFile);
				Console.WriteLine("Found csv file, will export {0} layers", newLayers);
			}
			else
			{
				// need to generate a new layer csv file
				layersCsvFile = GenerateLayersCsv(layersManifestFile, outputFolder, layers, out newLayers);
				Console.WriteLine("Auto-generated layers csv file, will export {0} layers.", newLayers);
			}

			// With zero layers nothing is exported, and the manifest left in the output folder is
			// removed by the final cleanup. Otherwise the steps run in order: export, append to
			// the manifest, replace the layer zip in the set, then store the updated manifest in
			// the set.
			if(newLayers > 0)
			{
				var layersPath = ExportLayers(layersCsvFile, outputFolder, mgmntIpAddress, tempFolder);

				UpdateManifestFile(layersPath, layersCsvFile, layersManifestFile, outputFolder);
				SetState(TaskState.Archiving);

				AddLayersToExportSet(outputFolder, layersPath, exportSetName);
				UpdateManifestToArchive(outputFolder, exportSetName, layersManifestFile);
			}
		}

		/// <summary>
		/// Counts rows that pass ValidCsvRow, so blank or malformed lines do not add to the total.
		/// </summary>
		static int CountCsvLayers(string csvFile)
		{
			int validLayers = 0;
			using (StreamReader reader = File.OpenText(csvFile))
			{
				while (!reader.EndOfStream)
				{
					string line = reader.ReadLine();

					if(ValidCsvRow(line))
					{
						validLayers++;
					}
				}
			}

			return validLayers;
		}

		static bool ValidCsvRow(string line)
		{
			var split = line.Split(new char[] { ',' });
			// For example, "12, 3" is valid, while "12," (blank second field) and "1,2,3" (three
			// fields) are not.
			return (split.Length == 2) && (split[0].Trim() != string.Empty) && (split[1].Trim() != string.Empty);
		}

		/// <summary>
		/// When a zip already exists, its manifest is extracted into the output folder so
		/// GenerateLayersCsv can skip listed layers and UpdateManifestFile can append to it.
		/// Otherwise an empty manifest is created so both find a file.
		/// </summary>
		void PrepareOutputFolderForLayerExtraction()
		{
			SetState(TaskState.ExportBIs);
			if (ExportSetExists(outputFolder, exportSetName))
			{
				Console.WriteLine("Existing export archive exists, perfroming differential layer export!");
				try
				{
					ExtractManifestFileFromSet(outputFolder, layersManifestFile, exportSetName);
				}
				catch( Exception e )
				{
					throw new OperationCanceledException("Failed to extract the existing export set", e);
				}
			}
			else
			{
				// Close releases the handle from File.Create so the later append stream can open
				// the file.
				File.Create(Path.Combine(outputFolder, layersManifestFile)).Close();
			}
		}

		/// <summary>
		/// Discovers tools by reflection: every type in this assembly marked with
		/// SettingsExportAttribute has its static Main, public or not, invoked with the output
		/// folder and server address. A type without Main stops the whole run.
		/// </summary>
		void ExecuteSettingsExportTools()
		{
			var assm = System.Reflection.Assembly.GetExecutingAssembly();
			var attrType = typeof(SettingsExportAttribute);
			List<Type> tools = assm.GetTypes().Where(t => Attribute.IsDefined(t, attrType)).ToList();

			SetState(TaskState.ExportSettings);
			
			foreach (var tool in tools)
			{
				var mainMethod = tool.GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				if (mainMethod == null)
				{
					Console.WriteLine("Main method not found in type " + tool.Name);
					throw new InvalidOperationException(string.Format("Tool: {0}, contains no Main method", tool.Name));
				}

				object exitCode = -1;
				try
				{
					exitCode = mainMethod.Invoke(null, new object[] { new string[] { "-outputFolder", paramOutputFolder, "-MirageMgmtIp", paramMgmtServerAddress, "propagateExcpetions" } });
					// A void Main returns null, which counts as success; only a non-zero int
					// return is treated as failure.
					if( exitCode != null && exitCode is int && ((int)exitCode) != 0 )
					{
						throw new ApplicationException(string.Format("{0} exited with code {1}", tool.Name, exitCode));
					}

					Console.WriteLine("Finished executing tool {0} with exit code {1}", tool.Name, exitCode);
				}
				catch (Exception e)
				{
					Console.WriteLine("Tool {0} failed for reason {1}", tool.Name, e.Message);
					throw;
				}
			}
		}

		/// <summary>
		/// Writes the driver library into a Drivers subfolder of the output folder, which
		/// AddDriverLibraryToExportSet later archives and deletes.
		/// </summary>
		static void ExportDriverLibrary(string outputFolder)
		{
			var adminApi = ConnectToServer(paramMgmtServerAddress);

			var cloner = new DriverLibraryCloner.DriverLibraryCloner((IAdminApiProxy)adminApi, true, PathUtils.FullPath(outputFolder, "Drivers"));
			try
			{
				cloner.Go();
			}
			catch (Exception e)
			{
				Console.WriteLine("failed to export drivers! \r\n" + e.Message);
				throw;
			}

		}

		/// <summary>
		/// Sends this machine's IPv4 address and the chosen port to the server, then starts the
		/// listener on that same port.
		/// </summary>
		void StartExportSettingsTask()
		{
			IAdminApi adminApi = ConnectToServer(mgmntIpAddress);
			adminApi.ExportSystemSettings(getLocalAddress().ToString(), serverListenerPort);
			startServerListener();
			SetState(TaskState.Start);
			Console.WriteLine("Server task started");
		}

		void OnProcessExit(object sender, EventArgs e)
		{
			Console.WriteLine("Performing cleanup");
			PerformCleanup();
		}

		/// <summary>
		/// Each state change costs four seconds, so a full run always spends that time at every
		/// transition.
		/// </summary>
		void SetState(TaskState taskState)
		{
			currentState = taskState;
			Thread.Sleep(4000); // allow client to fetch the state before beginning the next step
		}

		/// <summary>
		/// Order of archiving: top-level settings files and Config, then USMT, then Drivers. Each
		/// step removes its source files after adding them.
		/// </summary>
		void ArchiveSettingsToExportSet()
		{
			SetState(TaskState.Archiving);
			AddSettingsFilesToExportSet(outputFolder, exportSetName);
			AddUSMTToExportSet(outputFolder, exportSetName);
			AddDriverLibraryToExportSet(outputFolder, exportSetName);

		}

		/// <summary>
		/// For each pattern, 7za adds outputFolder\*.xml or *.config to the zip. On exit code 0 the
		/// matching files are deleted; any other code throws. The Config folder is then added in
		/// one more update.
		/// </summary>
		private static void AddSettingsFilesToExportSet(string outputFolder, string exportSetFile, bool removeOriginals = true)
		{
			foreach (var extention in SettingsFileExtentions)
			{
				string filesToCompress = Path.Combine(outputFolder, extention);
				var process = StartProcess(
					CompressorFileName,
					String.Format(CompressorAddToArchiveParams,
								Path.Combine(outputFolder, exportSetFile),
								filesToCompress));

				Console.Out.WriteLine("Archiving settings to output file..");
				process.WaitForExit();

				if (process.ExitCode == 0)
				{
					if (removeOriginals)
					{
						// EnumerateFiles searches only the top folder, the same set of files the
						// wildcard passed to 7za covers.
						foreach (var fileToRemove in Directory.EnumerateFiles(outputFolder, extention))
						{
							File.Delete(fileToRemove); // only remove config, xml files
						}
					}
				}
				else
				{
					throw new OperationCanceledException("Failed to AddSettingsFilesToExportSet");
				}
			}

			string updateParams = String.Format(CompressorUpdateFileToArchive,
									Path.Combine(outputFolder, exportSetName),
									Path.Combine(outputFolder, "Config"));

			var updateProcess = StartProcess(CompressorFileName, updateParams);
			updateProcess.WaitForExit();
		}

		private void AddDriverLibraryToExportSet(string outputFolder, string exportSetName, bool removeOriginal = true)
		{
			// 7za u  -mm=deflate -mx5 -y  "C:\Test\a.zip" "C:\Test\a.txt b.txt c.txt" "C:\Test\ttt"

			string updateParams = String.Format(CompressorUpdateFileToArchive,
										Path.Combine(outputFolder, exportSetName),
										Path.Combine(outputFolder, "Drivers"));

			Process process = new Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.FileName = CompressorFileName;
			process.StartInfo.Arguments = updateParams;
			process.Start();

			Console.Out.WriteLine("Archiving Driver library to output file..");
			// Reading all output before WaitForExit keeps the redirected pipe from filling and
			// blocking the child process.
			process.StandardOutput.ReadToEnd();
			process.WaitForExit();

			if (removeOriginal)
			{
				Directory.Delete(Path.Combine(outputFolder, "Drivers"),true);
			}
		}

		/// <summary>
		/// Adds the USMT folder to the zip, writes 7za's console output to USMT.log inside that
		/// folder, and deletes the folder when removeOriginal is set.
		/// </summary>
		private static void AddUSMTToExportSet(string outputFolder, string exportSetName, bool removeOriginal = true)
		{
			// 7za u  -mm=deflate -mx5 -y  "C:\Test\a.zip" "C:\Test\a.txt b.txt c.txt" "C:\Test\ttt"

			string updateParams = String.Format(CompressorUpdateFileToArchive,
										Path.Combine(outputFolder, exportSetName),
										Path.Combine(outputFolder, "USMT"));

			Process process = new Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.FileName = CompressorFileName;
			process.StartInfo.Arguments = updateParams;
			process.Start();

			Console.Out.WriteLine("Archiving USMT to output file..");
			string output = process.StandardOutput.ReadToEnd();

			File.WriteAllText(Path.Combine(outputFolder, "USMT", "USMT.log"), output);
			process.WaitForExit();

			if (removeOriginal)
			{
				Directory.Delete(Path.Combine(outputFolder, "USMT"), true);
			}
		}

		/// <summary>
		/// Removes any ExportedLayers*.zip entries from the set first, so the set holds only the
		/// new layer archive. It then adds the new file and deletes the local copy on success.
		/// </summary>
		private static void AddLayersToExportSet(string outputFolder, string layersFile, string exportSetFile, bool removeOriginal = true)
		{
			RemovePreviouseLayersArchive(outputFolder, exportSetFile);

			string args = String.Format(CompressorAddToArchiveParams,
									Path.Combine(outputFolder, exportSetFile),
									string.Format("\"{0}\"", layersFile));
			var process = StartProcess(CompressorFileName, args);

			Console.Out.WriteLine("Archiving layers file to output file..");
			process.WaitForExit();
			if (process.ExitCode == 0)
			{
				if (removeOriginal)
				{
					File.Delete(layersFile);
				}
			}
			else
			{
				throw new OperationCanceledException("Unable to AddLayersToExportSet");
			}
		}

		private static void RemovePreviouseLayersArchive(string outputFolder, string exportSetFile)
		{
			var process = StartProcess(
				CompressorFileName,
				String.Format(
					CompressorRemoveFileFromArchive,
					Path.Combine(outputFolder, exportSetFile),
					"ExportedLayers*.zip"));

			Console.Out.WriteLine("Archiving file..");
			process.WaitForExit();

			if (process.ExitCode != 0)
			{
				throw new OperationCanceledException("Unable to RemoveLayersFromExportSet");
			}
		}

		void stopServerLister()
		{
			listenerGo = false;
		}

		void startServerListener()
		{
			listenerGo = true;
			// As a background thread, the listener does not keep the process alive after Run
			// returns.
			var listenerThread = new Thread(statusReporter) { IsBackground = true };
			listenerThread.Start();
		}

		/// <summary>
		/// Each accepted client receives one line with the current state name. The writer, and with
		/// it the connection, is then disposed after a 100 ms pause. The listener is stopped in the
		/// finally block on any exit from the loop.
		/// </summary>
		void statusReporter()
		{
			try
			{
				var address = getLocalAddress();
				serverListener = new TcpListener(address, serverListenerPort);
				serverListener.Start();

				while (listenerGo)
				{
					// Blocks until a client connects; listenerGo is only re-checked after a client
					// has been served.
					var client = serverListener.AcceptTcpClient();
					var stream = client.GetStream();

					// StreamWriter disposal will dispose the underlying stream as well.
					using (StreamWriter sw = new StreamWriter(stream))
					{
						sw.WriteLine(currentState.ToString());
						sw.Flush();
						Thread.Sleep(100);
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error in server listener! \r\n" + e.Message);
			}
			finally
			{
				serverListener.Stop();
			}

		}

		/// <summary>
		/// Returns the first IPv4 address of this host; First throws InvalidOperationException when
		/// there is none.
		/// </summary>
		IPAddress getLocalAddress()
		{
			var localHostIPs = Dns.GetHostAddresses(Dns.GetHostName());
			return localHostIPs.First(a => a.AddressFamily == AddressFamily.InterNetwork);
		}

		void NotifyFailure()
		{
			SetState(TaskState.Failed);
		}

		/// <summary>
		/// Deletes every top-level entry in the output folder except the export zip. Each error is
		/// swallowed so one locked entry does not stop the rest.
		/// </summary>
		void PerformCleanup()
		{
			var dir = new DirectoryInfo(outputFolder);
			var allEntries = dir.EnumerateFileSystemInfos().ToList();

			Console.WriteLine("Cleaning up content of: {0}", outputFolder);
			foreach (var ent in allEntries.Where(ent => ent.Name != exportSetName))
			{
				try
				{
					if (ent.Attributes == FileAttributes.Directory)
					{
						Directory.Delete(ent.FullName, true);
					}
					else
					{
						File.Delete(ent.FullName);
					}

				}
				catch (Exception)
				{
					// ignore exceptions during cleanup
				}
			}
		}

		/// <summary>
		/// Stores the updated manifest in the zip, then deletes the local copy so cleanup and later
		/// runs rely on the archived one.
		/// </summary>
		void UpdateManifestToArchive(string outputFolder, string exportSetFile, string layersManifestFile, bool removeOriginal = true)
		{
			var process = StartProcess(
				CompressorFileName,
				String.Format(CompressorUpdateFileToArchive,
					Path.Combine(outputFolder, exportSetFile),
					Path.Combine(outputFolder, layersManifestFile)));

			Console.Out.WriteLine("Archiving file..");
			process.WaitForExit();

			if (removeOriginal)
			{
				File.Delete(Path.Combine(outputFolder, layersManifestFile));
			}
		}

		/// <summary>
		/// Extracts only the manifest entry, flat, into the output folder where GenerateLayersCsv
		/// and UpdateManifestFile expect it.
		/// </summary>
		private static void ExtractManifestFileFromSet(string outputFolder, string layersManifest, string exportSetFile)
		{
			var process = StartProcess(
				CompressorFileName,
				String.Format(
					CompressorExtractFile, 
					Path.Combine(outputFolder, exportSetFile), 
					outputFolder, 
					layersManifest));


			Console.Out.WriteLine("Extracting files..");
			process.WaitForExit();
		}

		static Process StartProcess(string executable,string args)
		{
			// The working directory is the temp folder, and output is redirected and drained
			// asynchronously by BeginOutputReadLine so callers can WaitForExit without the pipe
			// filling.
			var process = new Process { StartInfo = { 
				FileName = executable, 
				Arguments = args, 
				UseShellExecute = false, 
				WorkingDirectory = Path.GetTempPath(),
				RedirectStandardOutput = true
			} };
			process.Start();
			process.BeginOutputReadLine();

			return process;
		}

		void UpdateManifestFile(string layersArchive, string layersCsvFile, string layersManifestFile, string outputFolder)
		{
			var manifestPath = Path.Combine(outputFolder, layersManifestFile);
			// Appends to the manifest; each valid CSV row becomes "id,version,archive", the three-field
			// form LoadLayersFromManifest expects.
			using (StreamWriter output = new StreamWriter(new FileStream(manifestPath, FileMode.Append)))
			{
				// layersCsvFile is opened as given, relative to the current directory when not absolute.
				using (StreamReader reader = new StreamReader(layersCsvFile))
				{
					try
					{
						while (!reader.EndOfStream)
						{
							// write all entries marked for export, to the manifest
							// entry = layer identifier + layer archive file name
							// Write the layer id and version from exported layer
							string line = reader.ReadLine();
							if (ValidCsvRow(line))
							{
								// For example, row "12,3" with archive path P becomes "12,3,P";
								// the archive is the full path ExportLayers returned.
								output.WriteLine("{0},{1}", line, layersArchive);
							}
							output.Flush();
						}
					}
					catch (Exception)
					{
						output.Close();
						output.Dispose();
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Runs the layer export tool in-process into outputFolder\temporaryLocation. It returns
		/// the first file there whose path contains "ExportedLayers", or "" when there is none.
		/// </summary>
		static string ExportLayers(string layersCsvFile, string outputFolder, string mgmntIpAddress, string tempFolder)
		{
			var output = Path.Combine(outputFolder, "temporaryLocation");
			Console.WriteLine("Starting layer export: -serveraddress {0} -layersfile {1} -outputpath {2} -tempVolumePath {3}",
							mgmntIpAddress, layersCsvFile, output, tempFolder);

			ExportImportLayers.ExportLayers.Main(new string[] { "-serveraddress", mgmntIpAddress,
				"-layersfile", layersCsvFile,
				"-outputpath", output,
				"-tempVolumePath", tempFolder});

			string[] allLayers = Directory.GetFiles(output);
			if (allLayers.Any(f => f.Contains("ExportedLayers")))
			{
				return allLayers.First(f => f.Contains("ExportedLayers"));
			}

			return "";
		}

		static bool ExportSetExists(string outpuFolder, string exportSetFile)
		{
			return File.Exists(Path.Combine(outpuFolder, exportSetFile));
		}

		/// <summary>
		/// Writes Layers.csv in the output folder, replacing any earlier one, and returns its path.
		/// layersCount is the size of the chosen list.
		/// </summary>
		static string GenerateLayersCsv(string layersManifestFile,
									string outputFolder,
									IList<BaseImageInfo> layers,
									out int layersCount)
		{
			var manifestPath = Path.Combine(outputFolder, layersManifestFile);
			var csvPath = Path.Combine(outputFolder, "Layers.csv");
			Console.WriteLine("Writing layers cvs to :" + csvPath);
			IList<BaseImageInfo> layersToArchive;

			// The manifest's id and version pairs are compared with each layer's BiIdentifier.
			if (File.Exists(manifestPath))
			{
				// keep only needed ids
				var alreadyArchived = LoadLayersFromManifest(manifestPath);
				layersToArchive = layers.Where(a => !alreadyArchived.Contains(a.BiIdentifier)).ToList();

				if(layersToArchive.Any())
				{
					layersToArchive = layers;
				}
			}
			else
			{
				layersToArchive = layers;
			}

			if (File.Exists(csvPath))
			{
				File.Delete(csvPath);
			}

			using (FileStream csvFile = new FileStream(csvPath, FileMode.Create))
			{
				using (StreamWriter csvWriter = new StreamWriter(csvFile))
				{
					try
					{
						// save the list of base images to a file
						Console.WriteLine("Writing CSV files for {0} layers", layersToArchive.Count);

						csvWriter.Write(FormatCsv(layersToArchive));
						csvWriter.Flush();

						Console.WriteLine("CVS ready.");
					}
					catch (Exception)
					{
						csvWriter.Close();
						csvWriter.Dispose();
						csvFile.Dispose();
						throw;
					}
				}
			}

			layersCount = layersToArchive.Count;
			return csvPath;
		}

		/// <summary>
		/// One "id,version" line per distinct item, each ending in CRLF; Distinct uses
		/// BaseImageInfo's own equality.
		/// </summary>
		static string FormatCsv(IList<BaseImageInfo> layersToArchive)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var layer in layersToArchive.Distinct())
			{
				sb.AppendFormat("{0},{1}\r\n", layer.BiIdentifier.ID, layer.BiIdentifier.Version);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Every line must have exactly three comma-separated fields. The first is parsed as an int
		/// and the second by ImageVersion.Parse. Any other line, including an empty one, throws
		/// FormatException; an empty file yields an empty list.
		/// </summary>
		static IList<ImageIdentifier> LoadLayersFromManifest(string layersManifest)
		{
			IList<ImageIdentifier> archivedLayers = new List<ImageIdentifier>();

			using (FileStream manifest = new FileStream(layersManifest, FileMode.Open, FileAccess.Read))
			{
				try
				{
					StreamReader reader = new StreamReader(manifest);
					while (!reader.EndOfStream)
					{
						var csvLine = reader.ReadLine();
						var csvEntries = csvLine.Split(new char[] { ',' });
						if (csvEntries.Length != 3)
						{
							throw new FormatException("layers manifest csv is not with the expected format. Expected: id,version,archive file name actual: " + csvLine);
						}

						archivedLayers.Add(new ImageIdentifier(int.Parse(csvEntries[0]), ImageVersion.Parse(csvEntries[1])));
					}
				}
				catch (Exception)
				{
					manifest.Close();
					manifest.Dispose();
					throw;
				}
			}
			return archivedLayers;
		}

		static IAdminApi ConnectToServer(string mgmtServerAddress)
		{
			// Each call builds a new proxy from the address that NetUtils.ConstructMgmtAddress
			// derives.
			var mgmAddress = NetUtils.ConstructMgmtAddress(mgmtServerAddress);
			return new AdminApiProxy(mgmAddress);
		}	

	}
}
