/*
 * Schedules layer (BI) clone tasks on the management server for a set of target volumes, sending
 * each volume only the layers it doesn't already hold. The constructor parses and checks the
 * command line, connects to the server and opens the tools database; that storage and the
 * BiLocator are later used to read volumes and the layers on them. Go must run its steps in this
 * order: pick the layers, pick the volumes and drop any with a running PrepareBi task, record the
 * layers already on each remaining volume, then request one clone per volume for the missing
 * layers. A failure on one volume is logged and the loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Utils;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.CloneBi
{
    public class CloneBiTool
    {
        public IAdminApi adminApi;

        public string serverAddress;

        public string layersCsvFilePath;
        public bool cloneAllLayers;

        public bool cloneToAllVolumes;
        public string volumeName;
        private List<Volume> volumesToCloneInto;
        private IEnumerable<ImageIdentifier> layersToClone;

        /// <summary>
        /// Maps each volume ID to the layers found on it before cloning starts.
        /// BuildCurrentLayerDeploymentMap fills it, and CloneLayers indexes it for every target
        /// volume.
        /// </summary>
        private readonly Dictionary<int, IList<ImageIdentifier>> volumeBiMap
            = new Dictionary<int, IList<ImageIdentifier>>();

        public IBiLocator biLocator;
        public ICommonStorageOperations commonStorageOperations;
        public IStorage storage;

        /// <summary>
        /// Leaves every field unset, so adminApi, storage, biLocator and the option fields must be
        /// assigned before Go is called.
        /// </summary>
        public CloneBiTool()
        {
        }

        public CloneBiTool(string[] args)
        {
            // The options must be parsed and checked before serverAddress is used to connect.
            // ParseArguments removes items from the list it is given, so a copy is passed.
            ParseArguments(args.ToList());
            ParamsSanity();

            adminApi = Utils.ConnectToServer(serverAddress, Console.Out);
            SetBiLocator();
        }

        private void SetBiLocator()
        {
            // The database name and catalog come from the tools' own settings, not from the server
            // connection.
            storage = ToolsCommonUtils.GetStorage(ToolsCommonUtils.GetToolsDbName(),
                ToolsCommonUtils.GetToolsDbCatalog());
			
            var environment = new DatabaseOnlyEnvironment(storage);

            commonStorageOperations = environment.CommonStorageOperations;

            biLocator = new BiLocator(environment);
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0}", typeof (CloneBiTool).Name);
            Console.Out.WriteLine("\t-serverAddress [Management Server address]");
            Console.Out.WriteLine("\t-layersFile [layers .csv file. File Format: LayerId,LayerVersion ]");
            Console.Out.WriteLine("\t\tFile format example:");
            Console.Out.WriteLine("\t\t\t#LayerId,LayerVersion");
            Console.Out.WriteLine("\t\t\t1,1.0");
            Console.Out.WriteLine("\t\t\t2,2.3");
            Console.Out.WriteLine("\t-cloneAllLayers \tFlag to clone all layers");
            Console.Out.WriteLine("\t-volumeName [Name of target volume, surrounded by quotes]");
            Console.Out.WriteLine("\t-cloneToAllVolumes \tFlag to clone layers to all volumes");
            Console.WriteLine();
            Console.WriteLine(
                "Note: This tool connects directly to the DB. Make sure you are running with the Mirage service user and that the DB settings in Ralsalia.Server.Tools.exe.config are correct.");
            Console.WriteLine("These settings can be found under 'MsSqlServer configuration'");
        }

        public static int Main(string[] args)
        {
            // Building the tool inside the try means that argument, connection and database errors
            // are reported the same way as errors from Go. A SyntaxException prints its message
            // and the usage text, any other exception prints in full, and both return -1.
            try
            {
                new CloneBiTool(args).Go();
            }
            catch (SyntaxException e)
            {
                {
                    Console.Out.WriteLine(e.Message);
                    Usage();
                    return -1;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
                return -1;
            }

            return 0;
        }

        public void Go()
        {
            SetLayersToClone();
            SetVolumesToCloneInto();
            BuildCurrentLayerDeploymentMap();

            CloneLayers();
        }

        private void BuildCurrentLayerDeploymentMap()
        {
            // Add throws on a repeated volume ID, so each target volume must appear only once. A
            // volume left out here would make the volumeBiMap lookup in CloneLayers throw.
            foreach (var volId in volumesToCloneInto.Select(vol => vol.Id))
            {
                var bisOnVol = biLocator.GetBisOnVolume(new Volume {Id = volId});
                volumeBiMap.Add(volId, bisOnVol);
            }
        }

        private void SetVolumesToCloneInto()
        {
            if (cloneToAllVolumes)
            {
                volumesToCloneInto = storage.RunQuery(s => commonStorageOperations.GetMountedVolumeList(s, true, false))
                    .ToList();
            }
            else
            {
                var volWithId = ToolsCommonUtils.GetVolumeByName(adminApi, volumeName);
                var vol = new Volume() {Name = volWithId.Name, Id = volWithId.Id};

                volumesToCloneInto = new List<Volume>() {vol};
            }

            // Runs in both branches, so even an explicitly named volume is dropped when a
            // PrepareBi task is already running on it. Matching is by volume name, not ID.
            RemoveAlreadyCloningVolumes();
        }

        private void RemoveAlreadyCloningVolumes()
        {
            var alreadyCloningVolumeNames = GetAlreadyCloningVolumeNames();
            if (volumesToCloneInto.Any(vol => alreadyCloningVolumeNames.Contains(vol.Name)))
            {
                var toRemoveVolumeNames = volumesToCloneInto.Where(vol => alreadyCloningVolumeNames.Contains(vol.Name));
                Console.WriteLine(
                    "Not cloning into the following volumes because there is already a cloneBi task on them. Volumes: {0}",
                    string.Join(", ", toRemoveVolumeNames.Select(vol => "\"" + vol.Name + "\"").ToArray()));

                volumesToCloneInto.RemoveAll(vol => alreadyCloningVolumeNames.Contains(vol.Name));
            }
        }

        private IEnumerable<string> GetAlreadyCloningVolumeNames()
        {
            // Asks for page 1 with 200 tasks per page. The same page object is handed to
            // IterateOverPages along with the query.
            PageProperties page = new PageProperties(null, null, 1, 200);
            page.Filter = new FilterAndExpression(new List<FilterDescription>
            {
                new FilterDescription(ElementProperties.TASK_PROGRESS, QueryFilterOperator.Eq,
                    (byte) TaskStatusCode.Running),
                new FilterDescription(ElementProperties.TASK_NAME, QueryFilterOperator.Eq,
                    (byte) TaskName.PrepareBi)
            });

            // ToList runs the task query once, here. A task whose Entity text doesn't fit the
            // pattern maps to null, and Distinct keeps that null at most once.
            IEnumerable<string> alreadyCloningVolumes = ToolsCommonUtils
                .IterateOverPages(arg => adminApi.NextTasks(page), page)
                .Select(ToVolumeName)
                .Distinct().ToList();

            return alreadyCloningVolumes;
        }

        private static string ToVolumeName(TaskInfo task)
        {
            // The lazy prefix stops at the first ": ", and the greedy group runs to the last " (".
            // For example, Entity "Prepare: Data Vol (3)" yields "Data Vol".
            var regex = new Regex(@".*?: (.*) " + Regex.Escape("("));

            var match = regex.Match(task.Entity);
            if (!match.Success)
                return null;

            return match.Groups[1].Value;
        }

        private void CloneLayers()
        {
            foreach (var vol in volumesToCloneInto)
            {
                // Catching per volume lets the remaining volumes still be processed after one
                // fails.
                try
                {
                    var volumeId = vol.Id;
                    // For example, with layers {1 v1.0, 2 v2.3} and volume entry {1 v1.0},
                    // Contains drops layer 1 and only layer 2 is sent. An empty result skips the
                    // server call entirely.
                    var notClonedLayers =
                        layersToClone.Where(layer => !volumeBiMap[volumeId].Contains(layer)).ToList();
                    if (notClonedLayers.Count == 0)
                    {
                        Console.WriteLine("Volume: '{0}' already has all layers", vol.Name);
                        continue;
                    }

                    Console.WriteLine("Volume: '{0}', cloning layers: {1}", vol.Name,
                        string.Join(", ", notClonedLayers.Select(layer => layer.ToStringNoGuid()).ToArray()));
                    var task = adminApi.CloneLayers(volumeId, (IList<ImageIdentifier>)notClonedLayers);
                    Console.WriteLine(task);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to clone into volume: '{0}'", vol.Name);
                    Console.WriteLine(e);
                }
            }
        }

        private void SetLayersToClone()
        {
            if (cloneAllLayers)
            {
                // The Select is deferred, so this sequence is evaluated when CloneLayers filters
                // it for each volume.
                layersToClone =
                    ToolsCommonUtils.IterateOverPages(page => adminApi.NextBIs(page))
                        .Select(bi => bi.BiIdentifier);
            }
            else
            {
                // Distinct removes duplicate CSV rows, and the identifiers are then checked
                // against the server before any volume is examined.
                layersToClone = ToolsCommonUtils.ParseInputCsvFile(layersCsvFilePath)
                    .Distinct();
                ToolsCommonUtils.ValidateImageIdentifiers(adminApi, layersToClone,
                    ServerEventMajorCode.Bi, ServerEventMinorCode.EngineUnhandledException);
            }
        }

        private void ParamsSanity()
        {
            if (null == serverAddress)
                throw new SyntaxException("Missing parameter: serverAddress");

            // Either a layers file or -cloneAllLayers is required. When both are given, the flag
            // wins: the file is neither checked for existence nor read.
            if (null == layersCsvFilePath & !cloneAllLayers)
                throw new SyntaxException("Missing parameter: layersfile or cloneAllLayers");
            if (!cloneAllLayers && !File.Exists(layersCsvFilePath))
                throw new SyntaxException("Layers .csv file doesn't exist");

            // With -cloneToAllVolumes, any -volumeName is ignored by SetVolumesToCloneInto.
            if (!cloneToAllVolumes && (null == volumeName))
                throw new SyntaxException("Missing parameter: volumeName or cloneToAllVolumes");
        }

        private void ParseArguments(IList<string> argsList)
        {
            while (argsList.Count > 0)
            {
                var arg = RemoveFirstArgument(argsList).Trim();
                // Option names are trimmed and matched in any case, while option values are taken
                // as given. For example, -VolumeName "Data Vol" sets volumeName to Data Vol. A
                // repeated option overwrites the earlier value.
                switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
                {
                    case "-serveraddress":
                        serverAddress = RemoveFirstArgument(argsList);
                        break;
                    case "-layersfile":
                        // Only the layers file path is normalized; the server address and volume
                        // name are kept as typed.
                        layersCsvFilePath = PathUtils.Normalize(RemoveFirstArgument(argsList));
                        break;
                    case "-clonealllayers":
                        cloneAllLayers = true;
                        break;

                    case "-clonetoallvolumes":
                        cloneToAllVolumes = true;
                        break;
                    case "-volumename":
                        volumeName = RemoveFirstArgument(argsList);
                        break;

                    default:
                        throw new SyntaxException(string.Format("Unexpected parameter: '{0}'", arg));
                }
            }
        }

        private static string RemoveFirstArgument(IList<string> argsList)
        {
            // An option given as the last argument with no value ends up here, and Main then
            // prints the usage text.
            if (argsList.Count == 0)
                throw new SyntaxException("Missing argument");

            string result = argsList[0];
            argsList.RemoveAt(0);
            return result;
        }
    }
}
