/*
 * Builds per-volume CSV reports of files that change between consecutive archived manifests of
 * each CVD in a storage. Main first stores the parsed ArgsParser in the static Args property,
 * which every other part reads, including ReportBase's field initializer, so Args must be set
 * before ReportBase is created. ReportBase gets the volume list and each volume's CVD ids from a
 * lazily built singleton, then spreads each volume's CVD ids over worker threads. Each worker
 * builds a CvdInformation, collects the file entries from the manifest deltas it selects and
 * merges them into the shared Files dictionary under normalized paths. Once all workers have
 * joined, the dictionary is written to <volume id>_report.csv and cleared for the next volume.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Reports
{

	[DevTool("Analysis", "Comprehensive CVD manifests in order to receive frequently changed files")]
	public class FrequentlyChangedReport
	{
		/// <summary>
		/// Default worker thread count per volume, replaced by -threads.
		/// </summary>
		private const int Threads = 50; 
		private const string OutputReportName = "report.csv";
		public static ArgsParser Args { get; set; }

		public static void Main(string[] args)
		{
			Args = new ArgsParser (args);
			ReportBase report = new ReportBase ();
			report.Run();
		}
		/// <summary>
		/// Parses and holds the command-line settings and also acts as the shared logger through
		/// Message; construction ends the process on a missing or unknown argument.
		/// </summary>
		public class ArgsParser
		{
			public string StoragePath { get; set; }
			public string OutputDir { get; set; }
			public string OutputLogFileName { get; set; }
			public StreamWriter OutputStream { get; set; }
			public int ThreadsCount { get; set; }
			public int NumberOfManifests { get; set; }
			public int MaximumTimeInterval { get; set; }
			public bool ScanAllVolumes { get; set; }
			public bool ScanAllManifests { get; set; }

			/// <summary>
			/// Defaults are set first and ParseArguments overwrites them; the output directory is
			/// created before the log stream is opened inside it.
			/// </summary>
			public ArgsParser (string[] args)
			{
				OutputStream = null;
				ThreadsCount = Threads;
				StoragePath = null;
				OutputDir = null;
				OutputLogFileName = null;
				NumberOfManifests = 2;
				MaximumTimeInterval = 0;
				ScanAllVolumes = true;
				ScanAllManifests = false;
				ParseArguments(args);
				// -storagepath and -outputdir are required, and PrintUsage ends the process, so no
				// later step runs without them.
				if (MissingParameter())
				{
					PrintUsage ("Missing parameter");
				}
				CheckIfOutputFolderExist();
				CreateOutputStream ();

			}

			private bool MissingParameter()
			{
				return ((StoragePath == null) || (OutputDir == null));
			}

			private void PrintUsage(string error)
			{
				if (error != null)
				{
					Console.WriteLine (error + "\n");
				}
				Console.WriteLine ("\nThis utility creates a report on cvd's included in EvteTo Mirage storage.");
				Console.WriteLine ("\nUsage: {0} [Parameters]", typeof(FrequentlyChangedReport).Name);
				Console.WriteLine ("\nParameters:");
				Console.WriteLine (" -storagepath <path>             Path to any EvteTo Mirage storage root");
				Console.WriteLine (" -outputdir <path>               Path to output directory where all output files will be created");
				Console.WriteLine (" -outputlogfile <name>           Output log file name (in outputdir path) [default - output to screen]");
				Console.WriteLine (" -numberofmanifests <number>     Number of manifests to compare [default - 2]");
				Console.WriteLine (" -maximumtimeinterval <number>   Maximum interval in hours between following manifests [default - no maximum interval]");
				Console.WriteLine (" -thisvolumeonly                 Report will be collected for the supplied volume only [default - all volumes]");
				Console.WriteLine (" -scanallmanifests               Report will collect data from all manifests of a CVD and will ignore the time interval between manifests");

				Console.WriteLine ();
				// Exits with -1, so no caller of PrintUsage continues after the call.
				Environment.Exit (-1);
			}

			private void ParseArguments(string[] args)
			{
				// Options that take a value move n past both the name and the value, and flags
				// move it by one. For example, -storagepath S -numberofmanifests 3 -thisvolumeonly
				// moves n to 2, 4 and then 5, which ends the loop.
				int n = 0;
				while (n < args.Length)
				{
					switch (ToolsEntryPoint.FixScpecialCharacters(args[n].ToLowerInvariant()))
					{
					case "-storagepath":
						n++;
						StoragePath = args [n++];
						break;
					case "-outputdir":
						n++;
						OutputDir = args [n++];
						break;
					case "-outputlogfile" :
						n++;
						OutputLogFileName = args [n++];
						break;
					case "-numberofmanifests":
						n++;
						// Int32.Parse throws on a non-numeric value, and nothing here catches it.
						NumberOfManifests = Int32.Parse(args[n++]);
						break;
					case "-maximumtimeinterval":
						n++;
						MaximumTimeInterval = Int32.Parse(args[n++]);
						break;
					// Sets how many worker threads each volume gets.
					case "-threads" :
						n++;
						ThreadsCount = Int32.Parse(args[n++]);
						break;
					case "-thisvolumeonly" :
						n++;
						ScanAllVolumes = false;
						break;
					case "-scanallmanifests" :
						n++;
						ScanAllManifests = true;
						break;
					default:
						PrintUsage(string.Format ("Unexpected parameter: {0}", args [n]));
						break;
					}
				}
			}

			public void CheckIfOutputFolderExist()
			{
				if(!Directory.Exists(OutputDir))
				{
					Directory.CreateDirectory(OutputDir);
				}
			}

			/// <summary>
			/// Without -outputlogfile, OutputStream stays null and Message writes to the console.
			/// </summary>
			private void CreateOutputStream()
			{
				if ((OutputDir != null) && (OutputLogFileName!= null))
				{
					OutputStream = new StreamWriter (Path.Combine (OutputDir,OutputLogFileName));
				}
			}
	
			/// <summary>
			/// Called from many worker threads; the lock keeps lines whole and unmixed, and each
			/// file write is flushed so the log stays current if the process stops. Each line
			/// starts with the local time, for example [14:05:09].
			/// </summary>
			public void Message(string fmt, params object[] args)
			{
				lock(this)
				{
					string msg = string.Format ("[{0}] ", DateTime.Now.ToString ("HH:mm:ss")) + string.Format (fmt, args);
					if (Args.OutputStream != null)
					{
						OutputStream.WriteLine (msg);
						OutputStream.Flush ();
					}
					else
					{
						Console.WriteLine (msg);
					}
				}
			}
		}

		/// <summary>
		/// Pairs a volume with the CVD ids listed on it; IsCvdExistInVolume is a linear scan of
		/// those ids.
		/// </summary>
		public class VolumeInformation
		{
			public Volume Volume { get; set; }
			public IList<long> CvdIDs { get; set; }

			public VolumeInformation(Volume volume, IList<long> cvdIds )
			{
				Volume = volume;
				CvdIDs = cvdIds;
			}

			public bool IsCvdExistInVolume(long id)
			{
				foreach (long iCvdId in CvdIDs)
				{
					if (id == iCvdId )
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Drives the report; Files accumulates statistics for one volume at a time.
		/// </summary>
		public class ReportBase
		{
			private SyncDictionary<String, FileInfo> Files {  get; set; }
			/// <summary>
			/// Read during construction, so Args must already be assigned.
			/// </summary>
			private int threadsCount = FrequentlyChangedReport.Args.ThreadsCount;

			public ReportBase ()
			{
				Files = new SyncDictionary<string, FileInfo>();
			}

			public void Run()
			{
				// The first read of Instance mounts the storage and lists the volumes and their
				// CVDs.
				ProcessVolumesList (VolumesInformationCollection.Instance.VolumesInformation);
			}

			/// <summary>
			/// Entries whose paths normalize to the same key are merged, for example the same file
			/// under two different user profiles.
			/// </summary>
			public void AddToFilesList(FileEntry file )
			{
				string filePath = PathParser.parse (file.Path);
				// The lookup and the add or update run under one lock, so two workers can't both
				// insert the same key or lose an update to the running average.
				lock(this)
				{
					if (!Files.ContainsKey(filePath))
					{
						Files.Add(filePath, new FileInfo(file));
					}
					else
					{
						Files[filePath].AddToFileStatics(file);
					}
				}
			}

			/// <summary>
			/// Lazily built singleton for the process, holding the filtered volumes and their CVD
			/// ids.
			/// </summary>
			internal sealed class VolumesInformationCollection
			{
				private readonly NativeFileSystem fileSystem;
				public ICollection<VolumeInformation> VolumesInformation { get; set;}
				private static VolumesInformationCollection instance;
				private static readonly object syncRoot = new object();

				public static VolumesInformationCollection Instance
				{
					get
					{
						// Construction happens inside the lock, so concurrent first callers share
						// one instance and the volume scan runs once.
						lock (syncRoot)
						{
							if (instance == null) 
								instance = new VolumesInformationCollection();
						}
						return instance;
					}
				}

				private VolumesInformationCollection ()
				{
					fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
					// Volumes are filtered by -thisvolumeonly before their CVDs are listed.
					VolumesInformation = GetVolumeListWithCvdList (GetVolumeList (fileSystem), fileSystem);
				}
			}

			public static ICollection<Volume> GetVolumeList(NativeFileSystem fileSystem)
			{
				var volumes = VolumeMountingUtils.GetVolumes(fileSystem, Args.StoragePath);
				Args.Message("Adding volumes - {0} volumes exists", volumes.Count());
				return FilterVolumes (volumes);
			}

			private static ICollection<Volume> FilterVolumes(IEnumerable<Volume> volumes)
			{
				ICollection<Volume> volumesList = new List<Volume> ();
				foreach (var iVolume in volumes)
				{
					// With -thisvolumeonly, volumes whose path differs from StoragePath are skipped,
					// so only the matching volume is kept.
					if(!FrequentlyChangedReport.Args.ScanAllVolumes && (iVolume.Path != FrequentlyChangedReport.Args.StoragePath))
					{
						continue;
					}
					volumesList.Add(iVolume);
				}
				return volumesList;
			}

			/// <summary>
			/// Builds one VolumeInformation per volume, in the order of the input collection.
			/// </summary>
			public static ICollection<VolumeInformation> GetVolumeListWithCvdList(ICollection<Volume> volumes, NativeFileSystem fileSystem)
			{
				ICollection<VolumeInformation> volumesInformation = new System.Collections.ObjectModel.Collection<VolumeInformation>();
				foreach (var iVolume in volumes)
				{
					var cvdIdsList = VolumeMountingUtils.ListCvds(fileSystem, iVolume);
					var volInf = new VolumeInformation(iVolume, cvdIdsList);
					volumesInformation.Add(volInf);
					Args.Message("Adding cvds - {0} from volume '{1}' (id: {2})", cvdIdsList.Count(),iVolume.Path, iVolume.Id);
				}
				return volumesInformation;
			}

			public void ProcessVolumesList(ICollection<VolumeInformation> volumesInformation)
			{
				foreach (var iVolumeInformation in volumesInformation)
				{
					// Each volume gets its own file named by its id, so volume 7 writes
					// OutputDir\7_report.csv and replaces any file already there.
					string currentOutputStream = FrequentlyChangedReport.Args.OutputDir + "\\" + iVolumeInformation.Volume.Id + "_report.csv";
					FrequentlyChangedReport.Args.Message ("Running report for volume '{0}' (id: {1})", iVolumeInformation.Volume.Path, iVolumeInformation.Volume.Id);
					ProcessCvdListFromVolume (iVolumeInformation);
					using (StreamWriter outputStream = new StreamWriter(currentOutputStream))
					{
						DumpVolumeStatisticsInToFile(outputStream);
					}
					// Clearing here keeps each volume's CSV limited to files from that volume's
					// CVDs.
					Files.Clear ();
				}    
			}

			public void DumpVolumeStatisticsInToFile(StreamWriter outputStream)
			{
				// PathParser turns commas in paths into spaces, so each row keeps exactly three
				// columns.
				outputStream.WriteLine ("File Path ,File Appearance Count, File Average Size(KB)");
				foreach (var file in Files)
				{
					outputStream.Write("{0},{1},{2}", file.Key, file.Value.Appearance, file.Value.AverageSize);
					outputStream.WriteLine();
				}
			}

			public void ProcessCvdListFromVolume(VolumeInformation volumeInformation)
			{
				// Every CVD id goes into the queue before any worker starts, so workers only ever
				// take from it.
				SyncQueue<long> workQueue = new SyncQueue<long>(string.Empty, (uint)volumeInformation.CvdIDs.Count);
				foreach (var cvdId in volumeInformation.CvdIDs)
				{
					workQueue.Enqueue(cvdId);
				}
				// Reset to the configured count so the 'still running' number in the log starts
				// from the full count for each volume.
				threadsCount = FrequentlyChangedReport.Args.ThreadsCount;
				var threads = new Thread[threadsCount];
				for (var i = 0; i < threads.Length; ++i)
				{
					// Each worker drains the shared queue; IsBackground lets the process exit
					// without waiting for them, but the Join loop below waits for all of them
					// here.
					threads[i] = new Thread(() =>
						{
							this.ProcessCvdManifest(workQueue, volumeInformation);
						}) { IsBackground = true };
					threads[i].Start();
				}
				foreach (var thread in threads)
				{
					thread.Join();
				}
				threadsCount = FrequentlyChangedReport.Args.ThreadsCount;
			}

			private void ProcessCvdManifest(SyncQueue<long> workQueue, VolumeInformation volumeInformation)
			{
				// Loops until Dequeue throws InvalidOperationException, which the worker takes as
				// the end of its work.
				while (true)
				{
					long cvdId;
					try
					{
						cvdId = workQueue.Dequeue();
					}
					catch (InvalidOperationException)
					{
						// This counter only feeds the progress message.
						threadsCount--;
						FrequentlyChangedReport.Args.Message("Thread done - another {0} threads are still running", threadsCount);
						break;
					}

					try
					{
						var cvdInfo = new CvdInformation (cvdId);
						foreach (var file in cvdInfo.ProcessCvdManifests())
						{
							AddToFilesList(file);
						}
					} 
					catch (Exception e)
					{
						// A failure on one CVD is logged and that CVD is skipped; the worker moves
						// on to the next id.
						FrequentlyChangedReport.Args.Message("** Exception caught while parsing cvd: {0}, skiping. Exception: {1}", cvdId, e.Message);
					}
				}
			}

			/// <summary>
			/// Opens the archive through the accessor's machine file system and reads its entry
			/// named manifest as a binary streaming manifest; CvdInformation makes the same call on
			/// its own file system.
			/// </summary>
			public IStreamingManifest CreateManifestStream(ICvdAccessor cvdAccess, ArchiveInfo archiveInfo)
			{
				return ManifestUtils.GetBinaryStreamingManifest(
					cvdAccess.MachineFileSystem.GetArchiveOpener(archiveInfo), "manifest");
			}

			/// <summary>
			/// Normalizes backslash-separated paths so equivalent locations share one key: Program
			/// Files folders become %Program Files%, and a users or documents and settings folder
			/// becomes %USER% with the folder after it dropped. Matching ignores case. Example:
			/// C:\Users\someone\Docs\a,b.txt becomes C:\%USER%\Docs\a b.txt.
			/// </summary>
			internal class PathParser
			{
				static Dictionary<String, String> NextFolderGlobalName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				{
					{ "users", GlovalUserFolderName },
					{ "documents and settings", GlovalUserFolderName}
				};
				static Dictionary<String, String> CurrentFolderGlobalName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				{
					{ "Program Files", ProgramFilesFolderName },
					{ "Program Files (x86)", ProgramFilesFolderName}
				};

				/// <summary>
				/// Constants are compile-time values, so the dictionaries above can use them even
				/// though they are declared first.
				/// </summary>
				const String GlovalUserFolderName = "%USER%";
				const String ProgramFilesFolderName = "%Program Files%";

				static String[] ReplaceCurrentString(String[] splitPath)
				{
					for (int i = 0; i < splitPath.Length; i++)
					{
						if (CurrentFolderGlobalName.ContainsKey(splitPath[i]))
						{
							splitPath[i] = CurrentFolderGlobalName[splitPath[i]];
						}
					}
					return splitPath;
				}

				static String[] ReplaceNextString(String[] splitPath)
				{
					for (int i = 0; i < splitPath.Length; i++)
					{
						if (NextFolderGlobalName.ContainsKey(splitPath[i]))
						{
							splitPath[i] = NextFolderGlobalName[splitPath[i]];

							// Blanks the following segment and steps over it, so the profile name
							// never reaches the key and is not itself checked against the map.
							i++;
							splitPath[i] = "";
						}
					}
					return splitPath;
				}

				static string GetFullPathFromSplitPath(String[] splitPath)
				{
					String unifiedPath = "";
					foreach (String folderName in splitPath)
					{
						// Blank segments, whether from the blanked profile name or from doubled
						// separators, are dropped.
						if (folderName != "")
						{
							unifiedPath = unifiedPath + folderName + '\\';
						}
					}
					// Commas become spaces for the CSV, and Substring removes the backslash added
					// after the last segment.
					return unifiedPath.Replace(',', ' ').Substring(0,unifiedPath.Length-1);
				}

				public static string parse(String path)
				{
					String[] splitPath = path.Split('\\');

					splitPath = ReplaceCurrentString(splitPath);
					splitPath = ReplaceNextString(splitPath);

					String result = GetFullPathFromSplitPath(splitPath);

					return result;
				}
			}
		}

		/// <summary>
		/// Per-path statistics; inside FrequentlyChangedReport this nested type is used in place of
		/// System.IO.FileInfo.
		/// </summary>
		public class FileInfo
		{
			public string FilePath { get; set; }
			public int Appearance { get; set; }
			public double AverageSize { get; set; }

			public FileInfo(FileEntry file)
			{
				FilePath = file.Path;
				Appearance = 1;
				// Sizes are kept in KB, so 2048 bytes gives 2.0.
				AverageSize = file.Size/1024d;
			}

			public void AddToFileStatics(FileEntry file)
			{
				// Running mean: after 2.0 KB, a 4096-byte entry gives (2.0*1 + 4.0)/2 = 3.0 and
				// Appearance becomes 2.
				AverageSize = ( AverageSize * Appearance + file.Size/1024d ) / ( Appearance + 1 );
				Appearance++;
			}
		}

		/// <summary>
		/// Opens one CVD from the storage and chooses which consecutive pairs of its archived
		/// manifests to compare.
		/// </summary>
		public class CvdInformation
		{
			PvdId CvdId { get; set; }
			IFlatteningFileSystem CvdFileSystem { get; set; }
			IList<ArchiveInfo> Manifests { get; set; }
			int numberOfArchiveManifetsts;

			/// <summary>
			/// Mounts the volume holding this CVD from StoragePath, builds its machine file system
			/// and caches the archived version list and its count.
			/// </summary>
			public CvdInformation (long cvdId)
			{
				CvdId = new PvdId (cvdId);
				var commonEnv = new Ralsalia.Server.Common.Environments.NonClusteredServerCommonEnvironment();

				var dedupFileSystem = VolumeMountingUtils.MountVolumeOfCvd(FrequentlyChangedReport.Args.StoragePath, CvdId);

				CvdFileSystem = CvdAccessor.CreateMachineFileSystem (commonEnv, CvdId, dedupFileSystem, null);
				Manifests = CvdFileSystem.GetArchivedVersions ();
				numberOfArchiveManifetsts = Manifests.Count;
			}

			/// <summary>
			/// Returns the index of the first manifest in the run to compare, or -1 when no run
			/// qualifies, in which case ProcessCvdManifests returns an empty list. With
			/// -scanallmanifests, a CVD with two or more manifests starts at 0; with no time
			/// interval, it starts at 0 if it has at least NumberOfManifests.
			/// </summary>
			public int GetFirstIndex()
			{
				int firstIndex = -1;
				if (FrequentlyChangedReport.Args.ScanAllManifests)
				{
					if ( numberOfArchiveManifetsts > 1 )
					{
						firstIndex = 0;
					}
				}
				else
				{
					if (FrequentlyChangedReport.Args.MaximumTimeInterval == 0) 
					{
						if (numberOfArchiveManifetsts >= FrequentlyChangedReport.Args.NumberOfManifests ) 
						{
							firstIndex = 0;

						}
					} 
					else
					{
						// With an interval, it looks for the first run of NumberOfManifests
						// manifests whose neighbouring archive times are at most
						// MaximumTimeInterval hours apart. Example: 3 manifests, 24 hours, gaps of
						// 30, 5 and 10 hours: index 1 restarts the run at 1, index 2 counts 2,
						// index 3 counts 3 and returns 1.
						int comparedStartIndex = 0;
						int manifestOccurrneceCounter = 1;
						bool isFinded = false;

						for (int index = 1;  (isFinded == false) && ( index < numberOfArchiveManifetsts); index ++) 
						{
							// Math.Abs makes the gap the same whether the list runs forward or
							// backward in time.
							if (Math.Abs ((Manifests[index - 1].ArchiveTime -Manifests[index].ArchiveTime).TotalHours) > FrequentlyChangedReport.Args.MaximumTimeInterval)
							{
								comparedStartIndex = index ;
								manifestOccurrneceCounter = 1;
							}
							else if ( ++manifestOccurrneceCounter == FrequentlyChangedReport.Args.NumberOfManifests)
							{
								isFinded = true;
								firstIndex = comparedStartIndex;
							}
				
						}
					}
				}
				return firstIndex;
			}

			public List<FileEntry> ProcessCvdManifests()
			{
				FrequentlyChangedReport.Args.Message("Processing CVD {0}", CvdId.Id);

				int firstIndex = GetFirstIndex ();
				var filesListFromCvd = new List<FileEntry>();
				// Compares pairs (index, index+1) from firstIndex onward and stops at the last
				// manifest, or, without -scanallmanifests, after NumberOfManifests-1 pairs.
				// Example: firstIndex 1 with NumberOfManifests 3 compares (1,2) and (2,3).
				for (int index = firstIndex; (index > -1) && ( index + 1 < numberOfArchiveManifetsts ) && ( FrequentlyChangedReport.Args.ScanAllManifests || ( index + 1 < firstIndex + FrequentlyChangedReport.Args.NumberOfManifests)) ; index++)
				{
					var deltaManifest = ManifestOperations.DeltaManifest (
						GetManifetFromArchiveInfo(Manifests.ElementAt (index)),
						GetManifetFromArchiveInfo(Manifests.ElementAt (index + 1)));
					FrequentlyChangedReport.Args.Message("CVD {0} - {1}&{2} delta manifest size is {3}", CvdId.Id, index, index + 1, deltaManifest.TotalFileCount);
					foreach (ManifestNode node in deltaManifest)
					{
						// Only File nodes are kept, and Contains stops an entry equal to one
						// already collected from this CVD being added again, so a file changing in
						// several pairs is counted once per CVD, as far as FileEntry equality
						// goes.
						if (   (node.Type == EntryType.File) 
							&& (!filesListFromCvd.Contains((FileEntry)node)))
						{
							filesListFromCvd.Add((FileEntry)node);
						}
					}
				}
				return filesListFromCvd;
			}

			/// <summary>
			/// Reads the entry named manifest of the given archive as a binary streaming manifest.
			/// </summary>
			public IStreamingManifest GetManifetFromArchiveInfo (ArchiveInfo archive)
			{
				return ManifestUtils.GetBinaryStreamingManifest (
					CvdFileSystem.GetArchiveOpener(archive), "manifest");
			}
		}
	}
}
