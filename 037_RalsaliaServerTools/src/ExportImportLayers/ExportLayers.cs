/*
 * Exports chosen layers from a management server into a zip archive. The constructor parses the
 * command line, fills in a default temporary folder and checks the arguments. Go then reads the
 * layer CSV, checks every listed layer exists among the server's base images, and adds a temporary
 * volume under a briefly altered default volume config. It clones the layers into that volume,
 * exports its metadata and writes alternate data streams. Cleanup force-removes the volume from
 * the server, compresses its folder with an external compressor and deletes the folder.
 * CurrentTask is shared with the process-exit handler, which cancels a task still running when the
 * process ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Filter;
using Ralsalia.Common.FileSystem;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ExportImportLayers
{
    /// <summary>
    /// One instance holds one export run. The fields are set while the constructor parses arguments
    /// and are then only read by Go and its helpers.
    /// </summary>
    public class ExportLayers
    {
        /// <summary>
        /// The compressor executable is looked up in the folder of the running assembly
        /// (ProgramLocation), not on the PATH.
        /// </summary>
        private const string CompressorFileName = "7za.exe";
        /// <summary>
        /// 7-Zip switches: "a" adds files to an archive and "-y" answers yes to every prompt.
        /// </summary>
        private const string CompressorParams = " a -y ";
        /// <summary>
        /// 7-Zip switches that select the Deflate method at compression level 5, so the archive
        /// stays a standard zip.
        /// </summary>
        private const string CompressorType = " -mm=deflate -mx5 ";
        /// <summary>
        /// Serves both as the folder name appended to the base temp path and as the volume name on
        /// the server. CreateTempVolume and GetTempVolumeId look the volume up by this name.
        /// </summary>
        public const string TempVolumeForLayersExport = "TempMirageStorage";
        /// <summary>
        /// Poll interval for server task progress, also used as the delay before each compression
        /// progress dot.
        /// </summary>
        private const int MillisecondsWaitSleepTime = 3000;

        /// <summary>
        /// path of the temporary volume (base path + TempVolumeForLayersExport)
        /// </summary>
        private string tempVolumePath;

        /// <summary>
        /// management server address
        /// </summary>
        private string serverAddress;

        /// <summary>
        /// address to the layer indentifiers CSV file
        /// </summary>
        private string layersCsvFilePath;

        /// <summary>
        /// output path of the exporter
        /// </summary>
        private string outputPath;

        /// <summary>
        /// true will ignore the exception of file system while creating the ADS entries (default value is false)
        /// </summary>
        private bool ignoreAdsFsExceptions;
        /// <summary>
        /// Holds the clone task while it runs, so OnProcessExit can cancel it.
        /// WaitUntilTaskFinishedAndShowProgress sets it back to null when it returns.
        /// </summary>
        private TaskInfo CurrentTask;

        /// <summary>
        /// Printed by Main after a SyntaxException, following the exception message.
        /// </summary>
        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0}", typeof(ExportLayers).Name );
            Console.Out.WriteLine("\t-serverAddress [Management Server address]");
            Console.Out.WriteLine("\t-outputPath [Full local path of output zip file]");
            Console.Out.WriteLine("\t-layersFile [layers .csv file. File Format: LayerId,LayerVersion ]");
            Console.Out.WriteLine("\t\tFile format example:");
            Console.Out.WriteLine("\t\t\t#LayerId,LayerVersion");
            Console.Out.WriteLine("\t\t\t1,1.0");
            Console.Out.WriteLine("\t\t\t2,2.3");
            Console.Out.WriteLine("\t-tempVolumePath (Optional. A temporary volume will be created at this path before being compressed)");
            Console.Out.WriteLine("\t-ignoreAdsFsExceptions (Optional. Ignore FileSystem exceptions related to the creation of ADS)");
        }

        public ExportLayers(string[] args)
        {
            // Registered before parsing, so an exit at any later point runs the cancel handler.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            serverAddress = null;
            layersCsvFilePath = null;

            // ToList gives ParseArguments its own list, which it consumes from the front. The args
            // array is left untouched.
            ParseArguments(args.ToList());
            // if the tempVolumePath wasn't set
            if (tempVolumePath == null)
            {
                var tempPath = Path.GetTempPath();
                // A temp path with any non-ASCII character is replaced by a random "tmp_" folder
                // under the same root. For example, a path on drive C: becomes C:\tmp_ followed by
                // a random name.
                if (!IsASCII(tempPath))
                {
                    tempPath = Path.Combine(Path.GetPathRoot(tempPath), "tmp_" + Path.GetRandomFileName());
                }

                // The default base path gets TempVolumeForLayersExport appended, like a user-given
                // -tempVolumePath.
                SetTempFolder(PathUtils.Normalize(tempPath));
            }
            // Runs after the default is filled in, so the existence check sees the final temp
            // volume path.
            ParamsSanity();
        }

        private static bool IsASCII(string value)
        {
            // A character outside ASCII takes two or more UTF-8 bytes. "C:\Temp" gives 7 bytes for
            // 7 chars, but "C:\Tëmp" gives 8 bytes for 7 chars, so the result is false.
            return Encoding.UTF8.GetByteCount(value) == value.Length;
        }

        /// <summary>
        /// Returns -1 for argument errors, a failed export and unexpected exceptions, 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // SyntaxException can come from the constructor (parsing or ParamsSanity). Go's
                // return value is passed through unchanged.
                return new ExportLayers(args).Go();
            }
            catch (SyntaxException e)
            {
                Console.Out.WriteLine(e.Message);
                Usage();
                return -1;
            }
            catch (Exception e)
            {
                // Exceptions are normally handled by the Exceptions classes. 
                // Something went really wrong here, just dump the call stack.
                Console.Out.WriteLine(e);
                return -1;
            }
        }

        /// <summary>
        /// A new proxy is built here because the handler can fire at any point. It only cancels
        /// when a clone task is recorded, and any error from the cancel call is swallowed.
        /// </summary>
        private void OnProcessExit(object sender, EventArgs e)
        {
            Console.WriteLine("ExportSystemSettings Server Tool Exited.");
            
            var proxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            if (proxy != null && CurrentTask != null)
            {
                try
                {
                    proxy.CancelTasks(new List<TaskId> {CurrentTask.TaskId});
                    // The handler unregisters itself only after a successful cancel.
                    AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The checks run in order, so only the first missing or invalid argument is reported.
        /// </summary>
        private void ParamsSanity()
        {
            if (serverAddress == null)
            {
                throw new SyntaxException( "Missing parameter: serverAddress");
            }
            if (layersCsvFilePath == null)
            {
                throw new SyntaxException("Missing parameter: layersfile");
            }
            if( outputPath == null )
            {
                throw new SyntaxException("Missing parameter: outputPath");
            }
            if( !File.Exists( layersCsvFilePath ) )
            {
                throw new SyntaxException("Layers .csv file doesn't exist: " + layersCsvFilePath );
            }
            // if a temp volume path was given by the user and it already exists - error
            if (Directory.Exists(tempVolumePath))
            {
                throw new SyntaxException("The temporary volume path '" + tempVolumePath + "' already exists, please delete it");
            }
        }

        /// <summary>
        /// Cleanup runs after SyntaxException and management faults too, as long as the volume was
        /// created (volumeId != -1). Other exceptions skip cleanup and reach Main. Returns -1 when
        /// the export or its cleanup failed, 0 otherwise.
        /// </summary>
        private int Go()
        {
            // -1 marks that no volume was created yet. Cleanup is skipped until CreateTempVolume
            // returns an id.
            int volumeId = -1;
            int result = 0;
            try
            {
                var layerToExport = ParseInputCsvFile(layersCsvFilePath);
                // Validation happens before anything is created on the server, so an unknown layer
                // leaves no volume behind.
                ValidateImageIdentifiers(layerToExport);
                volumeId = CreateTempVolume();
                CloneLayers(layerToExport, volumeId);
                WriteLayersMetadata(volumeId);
                WriteAlternateDataStreams();
            }
            catch (SyntaxException e)
            {
                Console.Out.WriteLine(e);
                result = -1;
            }
            catch (FaultException<ManagementServerFaultCode> fault)
            {
                Console.WriteLine(ManagementServerFaultCode.GetExceptionDescription(fault));
                result = -1;
            }
            // A separate try block, so cleanup still runs after a failed export step and its
            // faults are reported on their own.
            try
            {
                if (volumeId != -1)
                {
                    ExportCleanup(volumeId);
                }
            }
            catch (FaultException<ManagementServerFaultCode> fault)
            {
                Console.WriteLine(ManagementServerFaultCode.GetExceptionDescription(fault));
                result = -1;
            }
            return result;
        }

        private void WriteAlternateDataStreams()
        {
            Console.WriteLine("Writing ADSs..");
            // The ADS file is created in the temp volume folder. The flag set by
            // -ignoreAdsFsExceptions is passed through.
            new ExportedVolumeAdsFormater(tempVolumePath).CreateAdsFile(ignoreAdsFsExceptions);
        }

        private void ValidateImageIdentifiers(IEnumerable<ImageIdentifier> imageIdentifiers)
        {
            var bis = new List<BaseImageInfo>();
            var pageProperties = new PageProperties();
            QueryPage<BaseImageInfo> queryPage;
            // Pages through every base image on the server with a fresh proxy per page, advancing
            // PageIndex until the server reports no next page.
            do
            {
                var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
                queryPage = adminApiProxy.NextBIs(pageProperties);
                bis.AddRange(queryPage.Elements);
                pageProperties.PageIndex++;
            } while (queryPage.NextPageAvailable);

            // A deferred query: an identifier is invalid when no server base image matches it by
            // IsSameLayer. It is evaluated again by Any and by Select below.
            var invalidLayers = from imageIdentifier in imageIdentifiers
                                where (from bi in bis
                                       where IsSameLayer(imageIdentifier, bi)
                                       select 1).Count() == 0
                                select imageIdentifier;

            if (invalidLayers.Any())
            {
                var ans = invalidLayers.Select(layer => "Invalid layer: " + layer.ToStringNoGuid())
                                       .ToArray();
                // The fault carries one "Invalid layer:" line per missing identifier. Go catches
                // it and prints its description; no volume exists yet, so no cleanup runs.
                throw new FaultException<ManagementServerFaultCode>(
                        new ManagementServerFaultCode(ServerEventMajorCode.OperationNotValid, ServerEventMinorCode.ExportedLayerMissing, ans));
            }

            Console.WriteLine("All layers required were found");
        }

        private static bool IsSameLayer(ImageIdentifier image, BaseImageInfo bi)
        {
            return ToolsCommonUtils.IsSameLayer(image, bi);
        }

        /// <summary>
        /// The order matters: the volume is force-removed from the server first, the folder is
        /// compressed next, and it is deleted only after the archive exists. A failed compressor
        /// throws, so the folder with the exported layers is kept.
        /// </summary>
        private void ExportCleanup(int volumeId)
        {
            Console.WriteLine("Cleaning up..");
            var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));

            // start force removal
            var taskInfo = adminApiProxy.ForceRemoveVolume(volumeId);
            WaitUntilTaskFinishedAndShowProgress(taskInfo);

            // compress exported volume
            CompressExportedVolume();
            // clean up temp staging space
            DeleteTempFolder();
        }

        private void DeleteTempFolder()
        {
            IFileSystem toolsFileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            // Deletes the temp volume folder with its contents; the true flag asks for recursion.
            toolsFileSystem.DeleteDir(new FileProperties {path = tempVolumePath}, true);
        }

        private void CompressExportedVolume()
        {
            var now = DateTime.Now;
            // The time uses dots instead of colons because Windows file names cannot contain
            // colons.
            var zipFileName = string.Format("ExportedLayers.{0}.zip", now.ToString("yyyy-MM-dd HH.mm.ss"));
            var zipFilePath = StringUtils.ConcatPath(outputPath, zipFileName);
            Console.WriteLine("creating layer archive: {0}", zipFilePath);

            var compressionExePath = Path.Combine(ProgramLocation(), CompressorFileName);
            Console.WriteLine("Running command: {0}", compressionExePath );

            // Builds the compressor switches, the quoted archive path, the quoted source folder
            // and the method switches. Quoting keeps paths with spaces intact.
            var arguments = string.Format("{0} \"{1}\" \"{2}\" {3}", CompressorParams, zipFilePath, tempVolumePath, CompressorType);
            var compressProcess = new Process
            {
                StartInfo =
                {
                    FileName = compressionExePath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath(),
                    RedirectStandardOutput = true
                }
            };
            compressProcess.Start();
            var output = new StringBuilder();
            Console.Out.WriteLine("Compressing files..");
            // ReadToEnd blocks until the compressor closes its output. The loop body usually runs
            // once, printing one dot after a 3 second wait. Draining the redirected output keeps
            // the compressor from stalling on a full pipe.
            while (!compressProcess.StandardOutput.EndOfStream)
            {
                UpdateZipProgress();
                output.Append(compressProcess.StandardOutput.ReadToEnd());
            }
            compressProcess.WaitForExit();
            // A non-zero exit throws an ApplicationException. Go does not catch it, so
            // DeleteTempFolder is skipped and Main returns -1.
            if (compressProcess.ExitCode != 0)
            {
                throw new ApplicationException(string.Format("Failed to compress the exported layers, compressor exit code {0}; they are kept in {1}",
                    compressProcess.ExitCode, tempVolumePath));
            }
        }

        private static void UpdateZipProgress()
        {
            Console.Write(".");
            Thread.Sleep(MillisecondsWaitSleepTime);
        }

        private static string ProgramLocation()
        {
            // The directory that holds the executing assembly, where the compressor is expected to
            // sit next to the tool.
            return PathUtils.DirName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        private void WriteLayersMetadata(int volumeId)
        {
            Console.WriteLine("Writing meta data..");
            var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            adminApiProxy.ExportVolume(volumeId);
        }

        private void CloneLayers(IList<ImageIdentifier> imageIdentifiers, int volumeId)
        {
            Console.WriteLine("Starting layers copy.");
            var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            // The returned task is stored at once, so a process exit during the long wait below
            // cancels it.
            var taskInfo = adminApiProxy.CloneLayers(volumeId, imageIdentifiers);
            this.CurrentTask = taskInfo;
            WaitUntilTaskFinishedAndShowProgress(taskInfo);
        }

        private int CreateTempVolume()
        {
            // The folder must exist before AddVolume registers this path on the server.
            Directory.CreateDirectory(tempVolumePath);
            PrepareTempVolumeWithCustomConfig();
            // Only the first 200 volumes are read. Single throws when no volume, or more than one,
            // in that page matches the name ignoring case. The exception reaches Main with
            // volumeId still -1, so no cleanup runs.
            var pg = new PageProperties {PageSize = 200};
            var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            var queryPage = adminApiProxy.NextVolumes(pg);
            return queryPage.Elements.Single(volume => String.Compare(volume.Name, TempVolumeForLayersExport, StringComparison.OrdinalIgnoreCase) == 0).Id;
        }

        /// <summary>
        /// The server's default config for new volumes is switched to UseSis2 = false only long
        /// enough to add the temporary volume, so that volume is created with that setting. The
        /// original config is then written back, also when adding the volume fails.
        /// </summary>
        private void PrepareTempVolumeWithCustomConfig()
        {
            var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            const string SisConfigSettingName = "newVolumeDefaultConfig";

            var currentConfigs = adminApiProxy.GetConfigParam(SisConfigSettingName);
            // When the server has no value for the setting, a generated default config is both
            // altered and later written back.
            var currentConfig = currentConfigs != null ? XmlUtils.XmlDeserializeFromString<SisVolumeConfig>(currentConfigs) : SisVolumeConfig.GenerateDefaultVolumeConfig();
            // The copy keeps currentConfig unchanged, so it can be restored in the finally block.
            var newConfig = CopyVolumeConfig(currentConfig);

            ((SisV2Config)newConfig.Config).UseSis2 = false;
            var configParams = new Dictionary<string, string>{{SisConfigSettingName, XmlUtils.XmlSerializeObjectToString(newConfig)}};
            adminApiProxy.SetConfigParams(configParams);
            try
            {
                // The new default is confirmed by polling before the fixed one-minute wait and the
                // volume creation.
                WaitForConfigToBeUpdated(newConfig);

                Console.WriteLine("Waiting up to 1 minute for configurations to take place");
                Thread.Sleep(TimeSpan.FromMinutes(1));

                Console.WriteLine("Adding new mirage volume: {0}", tempVolumePath);
                adminApiProxy.AddVolume(TempVolumeForLayersExport, tempVolumePath, "Temp volume for layers export");
                // The volume is marked Blocked as soon as it exists.
                adminApiProxy.SetVolumeUserState(new List<Int32> { GetTempVolumeId() }, VolumeUserState.Blocked);

                Console.WriteLine("New volume added and marked as blocked.");
            }
            finally
            {
                // now restore the default configuration, also when adding the volume failed
                configParams[SisConfigSettingName] = XmlUtils.XmlSerializeObjectToString(currentConfig);
                adminApiProxy.SetConfigParams(configParams);
            }
        }

        private int  GetTempVolumeId()
        {
            var pageProperties = new PageProperties();
            // After the two calls the filter is And(And(name == TempVolumeForLayersExport), path
            // == tempVolumePath), so both conditions must hold.
            AddVolumeNameFilter(pageProperties, ElementProperties.VOLUME_NAME, TempVolumeForLayersExport);
            AddVolumeNameFilter(pageProperties, ElementProperties.VOLUME_PATH, tempVolumePath);
             var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            // Single requires exactly one volume to match both the name and the path.
            return adminApiProxy.NextVolumes(pageProperties).Elements.Single().Id;
        }

        private static void AddVolumeNameFilter(PageProperties pageProperties, ElementProperties elementProperties, string name)
        {
            // Each call wraps any existing filter inside a new And expression and then adds its
            // own condition. This lets calls be chained without losing earlier conditions.
            var andExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                andExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = andExpression;
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(elementProperties, QueryFilterOperator.Eq, name));
        }

        private void WaitForConfigToBeUpdated(SisVolumeConfig newConfig)
        {
            // Polls every 2 seconds with no limit. A missing config value, or a UseSis2 value that
            // differs, counts as not yet updated.
            while (true)
            {
                var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
                var newConfigString = adminApiProxy.GetConfigParam("newVolumeDefaultConfig");
                if (newConfigString != null)
                {
                    var actualConfig = XmlUtils.XmlDeserializeFromString<SisVolumeConfig>(newConfigString);
                    if (((SisV2Config)actualConfig.Config).UseSis2 == ((SisV2Config)newConfig.Config).UseSis2)
                    {
                        return;
                    }
                }
                Console.WriteLine("Waiting for configuration to update.");
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
        }

        /// <summary>
        /// Builds new objects that copy AddExtension, Extension and UseSis2, so changing the copy
        /// does not touch the original.
        /// </summary>
        private SisVolumeConfig CopyVolumeConfig(SisVolumeConfig oldConfig)
        {
            var oldV2Config = (SisV2Config)oldConfig.Config;
            return new SisVolumeConfig
            {
                Config = new SisV2Config
                {
                    AddExtension = oldV2Config.AddExtension,
                    Extension = oldV2Config.Extension,
                    UseSis2 = oldV2Config.UseSis2
                }
            };
        }

        private void WaitUntilTaskFinishedAndShowProgress(TaskInfo taskInfo)
        {
            // Starting at -1 means the first reading, even 0%, is always printed.
            long lastCalculatedProcentage = -1;
            IList<TaskInfo> taskInfoTasks;
            Console.WriteLine("Processing..");
            var adminApiProxy = new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
            // The wait ends when the task completes or when the server no longer lists it. Only
            // the first returned task is read.
            while ((taskInfoTasks = adminApiProxy.GetTasks(new List<TaskId> { taskInfo.TaskId })).Count > 0 && !taskInfoTasks[0].Complete)
            {
                var curProcentage = taskInfoTasks[0].Percentage;
                if (lastCalculatedProcentage != curProcentage)
                {
                    // "\r" rewrites the same console line. A line is printed only when the
                    // percentage has changed.
                    Console.Write("\rProgress: {0}% completed", taskInfoTasks[0].Percentage);
                }
                lastCalculatedProcentage = curProcentage;
                Thread.Sleep(MillisecondsWaitSleepTime);
            }
            Console.Write("\n\tDone.\n");
            // Clearing CurrentTask keeps the exit handler from cancelling a task that already
            // finished.
            this.CurrentTask = null;
        }

        /// <summary>
        /// parses the input comma separated csv file 
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>list of layers (= image indentifiers)</returns>
        private static IList<ImageIdentifier> ParseInputCsvFile(string filePath)
        {
            IList<ImageIdentifier> retLayersList = new List<ImageIdentifier>();
            var layersFileReader = new StreamReader(filePath);
            string line;
            // Every line not starting with "#" goes to ImageIdentifier.Parse, including blank
            // lines and lines with spaces before "#".
            while ((line = layersFileReader.ReadLine()) != null)
            {
                // skip comments
                if( line.StartsWith("#") )
                {
                    continue;
                }
                var imageIdentifier = ImageIdentifier.Parse(line);
                retLayersList.Add(imageIdentifier);
            }
            return retLayersList;

        }

        /// <summary>
        /// Removes and returns the first item. A flag given last without its value, such as
        /// "-outputPath", throws "Missing argument".
        /// </summary>
        private static string RemoveFirstArgument( IList<string> argsList )
        {
            if( argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");                
            }
            var retVal = argsList[0];
            argsList.RemoveAt(0);
            return retVal;
        }
        private void ParseArguments(IList<string> argsList)
        {
            while (argsList.Count > 0)
            {
                var arg = RemoveFirstArgument(argsList).Trim();
                // Flags are matched after lowercasing, so "-ServerAddress" and "-serveraddress"
                // are the same. An argument that is empty after trimming is skipped.
                switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
                {
                    case "-serveraddress":
                        serverAddress = RemoveFirstArgument(argsList);
                        break;
                    case "-layersfile":
                        var tmpPath = RemoveFirstArgument(argsList).Trim();
                        // UNC paths starting with two backslashes are kept as given; other paths
                        // go through PathUtils.Normalize.
                        layersCsvFilePath = tmpPath.StartsWith(@"\\") ? tmpPath : PathUtils.Normalize(tmpPath);
                        break;
                    case "-tempvolumepath":
                        // Unlike the other paths, this value is neither trimmed nor normalized
                        // before SetTempFolder appends the volume name.
                        SetTempFolder(RemoveFirstArgument(argsList));
                        break;
                    case "-outputpath":
                        var tmpOutputPath = RemoveFirstArgument(argsList).Trim();
                        outputPath = tmpOutputPath.StartsWith(@"\\") ? tmpOutputPath : PathUtils.Normalize(tmpOutputPath);
                        break;
                    case "-ignoreadsfsexceptions":
                        // A flag with no value; leaving it out keeps the field's default of false.
                        ignoreAdsFsExceptions = true;
                        break;
                    case "":
                        break;
                    default:
                        throw new SyntaxException( string.Format("Unexpected parameter: {0}", arg) );
                }
            }
        }

        private void SetTempFolder(string basePath)
        {
            tempVolumePath = basePath;
            // The base path is joined with TempVolumeForLayersExport, so "-tempVolumePath D:\work"
            // makes the tool create and later delete the TempMirageStorage folder inside D:\work,
            // never D:\work itself.
            tempVolumePath = StringUtils.ConcatPath(tempVolumePath, TempVolumeForLayersExport);
        }
    }
}
