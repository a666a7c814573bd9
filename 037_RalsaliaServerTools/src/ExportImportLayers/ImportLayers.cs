/*
 * Imports layers from an exported archive into a management server and checks them. Go runs the
 * steps in a fixed order. It unpacks the archive with the bundled 7za.exe into the temp folder and
 * recreates alternate data streams. It then imports the unpacked volume as a blocked temporary
 * volume and runs an integrity check on every extracted layer, removing the layers that fail.
 * Finally it removes the temporary volume, polling until the server tasks finish, deletes the temp
 * folder and prints the failed layers and the import events. The fields carry state between these
 * steps: the paths, the import event ids and the failure count that becomes the exit code.
 */
namespace Ralsalia.Server.Tools.ExportImportLayers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Management.Common;
    using Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Integrity;

    public class ImportLayers
    {
        private const string ExtractorFileName = "7za.exe";
        /// <summary>
        /// 7-Zip "x" extracts with full paths and -y answers yes to every prompt; the target folder
        /// is appended later as -o"path".
        /// </summary>
        private const string ExtractorParams = " x -y ";
        private const string TempVolumeName = "TempMirageVolume";
        /// <summary>
        /// Ten seconds; used both as the wait between extraction progress dots and as the polling
        /// interval while the volume removal runs.
        /// </summary>
        private const int MillisecondsWaitSleepTime = 10*1000;

        private string serverAddress;
        private string layersFile;
        /// <summary>
        /// Volume root: the TempMirageStorage subfolder of tempVolumePath, set by
        /// UpdateTempVolumeParams at the start of Go.
        /// </summary>
        private string tempVolumeFullPath;
        private string tempVolumePath;
        /// <summary>
        /// Captured once at construction in UTC, so the volume description reflects when the tool
        /// started, not when the import call ran.
        /// </summary>
        private readonly DateTime importDate = DateTime.UtcNow;
        /// <summary>
        /// Stays 0 unless RunLayerIntegrity finds failing layers, in which case it holds their
        /// count and becomes the process exit code.
        /// </summary>
        private int returnCode;
        /// <summary>
        /// Filled by RunImportVolume and later resolved into printable events by PrintEvents, so
        /// the import must run first.
        /// </summary>
        private IList<EventId> importEvents;
        /// <summary>
        /// Remains null when every layer passes, which PrintIntegrityErrors uses to skip the
        /// failure line.
        /// </summary>
        private string badLayersString;
        private bool ignoreAdsFsExceptions;

        /// <summary>
        /// Command-line path: the parsed flags fill the fields, and ValidateAndInitialize then
        /// throws SyntaxException for any required one still null.
        /// </summary>
        public ImportLayers(IEnumerable<string> args)
        {
            layersFile = null;
            serverAddress = null;
            tempVolumeFullPath = null;
            tempVolumePath = null;

            ParseArguments(args.ToList());
            ValidateAndInitialize();
        }

        /// <summary>
        /// Programmatic path with no flag parsing, so ignoreAdsFsExceptions keeps its default of
        /// false here.
        /// </summary>
        public ImportLayers(string mgmntServerAddress, string layersArchiveFile, string tempPath)
        {
            layersFile = layersArchiveFile;
            serverAddress = mgmntServerAddress;
            tempVolumePath = tempPath;
            ValidateAndInitialize();
        }

        private void ValidateAndInitialize()
        {
            ParamsSanity();            
        }
        
        /// <summary>
        /// Syntax errors print the message plus usage, and any other exception prints in full; both
        /// return -1, while success returns the count of failed layers (0 if none).
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                return new ImportLayers(args).Go();
            }
            catch (SyntaxException ex)
            {
                Console.Out.WriteLine(ex.Message);
                Usage();
                return -1;
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine(ex);
                return -1;
            }
        }

        /// <summary>
        /// Order matters: the archive must be extracted before ADS can be rebuilt on its files, the
        /// volume must be imported before layers are checked or removed through the server, and the
        /// temp folder is deleted only after the server has finished removing the volume.
        /// </summary>
        public int Go()
        {
            UpdateTempVolumeParams();
            ExtractExportedVolume();
            ReCreateAds();
            RunImportVolume();
            GetTempVolumeId();
            RunLayerIntegrity();
            RemoveVolumeAndWaitToFinish();
            DeleteTempVolumeFolder();
            PrintErrors();
            return returnCode;
        }

        private void ReCreateAds()
        {            
            Console.Out.WriteLine("Recreating ADS for matching files..");
            ExportedVolumeAdsFormater exportedVolumeAdsFormater = new ExportedVolumeAdsFormater(tempVolumeFullPath);
            exportedVolumeAdsFormater.RecreateAds(ignoreAdsFsExceptions);
        }

        private void RunLayerIntegrity()
        {
            IEnumerable<ImageIdentifier> layerIds = GetExtractLayerIds();
            List<ImageIdentifier> badLayersList = new List<ImageIdentifier>();
            foreach (ImageIdentifier imageIdentifier in layerIds)
            {
                // Runs against the local temp volume path rather than the imported volume,
                // reporting to the console and passing ".*" as the pattern argument.
                bool integrityResult = BaseImageIntegrity.RunBiIntegrity(tempVolumeFullPath, imageIdentifier,
                    false,
                    false,
                    true, serverAddress, ".*", Console.Out);

                if (!integrityResult)
                {
                    badLayersList.Add(imageIdentifier);
                    // A failing layer is removed from the server right away, so only verified
                    // layers remain after the import.
                    AdminApiProxy adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
                    adminApiProxy.RemoveBaseImageVersion(new List<ImageIdentifier> { imageIdentifier });
                }
            }

            if (badLayersList.Count != 0)
            {
                // For example, two failing layers give "A, B" from ToStringNoGuid and an exit code
                // of 2.
                badLayersString = string.Join(", ", badLayersList.Select(bi => bi.ToStringNoGuid()).ToArray());
                returnCode = badLayersList.Count;   
            }
        }

        /// <summary>
        /// Lazy iterator: the volume is mounted only when RunLayerIntegrity starts enumerating.
        /// Each layer is a folder BI\&lt;id&gt;\&lt;version&gt;, parsed as "&lt;id&gt;
        /// &lt;version&gt;".
        /// </summary>
        private IEnumerable<ImageIdentifier> GetExtractLayerIds()
        {
            IFileSystem fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            fileSystem = VolumeMountingUtils.MountVolume(fileSystem, tempVolumeFullPath);

            foreach (FileEntryInfo id in fileSystem.EnumerateDirectoryContents("BI\\"))
            {
                foreach (FileEntryInfo version in fileSystem.EnumerateDirectoryContents("BI\\".ConcatPath(id.Name)))
                {
                    yield return ImageIdentifier.Parse(id.Name + " " + version.Name);
                }
            }
        }

        private void DeleteTempVolumeFolder()
        {
            IFileSystem fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            // Deletes the whole extraction folder tempVolumePath, not just the TempMirageStorage
            // volume inside it.
            fs.DeleteDir(new FileProperties {path = tempVolumePath}, true);
        }

        /// <summary>
        /// Temporarily replaces the server's default config for new volumes so the imported volume
        /// is created with UseSis2 off. The previous config is restored afterwards, also when
        /// ImportVolume or the blocking call throws.
        /// </summary>
        private void RunImportVolume()
        {
            AdminApiProxy adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));

            string oldCfg = adminApiProxy.GetConfigParam("newVolumeDefaultConfig");
            // If the server has no stored value, the generated default config is used and is later
            // written back as the restored value.
            var oldConfig = oldCfg == null ? SisVolumeConfig.GenerateDefaultVolumeConfig() : XmlUtils.XmlDeserializeFromString<SisVolumeConfig>(oldCfg);

            // A separate copy is changed so oldConfig stays intact for the restore in the finally
            // block.
            var newConfig = CopyVolumeConfig(oldConfig);
            ((SisV2Config)newConfig.Config).UseSis2 = false;

            var paramsDict =  new Dictionary<string, string>
            { {"newVolumeDefaultConfig", XmlUtils.XmlSerializeObjectToString(newConfig)}};

            adminApiProxy.SetConfigParams(paramsDict);

            try
            {
                Console.WriteLine("Temp volume mounting: {0}", tempVolumePath);
                importEvents = adminApiProxy.ImportVolume(TempVolumeName,
                                                            tempVolumeFullPath,
                                                            CreateImportedVolumeDescreption(),
                                                            null);
                // The new volume's id is looked up by name and path; GetTempVolumeId throws unless
                // exactly one volume matches.
                adminApiProxy.SetVolumeUserState(new List<int>{GetTempVolumeId()}, VolumeUserState.Blocked);
                Console.WriteLine("New volume added and marked as blocked.");
            }
            finally
            {
                paramsDict["newVolumeDefaultConfig"] = XmlUtils.XmlSerializeObjectToString(oldConfig);
                adminApiProxy.SetConfigParams(paramsDict);
            }
        }

        private void UpdateTempVolumeParams()
        {
            tempVolumeFullPath = tempVolumePath.ConcatPath("TempMirageStorage");
        }

        private SisVolumeConfig CopyVolumeConfig(SisVolumeConfig oldConfig)
        {
            return new SisVolumeConfig
            {
                Config = new SisV2Config
                {
                    AddExtension = ((SisV2Config)oldConfig.Config).AddExtension,
                    Extension = ((SisV2Config)oldConfig.Config).Extension,
                    UseSis2 = ((SisV2Config) oldConfig.Config).UseSis2,
                }
            };
        }

        /// <summary>
        /// Removing the volume starts server tasks; the loop polls every 10 s until none is
        /// incomplete, printing a progress line only when the first task's percentage changes.
        /// </summary>
        private void RemoveVolumeAndWaitToFinish()
        {
            AdminApiProxy adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            IList<TaskInfo> removeVolumeTask = adminApiProxy.RemoveVolumes(new List<int>{GetTempVolumeId()});
            List<TaskId> tasksIdList = removeVolumeTask.Select(task => task.TaskId).ToList();
            long progress = -1;
            Console.Write("\nCopying layers..");

            IList<TaskInfo> taskList;
            do
            {
                taskList = adminApiProxy.GetTasks(tasksIdList);               

                if (progress != taskList[0].Percentage)
                {
                    Console.Write("\n\tProgress: {0}% completed", taskList[0].Percentage);
                }
                progress = taskList[0].Percentage;

                System.Threading.Thread.Sleep(MillisecondsWaitSleepTime);                
            } while (taskList.Count(task => !task.Complete) != 0);

            Console.Write("\n\tDone.\n");         
        }

        /// <summary>
        /// Uses Single(), so it throws when no volume or several volumes match both the name
        /// TempMirageVolume and the temp volume path.
        /// </summary>
        private int GetTempVolumeId()
        {
            PageProperties pageProperties = new PageProperties();

            AddVolumeNameFilter(pageProperties, ElementProperties.VOLUME_NAME, TempVolumeName);
            AddVolumeNameFilter(pageProperties, ElementProperties.VOLUME_PATH, tempVolumeFullPath);

            AdminApiProxy adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            return adminApiProxy.NextVolumes(pageProperties).Elements.Single().Id;
        }

        /// <summary>
        /// Each call wraps any existing filter in a new And expression, so filters accumulate.
        /// After the two calls in GetTempVolumeId the query requires both name = TempMirageVolume
        /// and path = tempVolumeFullPath.
        /// </summary>
        private static void AddVolumeNameFilter(PageProperties pageProperties, ElementProperties elementProperties, String name)
        {
            FilterAndExpression filterAnd = FilterExpressions.And();
            if (pageProperties.Filter != null)
                filterAnd.FilterExpressions.Add(pageProperties.Filter);

            pageProperties.Filter = filterAnd;
            pageProperties.Filter.FilterDescriptions.Add(
                new FilterDescription(elementProperties, QueryFilterOperator.Eq , name));
        }

        private void PrintErrors()
        {
            PrintIntegrityErrors();
            PrintEvents();
        }

        private void PrintIntegrityErrors()
        {
            Console.Out.WriteLine();
            Console.Out.WriteLine("====================================================");
            if (!string.IsNullOrEmpty(badLayersString))
            {
                Console.Out.WriteLine("Deleting layers that failed verifications after import: {0}", badLayersString);
            }
        }

        private void PrintEvents()
        {
            AdminApiProxy adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            IList<EventInfo> eventsList = adminApiProxy.GetEvents(importEvents);

            foreach (EventInfo eventInfo in eventsList)
            {
                Console.Out.WriteLine(FormatEventInfo(eventInfo));
            }
        }

        private static string FormatEventInfo(EventInfo eventInfo)
        {
            // LongDescription is used as a format template filled with LongDescriptionParams; the
            // short description follows it after a space.
            string longDescription = string.Format(eventInfo.LongDescription, eventInfo.LongDescriptionParams);
            string shortDescription = eventInfo.ShortDescription;
            string exceptionDescription = eventInfo.ExceptionDescription;
            string result = String.Format("{0} {1}", longDescription, shortDescription);

            // The exception text is added on its own line only when the event has one.
            if (!String.IsNullOrEmpty(exceptionDescription))
            {
                result += String.Format("\nException: {0}", exceptionDescription);
            }

            return result;
        }

        private string CreateImportedVolumeDescreption()
        {
            return string.Format("Imported on: {0}(UTC)", importDate);
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0}", typeof(ImportLayers).Name);
            Console.Out.WriteLine("\t-serverAddress [Management Server address]");
            Console.Out.WriteLine("\t-layersFile (The zip file from ExportLayer)");
            Console.Out.WriteLine("\t-tempVolumePath (Path to unzip the layers into. In a clustered Mirage environment this has to be a UNC path)");
            Console.Out.WriteLine("\t-ignoreAdsFsExceptions (Optional. Ignore FileSystem exceptions related to the creation of ADS)");
        }

        /// <summary>
        /// Consumes the list in place, so ParseArguments reads flags and their values strictly left
        /// to right.
        /// </summary>
        private static string RemoveFirstArgument(IList<string> argsList)
        {
            if (argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }

            String argument = argsList[0];
            argsList.RemoveAt(0);
            return argument;
        }

        /// <summary>
        /// Flag matching ignores case. A value flag takes the next token as its value, and a
        /// repeated flag overwrites the earlier value. An unknown flag or a missing value throws
        /// SyntaxException, which Main answers with usage.
        /// </summary>
        private void ParseArguments(IList<string> argsList)
        {
            while (argsList.Count > 0)
            {
                string argument = RemoveFirstArgument(argsList);
                switch (ToolsEntryPoint.FixScpecialCharacters(argument.ToLowerInvariant()))
                {
                    case "-serveraddress":
                        this.serverAddress = RemoveFirstArgument(argsList);
                        break;
                    case "-layersfile":
                        this.layersFile = RemoveFirstArgument(argsList);
                        break;
                    case "-ignoreadsfsexceptions":
                        this.ignoreAdsFsExceptions = true;
                        break;
                    case "-tempvolumepath":
                        this.tempVolumePath = RemoveFirstArgument(argsList);
                        break;
                    default:
                        throw new SyntaxException(string.Format("Unexpected parameter: {0}", argument));
                }
            }
        }

        /// <summary>
        /// Checks run in this order, so only the first missing parameter is reported. The archive's
        /// existence is checked at construction, before Go starts.
        /// </summary>
        private void ParamsSanity()
        {
            if (serverAddress == null)
                throw new SyntaxException("Missing parameter: serverAddress");

            if (tempVolumePath == null)
                throw new SyntaxException("Missing parameter: tempVolumePath");

            if (layersFile == null)
                throw new SyntaxException("Missing parameter: layersFile");

            if (!File.Exists(layersFile))
                throw new FileNotFoundException("Failed to find file", layersFile);
        }

        private void ExtractExportedVolume()
        {
            string zipApp = Path.Combine(ProgramLocation(), ImportLayers.ExtractorFileName);
            // For example, layersFile "a.zip" and tempVolumePath "D:\t" give ` x -y  "a.zip"
            // -o"D:\t"`, so extraction writes into tempVolumePath itself.
            string parameters = string.Format("{0} \"{1}\" -o\"{2}\"", ImportLayers.ExtractorParams, layersFile, tempVolumePath);

            Process proc = new Process
            {
                StartInfo =
                {
                    FileName = zipApp,
                    Arguments = parameters,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath(),
                    RedirectStandardOutput = true
                }
            };

            proc.Start();

            var outputBuilder = new System.Text.StringBuilder();
            Console.Out.WriteLine("Extracting zip file content..");
            // Each pass prints a dot and waits 10 s, then reads all remaining output, which blocks
            // until the extractor closes stdout.
            while (!proc.StandardOutput.EndOfStream)
            {
                UpdateZipProgress();
                outputBuilder.Append(proc.StandardOutput.ReadToEnd());
            }

            proc.WaitForExit();
            Console.WriteLine();
            // A nonzero extractor exit code stops Go before anything is imported.
            if (proc.ExitCode != 0)
            {
                throw new ApplicationException(string.Format("Failed to extract {0}, extractor exit code {1}", layersFile, proc.ExitCode));
            }
        }

        private static void UpdateZipProgress()
        {
            Console.Write(".");
            System.Threading.Thread.Sleep(ImportLayers.MillisecondsWaitSleepTime);
        }

        /// <summary>
        /// 7za.exe is expected in the same folder as the running assembly.
        /// </summary>
        private static string ProgramLocation()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
    }
}
