/*
 * Turns typed command lines into calls on the remote admin API held in serverCfg and prints the
 * results to the console. The constructor fills a case-insensitive sorted table. Each entry maps a
 * command name to a handler delegate, its required and optional parameter names, a help text and a
 * dev-only flag. ProcessCommand splits a line, looks up the command, checks the argument count and
 * hands the remaining tokens to InnerExcuteOperation, which runs the handler and runs it again
 * after resetting the connection when the error text points to a broken channel. Handlers parse
 * their string arguments, call serverCfg, and read paged list results through IterateOverPages.
 * Help, tab completion and an expert mode that compiles and runs a typed API expression all read
 * the same table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.Cli;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;

using System.CodeDom.Compiler;
using VdiDesktopPolicy = Ralsalia.Common.SerializedObjects.DesktopPolicy;
using System.Reflection;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Admin
{
    /// <summary>
    /// Inherits serverCfg, remoteHost, threadPool and the connection reset and close helpers from
    /// AdminApiConnector. ProcessCommand, GetPossibleOptions, PrintCommandParameters and
    /// IterateOverPages are the public members. The private handlers are reached through
    /// operationMap or through each other, as when SetDoNotFailUploadRules calls SetConfigParam.
    /// </summary>
    public class AdminCli : AdminApiConnector, ICliConsoleTarget
    {
        /// <summary>
        /// Total number of attempts InnerExcuteOperation makes for one command when each failure
        /// looks like a broken channel, the first try included. After the third such failure it
        /// logs a connection error and stops without throwing.
        /// </summary>
        private const int MaxRetries = 3;
        /// <summary>
        /// Number of elements IterateOverPages asks for in each server call. Every paged list
        /// command fetches 500 items at a time until the server reports that no next page exists.
        /// </summary>
        private const Int32 ListPageSize = 500;
        /// <summary>
        /// Keyed with OrdinalIgnoreCase, so 'listcvds' and 'ListCvds' find the same entry, and help
        /// and completion list commands in case-insensitive alphabetical order. Entries are
        /// assigned through the indexer, so registering a name a second time would silently replace
        /// the earlier entry.
        /// </summary>
        private readonly IDictionary<string, OperationInfo> operationMap = new SortedDictionary<string, OperationInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the whole command table once, after the base connector has been given remoteHost.
        /// Each OperationInfo takes five things in order: the handler, a dev-only flag, the
        /// required parameter names, optionally the optional parameter names, and the help
        /// description. The dev-only flag hides the command from help and completion unless the
        /// user asks for it.
        /// </summary>
        public AdminCli(string remoteHost)
            : base(remoteHost)
        {
            // Only parameters[0] is used, so the API expression must reach ExpertMode as one
            // token, which is why help shows it in quotes. The word list prints the IAdminApi
            // methods instead.
            operationMap["expertMode"] = new OperationInfo(ExpertMode, true, new string[] { "\"apiCall\" | list" }, "expert mode");
            // exit, quit and q are three keys for the same Exit handler, so each of them shows up
            // separately in help and in completion.
            operationMap["exit"] = new OperationInfo(Exit, false, new string[0], "exit from CLI client");
            operationMap["quit"] = new OperationInfo(Exit, false, new string[0], "exit from CLI client");
            operationMap["q"] = new OperationInfo(Exit, false, new string[0], "exit from CLI client");
            operationMap["help"] = new OperationInfo(PrintHelp, false, new string[0], "print command reference");
            // Both license commands share the same outcome reporting. One reads a license file
            // from a path and the other sends a serial string.
            operationMap["updateLicense"] = new OperationInfo(UpdateLicense, false, new string[] { "path" }, "updates the EvteTo Mirage Server license");
            operationMap["updateSerialLicense"] = new OperationInfo(UpdateSerialLicense, false, new string[] { "serial" }, "updates the EvteTo Mirage Server license");
            operationMap["getLicenseDetails"] = new OperationInfo(GetLicenseDetails, false, new string[0], "gets the EvteTo Mirage Server license's expiration date and CVD capacity");
            operationMap["getServerVersion"] = new OperationInfo(GetServerVersion, false, new string[0], "gets the EvteTo Mirage Server version");
            operationMap["removeDevice"] = new OperationInfo(RemoveDevice, false, new string[] { "deviceId" }, "remove an existing device");
            operationMap["getDevice"] = new OperationInfo(GetDevice, false, new string[] { "deviceId" }, "get information about specific device");
            // PrintHelpForSingleEntry prints optional names in brackets. The trailing '...'
            // signals that further layer id/version pairs may follow, and
            // ParseAssignDeviceToNewCvdArgs reads them two at a time.
            operationMap["assignDeviceNewCvd"] = new OperationInfo(AssignDeviceToNewCvd, false, new string[] { "deviceId", "policyId" }, new string[] { "policyVersion", "bi-id", "bi-ver", "layer1-id", "layer1-ver", "layer2-id", "layer2-ver", "..." }, "assign a device to a new CVD");
            // volumeId is the second required argument, so every later position moves by one.
            // ParseAssignDeviceToNewCvdArgs learns of this through its manualVolumePick flag.
            operationMap["assignDeviceNewCvdManualVolume"] = new OperationInfo(AssignDeviceToNewCvdManualVolume, false, new string[] { "deviceId", "volumeId", "policyId" }, new string[] { "policyVersion", "bi-id", "bi-ver", "layer1-id", "layer1-ver", "layer2-id", "layer2-ver", "..." }, "assign a device to a new CVD while manually choosing a volume ID (Use GetVolumeIdByName to find the Id of the relevant volume)");
            operationMap["assignDeviceNewReferenceCvd"] = new OperationInfo(AssignDeviceToNewReferenceCvd, false, new string[] { "deviceId", "policyId" }, new string[] { "policyVersion", "biId", "biVersion" }, "assign a device to an existing CVD");
            operationMap["assignDeviceToExistingCvd"] = new OperationInfo(AssignDeviceToExistingCvd, false, new string[] { "deviceId", "cvdId" }, new string[] { "biId", "biVersion" }, "assign a device to an existing CVD");
            operationMap["assignDeviceToExistingCvdUOnly"] = new OperationInfo(AssignDeviceToExistingCvdUOnly, false, new string[] { "deviceId", "cvdId" }, "assign a device to an existing CVD user data only");
            operationMap["rejectDevice"] = new OperationInfo(RejectDevice, false, new string[] { "deviceId" }, "reject a pending device");
            operationMap["confirmRestore"] = new OperationInfo(ConfirmRestore, false, new string[] { "deviceId" }, "confirm restore for a pending device");
            // The four device list commands differ only in the ContainerType their handler passes
            // to NextContainers.
            operationMap["listDevices"] = new OperationInfo(ListDevices, false, new string[0], "list all devices");
            operationMap["listPendingDevices"] = new OperationInfo(ListPendingDevices, false, new string[0], "list all pending (unassigned) devices");
            operationMap["listRejectedDevices"] = new OperationInfo(ListRejectedDevices, false, new string[0], "list all rejected devices");
            operationMap["listAssignedDevices"] = new OperationInfo(ListAssignedDevices, false, new string[0], "list all assigned devices");
            operationMap["getCvd"] = new OperationInfo(GetCvd, false, new string[] { "cvdId" }, "get information about specific CVD");
            operationMap["removeCvd"] = new OperationInfo(RemoveCvd, false, new string[] { "cvdId" }, "remove a CVD");
            operationMap["listCvds"] = new OperationInfo(ListCvds, false, new string[0], "list all defined CVDs");
            operationMap["getReferenceCvd"] = new OperationInfo(GetReferenceCvd, false, new string[] { "cvdId" }, "get information about specific CVD");
            operationMap["listReferenceCvds"] = new OperationInfo(ListReferenceCvds, false, new string[0], "list all defined reference CVDs");
            // Both history commands are dev-only. Each prints the history of one CVD, one for
            // normal CVDs and one for reference CVDs.
            operationMap["getCvdHistory"] =  new OperationInfo(ListCvdHistory, true, new string[] { "cvdId" }, "list CVD history - events, audit events and transactions");
            operationMap["getReferenceCvdHistory"] = new OperationInfo(ListReferenceCvdHistory, true, new string[] { "cvdId" }, "list reference CVD history - events, audit events and transactions");
            operationMap["addMinimalSet"] = new OperationInfo(AddStaticMinimalSet, false, new string[] { "path" }, "add new static minimal set");
            operationMap["printMinimalSet"] = new OperationInfo(PrintStaticMinimalSet, false, new string[0], "print current static minimal set");
            operationMap["getMinimalSet"] = new OperationInfo(GetStaticMinimalSet, false, new string[] { "path" }, "get static minimal set and save it to a file");
            operationMap["removeMinimalSet"] = new OperationInfo(RemoveStaticMinimalSet, false, new string[0], "removes the current static minimal set");
            operationMap["addDesktopInstaller"] = new OperationInfo(AddDesktopInstaller, true, new string[] { "path" }, "add desktop installer");
            operationMap["extractDesktopInstaller"] = new OperationInfo(ExtractDesktopInstaller, true, new string[] { "path" }, "extract desktop installer");
            // Upload policy commands name a policy by its integer id. Where a version is listed as
            // optional, it is joined to the id before parsing.
            operationMap["addUploadPolicy"] = new OperationInfo(AddPolicy, false, new string[] { "name", "path" }, "add new CVD policy");
            operationMap["updateUploadPolicy"] = new OperationInfo(UpdatePolicy, false, new string[] { "policyId", "new policy version", "path" }, "update policy and sets its new version");
            operationMap["assignUploadPolicy"] = new OperationInfo(AssignPolicy, false, new string[] { "cvdId", "policyId" }, new string[] { "policyVersion" }, "assign policy to a CVD");
            operationMap["assignUploadPolicyToReference"] = new OperationInfo(AssignPolicyToReference, false, new string[] { "cvdId", "policyId" }, new string[] { "policyVersion" }, "assign policy to a reference CVD");
            operationMap["getUploadPolicy"] = new OperationInfo(GetPolicy, false, new string[] { "policyId" }, new string[] { "policyVersion" }, "get policy information");
            operationMap["printUploadPolicy"] = new OperationInfo(PrintPolicy, false, new string[] { "policyId" }, new string[] { "policyVersion" }, "print policy content to the console");
            operationMap["listUploadPolicies"] = new OperationInfo(ListPolicies, false, new string[0], "list all defined policies");
            operationMap["removeUploadPolicy"] = new OperationInfo(RemovePolicy, false, new string[] { "policyId" }, new string[] { "policyVersion" }, "remove unused policy");
            operationMap["listCollections"] = new OperationInfo(ListCollections, false, new string[0], "list all defined collections");
            operationMap["addCollection"] = new OperationInfo(AddCollection, false, new string[] { "name", "description" }, "add a new collection");
            operationMap["addCvdToCollection"] = new OperationInfo(AddCvdToCollection, false, new string[] { "collectionId", "cvdId" }, "add CVD to a collection");
            operationMap["removeCollection"] = new OperationInfo(RemoveCollection, false, new string[] { "collectionId" }, "remove a collection");
            operationMap["removeCvdFromCollection"] = new OperationInfo(RemoveCvdFromCollection, false, new string[] { "collectionId", "cvdId" }, "remove CVD from a collection");
            operationMap["getLayer"] = new OperationInfo(GetBI, false, new string[] { "id", "version" }, "get details for specific layer");
            operationMap["getLayerByName"] = new OperationInfo(GetBIByName, false, new string[] { "name", "version" }, "get details for specific layer");
            operationMap["assignBaseLayer"] = new OperationInfo(AssignBI, false, new string[] { "cvdId", "id", "version", "downloadOnly" }, "assign/update Base Layer to CVD");
            operationMap["applyLayerDownloadAssignments"] = new OperationInfo(ApplyLayerDownloadAssignments, false, new string[] { "assignmentIds", "onlyCompleted" }, "apply layer download assignments");
            operationMap["applyLayerDownloadTask"] = new OperationInfo(ApplyLayerDownloadTask, false, new string[] { "taskId", "onlyCompleted" }, "apply layer download task");
            // The second argument is one quoted token holding alternating layer ids and versions
            // separated by single spaces, for example "12 1.0 15 2.3".
            operationMap["addAppLayers"] = new OperationInfo(AddAppLayers, false, new string[] { "cvdId", "\"layerId layerVersion x N\"", "downloadOnly" }, "assign App Layer(s) to CVD");
            // Here the id/version pairs come as separate tokens after cvdId. Help shows these
            // optional names as '[[id] [version]] [x N]' because each piece is bracketed again.
            operationMap["removeAppLayers"] = new OperationInfo(RemoveAppLayers, false, new string[] { "cvdId"}, new string[] { "[id", "version]", "x N"}, "remove App Layer(s) from CVD");
            // layersToAdd and layersToRemove are each one quoted token of id/version pairs, read
            // the same way as in addAppLayers.
            operationMap["changeAppLayers"] = new OperationInfo(ChangeAppLayers, false, new string[] { "cvdId", "layersToAdd", "layersToRemove", "downloadOnly" }, "Add and remove App Layer(s) from CVD");
            operationMap["listLayer"] = new OperationInfo(ListBi, false, new string[0], "list all available layers");
            operationMap["listAppLayers"] = new OperationInfo(ListAppLayers, false, new string[0], "list all available app layers");
            operationMap["removeLayer"] = new OperationInfo(RemoveBi, false, new string[] { "id", "version" }, "remove layer");
            // Shares CaptureLayer with a fixed LayerType.Base. The anonymous delegate only adapts
            // that two-argument method to the one-argument handler signature.
            operationMap["captureLayer"] = new OperationInfo(delegate(IList<string> arg)
                                                                                {
                                                                                    CaptureLayer(arg, LayerType.Base);
                                                                                }
                                                             , false
                                                             , new string[] { "cvdId", "name", "version" }
                                                             , "capture Base Layer from reference CVD"
                                                             );

            // Inline delegates call serverCfg directly with no parsing checks or error handling of
            // their own, so any exception they raise goes to InnerExcuteOperation.
            operationMap["getNetSavings"] = new OperationInfo(delegate(IList<string> arg)
                                                                        {
                                                                            Console.WriteLine(serverCfg.GetNetworkSavingsReport());
                                                                        }
                                                              , true
                                                              , new string[0]
                                                              , "print summary report for network transport savings"
                                                              );

            operationMap["dashboard"] = new OperationInfo(delegate(IList<string> arg)
                                                                        {
                                                                            Console.WriteLine(serverCfg.DashboardStats());
                                                                        }
                                                          , false
                                                          , new string[0]
                                                          , "retrieve dashboard statistics"
                                                          );

            // arg[0] goes to the server exactly as typed. The CLI does not check the level name
            // itself.
            operationMap["setLogLevel"] = new OperationInfo(delegate(IList<string> arg)
                                                                            {
                                                                                serverCfg.SetLogLevel(arg[0]);
                                                                            }
                                                            , false
                                                            , new string[] { "level" }
                                                            , "set server log level"
                                                            );

            operationMap["updateLogParameters"] = new OperationInfo(delegate(IList<string> arg)
                                                                                {
                                                                                    serverCfg.UpdateLogParameters();
                                                                                }
                                                                    , false
                                                                    , new string[0]
                                                                    , "update log parameters from the configuration file"
                                                                    );

            // The dump flags string is passed on unchanged to DumpServerInfo.
            operationMap["dumpServerInfo"] = new OperationInfo(delegate(IList<string> arg)
                                                                                {
                                                                                    serverCfg.DumpServerInfo(arg[0]);
                                                                                }
                                                               , true
                                                               , new string[] {
                                                                     "dump flags"
                                                                 }
                                                               , "dumps server info"
                                                               );

            operationMap["listTasks"] = new OperationInfo(ListTasks, false, new string[0], "list all tasks");
            operationMap["suspendNetOperations"] = new OperationInfo(SuspendNetworkOperations, false, new string[] { "deviceId" }, "Suspend network operations for device");
            operationMap["resumeNetOperations"] = new OperationInfo(ResumeNetworkOperations, false, new string[] { "deviceId" }, "Resume network operations for device");
            operationMap["collectionSuspendNetOperations"] = new OperationInfo(CollectionSuspendNetOperations, false, new string[] { "collection name" }, "Suspend network operations for collection");
            operationMap["collectionResumeNetOperations"] = new OperationInfo(CollectionResumeNetOperations, false, new string[] { "collection name" }, "Resume network operations for collection");

            // Wraps the one parsed device id in a one-element list and always passes true as the
            // second WakeUpContainer argument.
            operationMap["wakeupDevice"] = new OperationInfo(
                                                             delegate(IList<string> arg)
                                                                        {
                                                                            serverCfg.WakeUpContainer(new List<ContainerId> {ContainerId.Parse(arg[0])}, true);
                                                                        }
                                                                , true
                                                                , new string[] { "deviceId" }
                                                                , "Resume network operations for device"
                                                                );
            operationMap["listCvdSubTransactions"] = new OperationInfo(ListCvdSubTransactions, false, new string[] { "cvdId" }, "list cvd's subTransactions");
            operationMap["setFactoryPolicy"] = new OperationInfo(SetFactoryPolicy, true, new string[] { "path" }, "set the factory policy");
            operationMap["getFactoryPolicy"] = new OperationInfo(GetFactoryPolicy, true, new string[] { "path" }, "get the factory policy");
            operationMap["addLayerRules"] = new OperationInfo(AddBIRules, false, new string[] { "name", "path" }, "add layer rules");
            operationMap["setDefaultLayerRules"] = new OperationInfo(SetDefaultBiRules, false, new string[] { "rulesId" }, "set layer rules draft as default");
            operationMap["listLayerRules"] = new OperationInfo(ListBiRules, false, new string[0], "list layer rules");
            operationMap["testLayerRules"] = new OperationInfo(TestBiRules, false, new string[] { "rulesId", "cvdId", "ciId" }, "test layer rules draft on CVD");
            // Config keys given to the set commands go through FixCaseOfParams before they are
            // sent, so the server receives its own spelling of a known key.
            operationMap["setConfigParam"] = new OperationInfo(SetConfigParam, false, new string[] { "key", "value" }, "set/add global configuration parameter");
            operationMap["getConfigParam"] = new OperationInfo(GetConfigParam, false, new string[] { "key" }, "get global configuration parameter");
            operationMap["getBandwidthRules"] = new OperationInfo(GetBandwidthRules, false, new string[] { "path" }, "get bandwidth limitation rules");
            operationMap["setBandwidthRules"] = new OperationInfo(SetBandwidthRules, false, new string[] { "path" }, "set bandwidth limitation rules");

            // setDriverLibrary and allowWebAccess each act on one CVD. isAllowed goes through
            // bool.Parse, which accepts 'true' or 'false' in any letter case and throws on
            // anything else.
            operationMap["setDriverLibrary"] = new OperationInfo(
                                                                         delegate(IList<string> arg)
                                                                                    {
                                                                                        serverCfg.SetDriverLibrary(new []{PvdId.Parse(arg[0])});
                                                                                    }
                                                                         , true
                                                                         , new string[] { "cvdId" }
                                                                         , "set Driver Library for CVD"
                                                                         );

            operationMap["allowWebAccess"] = new OperationInfo(
                                                                         delegate(IList<string> arg)
                                                                                    {
                                                                                        serverCfg.AllowWebAccess(new[] { PvdId.Parse(arg[0]) }, bool.Parse(arg[1]));
                                                                                    }
                                                                         , true
                                                                         , new string[] { "cvdId", "isAllowed" }
                                                                         , "allow/block Web Access for CVD"
                                                                         );
            // Enabling and disabling the Branch Reflector differ only in the boolean passed to
            // EnableBranchReflector.
            operationMap["enableBranchReflector"] = new OperationInfo(
                                                                         delegate(IList<string> arg)
                                                                                    {
                                                                                        serverCfg.EnableBranchReflector(new[] { ContainerId.Parse(arg[0])}, true);
                                                                                    }
                                                                         , false
                                                                         , new string[] { "deviceId" }
                                                                         , "Enable Branch Reflector functionality for device"
                                                                         );
            operationMap["disableBranchReflector"] = new OperationInfo(
                                                                         delegate(IList<string> arg)
                                                                                    {
                                                                                        serverCfg.EnableBranchReflector(new[] { ContainerId.Parse(arg[0]) }, false);
                                                                                    }
                                                                         , false
                                                                         , new string[] { "deviceId" }
                                                                         , "Disable Branch Reflector functionality for device"
                                                                         );
            operationMap["setBranchReflectorCacheDrive"] = new OperationInfo(SetBranchReflectorCacheDrive, true,
                                                                             new[] { "deviceID", "cacheLocation" },
                                                                             "change the Branch Reflectore cache location");
            operationMap["forceUpload"] = new OperationInfo(ForceUpload, false, new string[] { "cvdID" },
                                                            "force an upload from a CVD");
            // Both migrate commands share ReadMigrateParams. It reads positions 1 to 6, and when
            // more than seven arguments are given it also reads the user and password at positions
            // 7 and 8.
            operationMap["migrate"] = new OperationInfo(
                Migrate, false,
                new string[]
                    {
                        "cvdId", "biId", "biVersion", "downloadOnly", "machineName", "domainName", "OU"
                    }, new string[] {"user", "password"}, "Migrate CVD to another Windows OS");

            operationMap["migrateCollection"] = new OperationInfo(
                MigrateCollection, false,
                new string[]
                    {
                        "collectionName", "biId", "biVersion", "downloadOnly", "machineName", "domainName", "OU"
                    }, new string[] {"user", "password"}, "Migrate CVD to another Windows OS");

            // Provisioning reads nine required tokens, then user and password, then app layer
            // id/version pairs from position 11. Provisioning decides from the argument count
            // which of these it uses.
            operationMap["provisioning"] = new OperationInfo(
                Provisioning, false,
                new[]
                    {
                        "deviceId", "policyId", "policyVersion", "biId", "biVersion", "machineName", "domainName", "OU", "downloadOnly" }, new[] { "user", "password", "[appLayerId", "appVersion]" }, "Device provisioning");

            // The domain fields and credentials are optional, and Revert reads them by position.
            operationMap["revert"] = new OperationInfo(
                Revert, false,
                new string[]
                    {
                        "cvdId", "machineVersion", "systemOnly"}, new string[] { "machineName", "domainName", "OU", "user", "password"}, "Revert to snapshot");

            operationMap["archive"] = new OperationInfo(Archive, false, new[] {"cvdId"}, "Archive CVD");

            operationMap["getDeviceCharacteristics"] = new OperationInfo(GetDeviceCharacteristics, false,
                                                                         new[] {"deviceID", "path"},
                                                                         "prints device characteristics to file");
            operationMap["quickSearch"] = new OperationInfo(QuickSearch, false, new[] {"search string"},
                                                            "prints matching devices and cvds");
            operationMap["getDeviceId"] = new OperationInfo(GetDeviceId, false, new[] {"Machine name"},
                                                            "get deviceId from machine name");
            operationMap["getCvdId"] = new OperationInfo(GetCvdIdByMachineName, false, new[] {"Machine name"},
                                                         "get CvdId from machine name");

            operationMap["setDoNotFailUploadRules"] = new OperationInfo(
                SetDoNotFailUploadRules, true, new[] {"Rules xml filename"},
                "setting fail upload rules");

            // Starts recording on the device with the policy built from the parsed id and version.
            // The final -1 is passed unchanged.
            operationMap["startAppLayerCapture"] = new OperationInfo(delegate(IList<string> arg)
                                                                         {
                                                                             serverCfg.StartAppLayerCapture(ContainerId.Parse(arg[0]), new PolicyIdentifier(int.Parse(arg[1]), ImageVersion.Parse(arg[2])), -1);
                                                                         }
                                                               , false
                                                               , new string[] {"deviceId", "policyId", "policyVer"}
                                                               , "Start App Layer recording"
                                                               );

            // A capture is finished through CaptureLayer with LayerType.App, a null second
            // argument, an empty fourth string and an empty license key array.
            operationMap["finishAppLayerCapture"] = new OperationInfo(
                                                                delegate(IList<string> arg)
                                                                            {
                                                                                serverCfg.CaptureLayer(PvdId.Parse(arg[0]),
                                                                                                       null, arg[1],
                                                                                                       String.Empty,
                                                                                                       ImageVersion.Parse(arg[2]),
                                                                                                       LayerType.App,
                                                                                                       new LicenseKey[0]);
                                                                            }
                                                                , false
                                                                , new string[] { "cvdId", "name", "version" }
                                                                , "capture App Layer from reference CVD"
                                                                );


            // startTime and endTime are parsed as local times and converted to UTC in
            // GetTimelineForCvd.
            operationMap["getTimelineForCvd"] = new OperationInfo(GetTimelineForCvd, true,
                                                                      new[] {"cvdId", "startTime", "endTime"},
                                                                      "get timeline for device/cvd");
            operationMap["getCvds"] = new OperationInfo(GetMatchingCvds, true,
                                                                      new[] {"cvdId"}, "web advanced search for cvds with filter");

            operationMap["getUserCvds"] = new OperationInfo(GetUserCvds, true,
                                                                      new[] { "userName" }, "get cvds of a particular user");

            operationMap["getCentralizingCvds"] = new OperationInfo(GetCentralizingCvds, false,
                                                                      new string[0],
                                                                      "Get machine name and CvdId for machines that didn't finish CE.");

            operationMap["getCvdsLargerThanWarningThreshold"] = new OperationInfo(GetCvdsLargerThanWarningThreshold, false,
                                                                      new string[0],
                                                                      "Get machine name, CvdId and Cvd size in GB of cvds larger than warning threshold");

            operationMap["getCvdsDownloadedWin7"] = new OperationInfo(GetCvdsDownloadedWin7, false,
                                                                      new string[0],
                                                                      "Get machine name and CvdId of machines that downloaded win7 BL and didn't start the migration");

            operationMap["getCvdArchives"] = new OperationInfo(GetCvdArchives, false, new[] {"Cvd ID"},
                                                                      "List the archives of a CVD");

            operationMap["forceUploadCollection"] = new OperationInfo(ForceUploadCollection, false, new[] {"Collection Name"},
                                                                      "ForceUpload all pending restore devices in given collection");

            operationMap["mountVolume"] = new OperationInfo(MountVolume, false,
                                                                      new[] {"Volume name"}, "Mount a volume");

            operationMap["unmountVolume"] = new OperationInfo(UnmoutVolume, false,
                                                                      new[] {"Volume name"}, "Unmount a volume");

            // EnforceLayers compares the optional flag with 'mcleanup', ignoring case. Any other
            // value leaves clean-up off.
            operationMap["enforceLayers"] = new OperationInfo(EnforceLayers, false, 
                                                                        new[] {"CvdId"},
                                                                        new[] {"mCleanUp"},
                                                                       "enforce all layers on a CVD. Use 'mCleanUp' flag to clean up the user installed software");

            // These four file-based config commands use two formats. The single-key forms treat
            // the whole file as one raw value. The plural forms read or write an AppSettings XML
            // document holding many key/value pairs.
            operationMap["setConfigParamFromFile"] = new OperationInfo(SetConfigParamFromFile, false, new string[] { "key", "filePath" }, "set/add global configuration parameter from path");

            operationMap["getConfigParamToFile"] = new OperationInfo(GetConfigParamToFile, false, new string[] { "key", "filePath" }, "get global configuration parameter and save in path");

            operationMap["setConfigParamsFromFile"] = new OperationInfo(SetConfigParamsFromFile, false, new string[] { "filePath" }, "add global configuration parameters from path in a config-like file mode");

            operationMap["getConfigParamsFromFile"] = new OperationInfo(GetConfigParamsFromFile, false, new string[] { "filePath" }, "save global configuration parameters to file in supplied path");

            operationMap["RestartDevice"] = new OperationInfo(delegate(IList<string> arg)
                                                                            {
                                                                                serverCfg.RestartContainers(
                                                                                    new List<ContainerId>
                                                                                        {ContainerId.Parse(arg[0])});
                                                                            }
                                                              , false
                                                              , new string[] {"Device Id"}
                                                              , "Restart Device"
                                                              );

            // Blocks the console thread for the given number of milliseconds. Scripts use it to
            // space out their commands.
            operationMap["Sleep"] = new OperationInfo(Sleep, false,
                                                                      new[] {"Milliseconds"}, "Sleep (For use by script files to avoid DB load)");

            operationMap["RestartCvd"] = new OperationInfo(RestartCvd, false, new[] { "Cvd Id" }, "Restart CVD");
            operationMap["GetCvdLayers"] = new OperationInfo(GetCvdLayers, false, new[] { "Cvd Id" }, "Get base layers and app layers");
            operationMap["GetCvdAppLayers"] = new OperationInfo(GetCvdAppLayers, false, new[] { "Cvd Id" }, "Get app layers for CVD");
            operationMap["GetCvdsFromCollection"] = new OperationInfo(GetCvdsFromCollection, false, new[] { "Collection Name" }, "Get all CVDs in collection");
            operationMap["GetCvdCollections"] = new OperationInfo(GetCvdCollections, false, new[] { "Cvd Id" }, "Get static collections that a CVD is assigned too");
            operationMap["GetCollectionIdByName"] = new OperationInfo(GetCollectionIdByName, false, new[] {"Collection name"}, "Get collectionId by collection name");
            // Only the first page of up to 200 volumes is printed.
            operationMap["getVolumes"] = new OperationInfo(GetVolumes, false, new string[0], "Gets all the volumes available");
            operationMap["listReportTemplates"] = new OperationInfo(ListReportTemplates, false, new string[0], "Return all existing report templates");
            operationMap["generateSystemReportFromTemplate"] = new OperationInfo(GenerateSystemReportFromTemplate, false, new string[] { "Report name", "Report Guid" }, "Generate report from template-Guid and returns Report Id");
            // The description is empty, so the help line ends with a bare '- '.
            operationMap["runLayerIntegrityReport"] = new OperationInfo(RunLayerIntegrityReport, false, new[] { "Report Name", "Layer Id", "Layer Version", "Volume Name" }, "");
            operationMap["runCvdIntegrityReport"] = new OperationInfo(RunCvdIntegrityReport, false, new[] { "Report Name", "Cvd Id" }, "Run Cvd Integrity report (check only)");
            operationMap["moveCvd"] = new OperationInfo(MoveCvd, false, new[] { "pvdId", "volume name" }, "Move Cvd to volume");
            operationMap["addNonEmptyVolume"] = new OperationInfo(AddNonEmptyVolume, false, new string[] { "name", "path" }, "Add non-empty volume");
            operationMap["GetProbHandlerResult"] = new OperationInfo(GetProbHandlerResult, false, new[] { "deviceId" }, "Get ProbHandlerResult from Client");
            // At least one driver folder name is required and more may follow. Every name must
            // resolve, or no profile is created at all.
            operationMap["addDriverProfileByCollection"] = new OperationInfo(AddDriverProfileByCollection, false, new[] { "Profile Name", "Profile Description", "Collection Name", "Driver Folders" }, new[] { "Additional Driver Folders..."}, "Add a driver profile using a collection and driver folder names. First found driver folder is used if more than one found.");
            operationMap["DumpQueuesContents"] = new OperationInfo(DumpQueuesContents, false, new string[0], "Dump ExcutionQueue contents for debugging");

            // CollectServerSysreport casts the numeric sysreport and destination types straight to
            // enums. The help text lists the accepted values.
            operationMap["collectServerSysreport"] = new OperationInfo(
                CollectServerSysreport, false,
                new[] { "serverId", "sysreportType 0-Logs 1-Medium 2-Full", "destinationType 0-Share 1-Ftp", "remoteAddress",
                    "userName", "password" }, "Collect a server or management server sysreport");


            operationMap["testCli"] = new OperationInfo(TestCli, false,
                new string[0], "Tests CLI is available");

            operationMap["startServer"] = new OperationInfo(StartServer, false,
                new [] { "serverId" }, "Start [Management] Server and its MongoDB service [if any]");

            operationMap["stopServer"] = new OperationInfo(StopServer, false,
                new[] { "serverId" }, "Stop [Management] Server and its MongoDB service [if any]");

            operationMap["removeServer"] = new OperationInfo(RemoveServer, true,
                new[] { "serverId" }, "Remove [Management] Server from the cluster");

            operationMap["getFirstMongoServerNodeId"] = new OperationInfo(GetFirstMongoServerNodeId, true,
                new string[] { }, "Print the server node id of the first mongo node (management server)");

            operationMap["moveSis2Data"] = new OperationInfo(MoveSis2Data, true,
                new[] { "serverId", "newPath" }, "Moves the SIS2 data of management to a new path");
        }

        /// <summary>
        /// Prints only the Id of the first node in the list the server returns, or a notice when
        /// that list is empty.
        /// </summary>
        private void GetFirstMongoServerNodeId(IList<string> parameters)
        {
            var mongoServerNodes = serverCfg.GetAllMongoServerNodes();
            if (mongoServerNodes.Count > 0)
            {
                Console.WriteLine(mongoServerNodes[0].Id);
            }
            else
            {
                Console.WriteLine("Could not find any Mongo Nodes");
            }
        }

        /// <summary>
        /// Stop, start and remove server share one shape. The id is parsed outside the try, so a
        /// bad number goes on to InnerExcuteOperation. A failure of the server call itself is
        /// printed with its full exception text and then swallowed.
        /// </summary>
        private void StopServer(IList<string> parameters)
        {
            var serverId = int.Parse(parameters[0]);
            try
            {
                serverCfg.StartStopServer(new List<int> {serverId}, false);
                Console.WriteLine("(Management) Server stoped successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex);
            }
        }

        private void StartServer(IList<string> parameters)
        {
            var serverId = int.Parse(parameters[0]);
            try
            {
                serverCfg.StartStopServer(new List<int> { serverId }, true);
                Console.WriteLine("(Management) Server started successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex);
            }
        }

        private void RemoveServer(IList<string> parameters)
        {
            var serverId = int.Parse(parameters[0]);
            try
            {
                serverCfg.RemoveServers(new List<int> { serverId });
                Console.WriteLine("(Management) Server removed successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex);
            }
        }

        /// <summary>
        /// The new path is sent exactly as typed. A server error is printed and swallowed, in the
        /// same way as the start and stop handlers.
        /// </summary>
        private void MoveSis2Data(IList<string> parameters)
        {
            var serverId = int.Parse(parameters[0]);
            var newPath = parameters[1];
            try
            {
                serverCfg.MoveSis2Data(serverId, newPath);
                Console.WriteLine("Move SIS2 data finished successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex);
            }
        }

        /// <summary>
        /// Uses GetServerStatus only as a round-trip probe and throws its result away. OK means the
        /// call returned. An error prints only its message, without the stack.
        /// </summary>
        private void TestCli(IList<string> parameters)
        {
            try
            {
                serverCfg.GetServerStatus();
                Console.WriteLine("OK");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Arguments are strictly positional: server id, type, destination, address, user and
        /// password, and the command table requires all six.
        /// </summary>
        private void CollectServerSysreport(IList<string> args)
        {
            var serverId = int.Parse(args[0]);
            // Casting an int to an enum does not check its range. A value outside the listed 0-2
            // or 0-1 still reaches the server, as an enum value with no name.
            var sysreportType = (SysreportType) int.Parse(args[1]);
            var destinationType = (SysreportDestinationType) int.Parse(args[2]);
            var remoteAddress = args[3];
            var userName = args[4];

            // Encrypt the password (similar to what gui does)
            var scrambler = new Scrambler();
            // The server receives the string Scrambler produces, not the password as typed.
            var encryptedPassword = scrambler.Scramble(args[5]);
            
            var sysreportCollectionInfo = new SysreportCollectionInfo(sysreportType, destinationType, remoteAddress,
                                                                      userName, encryptedPassword);
            
            serverCfg.CollectServerSysReport(serverId, sysreportCollectionInfo);
        }

        /// <summary>
        /// Only the device and the cache location come from the user. The other
        /// ConfigureBranchReflector arguments are fixed at 20, 30 and an empty string array.
        /// </summary>
        private void SetBranchReflectorCacheDrive(IList<string> args)
        {
            // Builds the ContainerId from long.Parse directly, unlike the handlers that call
            // ContainerId.Parse.
            var deviceId = new ContainerId(long.Parse(args[0]));
            var cacheLocation = args[1];
            serverCfg.ConfigureBranchReflector(deviceId, 20,
                                               30, new string[0], cacheLocation);
        }

        /// <summary>
        /// Creates driver profiles that apply the named driver folders to every CVD in one
        /// collection. A name prefix already in use, either exactly or as 'prefix-N', is refused,
        /// because large collections are split into several profiles named that way. Next the
        /// collection is resolved, then each folder, and the method stops at the first one it
        /// cannot find. Last, one profile is built for each chunk of CVD ids.
        /// </summary>
        private void AddDriverProfileByCollection(IList<string> args)
        {
            var namePrefix = args[0];
            var description = args[1];
            var collectionName = args[2];
            // Every existing profile is fetched through IterateOverPages before the check, so the
            // prefix test covers all pages, not only the first 500.
            var existingProfiles = IterateOverPages(page => serverCfg.NextProfiles(page)).ToList();
            // Example: the prefix 'lab' clashes with an existing 'lab' or 'lab-2', but not with
            // 'laboratory'.
            if (existingProfiles.Any(p => p.Name.Equals(namePrefix) || p.Name.StartsWith(namePrefix + '-')))
            {
                Console.WriteLine("A profile with this name prefix already exists");
                return;
            }
            // GetCollectionIdByName has already logged the failure, so a null result simply ends
            // the command.
            var collectionId = GetCollectionIdByName(collectionName);
            if(collectionId == null)
                return;
            var cvdInfos = GetCvdsFromCollection(collectionId);
            Console.WriteLine("Found CVD collection {0}, ID:{1} with {2} cvds", collectionName, collectionId.Id, cvdInfos.Count);

            var driverFolderIds = new List<FolderId>();
            //Seems sketchy to take first driver etc... but this is like Mirage admin ui does so we stick by it.
            driverFolderIds = new List<FolderId>();
            // Folder names start at the fourth argument. A single unknown name ends the command
            // before any profile is written.
            foreach (var driverFolderName in args.Skip(3))
            {
                var driverFolderId = GetFirstDriverFolder(driverFolderName);
                if (driverFolderId == null)
                    return;
                driverFolderIds.Add(driverFolderId);
                Console.WriteLine("Found driver folder {0}, ID:{1}", driverFolderName, driverFolderId.Id);
            }

            // Splits the CVD ids into chunks, and the number of chunks decides how the profiles
            // below are named.
            var cvdFilterExpressions = CreateFilterExpressionByCvdIds(cvdInfos);
            switch (cvdFilterExpressions.Count)
            {
                case 0:
                    Console.WriteLine("No CVDs found in collection, no profiles created.");
                    break;
                // With a single chunk the prefix itself is used as the profile name, with no
                // suffix.
                case 1:
                    CreateDriverProfileUsingCvdFilter(namePrefix, description, cvdFilterExpressions[0], driverFolderIds);
                    break;
                // Several chunks get the suffixes '-0', '-1' and so on. For example, 2500 CVDs
                // split into chunks of 999, 999 and 502 and become prefix-0, prefix-1 and
                // prefix-2. A chunk that fails is reported by CreateDriverProfileUsingCvdFilter,
                // and the loop goes on to the next.
                default:
                    for (var i = 0; i < cvdFilterExpressions.Count; i++)
                    {
                        var profileName = String.Format("{0}-{1}", namePrefix, i.ToString());
                        CreateDriverProfileUsingCvdFilter(profileName, description, cvdFilterExpressions[i], driverFolderIds);
                    }
                    break;
            }
        }

        /// <summary>
        /// Catches every exception from AddProfile, prints a guess about a duplicate name together
        /// with the full exception, and returns normally so that the caller's loop continues.
        /// </summary>
        private void CreateDriverProfileUsingCvdFilter(string profileName, string profileDescription,
            FilterExpression cvdFilterExpression, List<FolderId> driverFolderIds)
        {
            try
            {
                serverCfg.AddProfile(profileName, profileDescription, cvdFilterExpression, driverFolderIds);
                Console.WriteLine("Successfully created driver profile {0}", profileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Driver profile creation failed. Maybe {0} profile already exists?", profileName);
                Console.WriteLine(ex);
            }
        }

        private List<FilterExpression> CreateFilterExpressionByCvdIds(List<ManagementCvdInfo> cvds)
        {
            // As MIRAGE doesnt really allow un-infested VMs to be assigned to a specific CVD (ObjectID) one must apply a 
            // narrow driver search
            // Current cvd-level filter can only filter by 1000 cvds, so we apply multiple filters if more cvds are found
            // In order to avoid rapid filter growth and suspected performance reasons
            // The driver filters are by cvdID till we find a better/more impactful way or implementing it
            List<FilterExpression> result = new List<FilterExpression>();
            var cvdArr = new List<object>();
            // The counter starts at 1 and is tested before each add, so it first reaches 1000
            // after 999 ids are in the batch. That batch is flushed and counting starts over with
            // the current id. So 1998 ids give two expressions of 999, and 2000 ids give 999, 999
            // and 2.
            int cvdCounter = 1;
            foreach (var cvdInfo in cvds)
            {
                if (cvdCounter%1000 == 0)
                {
                    // Mongo filtering can only handle 1000 clauses
                    result.Add(FilterExpressions.And(CreateFilterDescription(cvdArr)));
                    cvdCounter = 1;
                    cvdArr.Clear();
                }
                cvdArr.Add(cvdInfo.ContainerId.Id);
                cvdCounter++;
            }
            // Flushes the last partial batch. An empty input produces an empty list, which
            // AddDriverProfileByCollection reports as no profiles created.
            if (cvdArr.Count != 0)
            {
                result.Add(FilterExpressions.And(CreateFilterDescription(cvdArr)));
            }

            return result;
        }

        /// <summary>
        /// Builds one 'CONTAINER_ID In [ids]' clause. The values are the ContainerId ids of the
        /// CVDs, not their PvdIds.
        /// </summary>
        private FilterDescription CreateFilterDescription(List<object> cvdArr)
        {
            return new FilterDescription(
                ElementProperties.CONTAINER_ID,
                QueryFilterOperator.In,
                cvdArr.ToArray()
                );
        }

        /// <summary>
        /// Reads every page of the collection's CVDs into a list in memory.
        /// </summary>
        private List<ManagementCvdInfo> GetCvdsFromCollection(CollectionId collectionId)
        {
            return IterateOverPages(page => serverCfg.NextCollectionCvds(collectionId, page)).ToList();
        }
    

        /// <summary>
        /// Fetches all folders in one call and returns the first whose name matches exactly, letter
        /// case included. When nothing matches it prints a message and returns null.
        /// </summary>
        private FolderId GetFirstDriverFolder(string driverFolderName)
        {
            IList<FolderInfo> folderInfoList = serverCfg.ListAllFolders();
            foreach (FolderInfo folderInfo in folderInfoList)
            {
                if (folderInfo.Name == driverFolderName)
                {
                    return folderInfo.FolderId;
                }
            }
            Console.WriteLine("Failed to find driver folder {0}", driverFolderName);
            return null;
        }

        /// <summary>
        /// Imports an existing volume from its name and path, with an empty third argument and a
        /// null fourth.
        /// </summary>
        private void AddNonEmptyVolume(IList<String> parameters)
        {
            string volumeName = parameters[0];
            string volumePath = parameters[1];
            Console.WriteLine("Adding [non-empty] volume at: {0} to system.", volumePath);
            serverCfg.ImportVolume(volumeName, volumePath, String.Empty, null);
        }

        /// <summary>
        /// Asks the server for the ProbHandler result of one device. Only the request line is
        /// printed here.
        /// </summary>
        private void GetProbHandlerResult(IList<string> parameters)
        {
            ContainerId devId = new ContainerId(long.Parse(parameters[0]));
            Console.WriteLine("Requesting network information from ProbHandler, for deviceId {0}", devId);
            serverCfg.GetProbHandlerResult(devId);
        }

        /// <summary>
        /// Thread.Sleep throws for negative values other than -1, and a value of -1 waits forever.
        /// </summary>
        private void Sleep(IList<string> parameters)
        {
            Thread.Sleep(int.Parse(parameters[0]));
        }
        
        /// <summary>
        /// Resolves the volume name first. GetVolumeIdByName logs and returns -1 for an unknown
        /// name, and the command ends silently whenever GetVolumes finds nothing for the id it
        /// received.
        /// </summary>
        private void MoveCvd(IList<string> parameters)
        {
            var cvds = new List<PvdId> {PvdId.Parse(parameters[0])};
            var volumeId = GetVolumeIdByName(new string[] { parameters[1]});
            if (serverCfg.GetVolumes(new List<int> { volumeId }).Count==0) return;

            // The format string puts the volume name at {2} and its id at {1}, so the message
            // names the volume before its id.
            Console.WriteLine("Trying to move cvdId {0} to volume {2} (volumeID {1})", cvds[0], volumeId, parameters[1]);
            serverCfg.MoveCvdVolume(cvds, volumeId);
        }

        /// <summary>
        /// Always runs in CheckOnly mode, and prints the new report id together with the inputs.
        /// </summary>
        private void RunCvdIntegrityReport(IList<string> parameters)
        {
            var reportName = parameters[0];

            var pvdId = new PvdId { Id = long.Parse(parameters[1])};
            var cvdIntegirtyMode = CvdIntegrityMode.CheckOnly;

            var reportId = serverCfg.GenerateCvdIntegrityReport(reportName, pvdId, cvdIntegirtyMode);
            Console.WriteLine("Cvd Integrity Report with Id:{0} were generated with parameters: ReportName:{1}, Cvd Id:{2}, Integrity Mode:{3}", reportId.Id, reportName, pvdId, cvdIntegirtyMode);

        }

        /// <summary>
        /// The negative sentinel from GetVolumeIdByName is checked here before any report is
        /// requested.
        /// </summary>
        private void RunLayerIntegrityReport(IList<string> parameters)
        {
            var reportName = parameters[0];
            var layerId = int.Parse(parameters[1]);
            var layerVer = ImageVersion.Parse(parameters[2]);
            var imageIdentifier = new ImageIdentifier(layerId, layerVer);
            var volumeId = GetVolumeIdByName(new[] { parameters[3] });
            if (volumeId < 0)
            {
                CliConsole.LogError("Failed to find volume: '{0}'", parameters[3]);
                return;
            }
            var reportId = serverCfg.GenerateLayerIntegrityReport(reportName, imageIdentifier, volumeId);
            Console.WriteLine("Layer Integrity Report with Id:{0} were generated, with parameters: ReportName:{1}, LayerId:{2}, VolumeId:{3}", reportId.Id, reportName, imageIdentifier, volumeId);
        }

        /// <summary>
        /// Reads one page of at most 200 volumes, so volumes beyond that page are not listed. An
        /// empty page is reported as an error.
        /// </summary>
        private void GetVolumes(IList<string> parameters)
        {
            var pageProperties = new PageProperties() { PageSize = 200 };
            var volumes = serverCfg.NextVolumes(pageProperties);
            if (volumes.Elements.Count == 0)
            {
                CliConsole.LogError("Failed to find volumes");
                return;
            }
            foreach (var v in volumes.Elements)
            {
                Console.WriteLine(v.ToString());
            }
        }

        /// <summary>
        /// Prints the id found by the string overload. When no collection matches, that overload
        /// has already logged an error, and Console.WriteLine on a null object prints an empty
        /// line.
        /// </summary>
        private void GetCollectionIdByName(IList<string> parameters)
        {
            Console.WriteLine(GetCollectionIdByName(parameters[0]));
        }

        private void GetCvdCollections(IList<string> parameters)
        {
            var pvdId = new PvdId(long.Parse(parameters[0]));
            var collections = serverCfg.ListCvdStaticCollections(pvdId);
            foreach (var collection in collections)
            {
                Console.WriteLine(collection);
            }
        }

        /// <summary>
        /// Passes null for both arguments of ReportingListReports and prints each template with its
        /// ToString.
        /// </summary>
        private void ListReportTemplates(IList<string> parameters)
        {
            var templates = serverCfg.ReportingListReports(null, null);
            foreach (var template in templates)
            {
                Console.WriteLine(template);
            }
        }

        private void GenerateSystemReportFromTemplate(IList<string> parameters)
        {
            var reportId = serverCfg.GenerateSystemTemplateReport(parameters[0], new Guid(parameters[1]));
            Console.WriteLine(reportId);
        }

        /// <summary>
        /// Single throws unless GetPvds returns exactly one info, so an unknown id ends in an
        /// exception. A CVD with neither an actual nor a pending base layer prints nothing, and so
        /// does a CVD without app layers.
        /// </summary>
        private void GetCvdAppLayers(IList<string> parameters)
        {
            var pvdId = new PvdId(long.Parse(parameters[0]));
            var infos = serverCfg.GetPvds(new List<PvdId> {pvdId});
            var info = infos.Single();
            var actualBi = info.ActualBaseImageIdentifier;
            var pendingBi = info.PendingBaseImageIdentifier;
            if (actualBi == null && pendingBi == null)
            {
                return;
            }

            var appLayers = serverCfg.GetAppLayers(pvdId);

            if (appLayers.Count == 0)
            {
                return;
            }
            Console.WriteLine("App layers:");
            foreach (var appLayer in appLayers)
            {
                Console.WriteLine(appLayer);
            }
        }

        /// <summary>
        /// Prints the PvdId of every CVD in the named collection, across all pages.
        /// </summary>
        private void GetCvdsFromCollection(IList<string> parameters)
        {
            var collectionId = GetCollectionIdByName(parameters[0]);
            var cvds = GetCvdsFromCollection(collectionId);
            foreach (var cvd in cvds)
            {
                Console.WriteLine(cvd.PvdId);
            }
        }

        /// <summary>
        /// Fetches the actual base layer, the pending base layer and the app layers, then hands all
        /// three to PrintLayers. It returns early only when both base identifiers are null.
        /// </summary>
        private void GetCvdLayers(IList<string> parameters)
        {
            var pvdId = new PvdId(long.Parse(parameters[0]));
            var infos = serverCfg.GetPvds(new List<PvdId>{ pvdId });
            var info = infos.Single();
            var actualBi = info.ActualBaseImageIdentifier;
            var pendingBi = info.PendingBaseImageIdentifier;
            if (actualBi == null && pendingBi == null)
            {
                return;
            }

            var actualBaseLayer = serverCfg.GetBaseImage(actualBi);
            var pendingBaseLayer = serverCfg.GetBaseImage(pendingBi);
            var appLayers = serverCfg.GetAppLayers(pvdId);

            PrintLayers(actualBaseLayer, pendingBaseLayer, appLayers);
        }
        /// <summary>
        /// Both base layer lines are always printed, even when only one of the layers exists. The
        /// app layer header appears only when that list is not empty.
        /// </summary>
        private void PrintLayers(BaseImageInfo actualBi, BaseImageInfo pendingBi, IList<BaseImageInfo> appLayers)
        {
            Console.WriteLine("Actual base layer:{0}", actualBi);
            Console.WriteLine("Pending base layer:{0}", pendingBi);
            if (appLayers.Count == 0)
            {
                return;
            }
            Console.WriteLine("App layers:");
            foreach (var appLayer in appLayers)
            {
                Console.WriteLine(appLayer);
            }
        }

        /// <summary>
        /// Looks up the CVD to find the ContainerId of its device and restarts that container.
        /// Single throws unless the lookup returns exactly one info.
        /// </summary>
        private void RestartCvd(IList<string> parameters)
        {
            var pvdId = new PvdId(long.Parse(parameters[0]));
            var infos = serverCfg.GetPvds(new List<PvdId> { pvdId });
            var info = infos.Single();
            serverCfg.RestartContainers(new List<ContainerId>{ info.ContainerId });
        }

        /// <summary>
        /// Clean-up is on only when exactly two arguments are given and the second is 'mcleanup' in
        /// any letter case. The empty second list is passed unchanged.
        /// </summary>
        private void EnforceLayers(IList<string> parameters)
        {
            bool mcleanup = parameters.Count == 2 && 
                (string.Compare("mcleanup", parameters[1], StringComparison.OrdinalIgnoreCase) == 0);
            serverCfg.EnforceAllLayers(new List<PvdId>{ new PvdId(long.Parse(parameters[0]))}, new List<PvdId>(), mcleanup);
        }

        private void UnmoutVolume(IList<string> parameters)
        {
            // -1 means the name was not found and has already been logged, so no unmount request
            // is sent.
            int volId = GetVolumeIdByName(parameters);
            if (volId != -1)
                serverCfg.UnmountVolumes(new List<int> { volId });
        }

        private void MountVolume(IList<string> parameters)
        {
            // The same -1 sentinel check as UnmoutVolume, here guarding the mount request.
            int volId = GetVolumeIdByName(parameters);
            if (volId != -1)
                serverCfg.MountVolumes(new List<int> { volId });
        }

        /// <summary>
        /// Takes a list but reads only its first element, so callers with a single name wrap it in
        /// an array. Asks for one volume whose name matches exactly and returns its Id. When none
        /// matches it logs and returns -1, so callers must test for that sentinel.
        /// </summary>
        private int GetVolumeIdByName(IList<string> parameters)
        {
            var pageProperties = new PageProperties
            {
                PageSize = 1,
                Filter = FilterExpressions.Or(new FilterDescription(ElementProperties.VOLUME_NAME,
                                                                    QueryFilterOperator.Eq, parameters[0]))
            };
            var volumes = serverCfg.NextVolumes(pageProperties);
            if (volumes.Elements.Count == 0)
            {
                CliConsole.LogError("Failed to find volume: '{0}'", parameters[0]);
                return -1;
            }

            return volumes.Elements[0].Id;
        }

        /// <summary>
        /// Force-uploads only the CVDs in the collection whose DevicePending equals PendingRestore
        /// cast to int. Every other CVD is skipped.
        /// </summary>
        private void ForceUploadCollection(IList<string> parameters)
        {
            var collectionId = GetCollectionIdByName(parameters[0]);
            if (collectionId == null)
                return;
            
            // The sequence is lazy, so pages are fetched while the Where and foreach below walk
            // it, in between the ForceUpload calls.
            var managementCvdInfos = GetManagementCvdInfos(collectionId);
            
            var pendingRestoreDevices = managementCvdInfos.Where(
                managementCvdInfo => managementCvdInfo.DevicePending == (int) PendingState.PendingRestore);
            
            foreach (var managementCvdInfo in pendingRestoreDevices)
            {
                serverCfg.ForceUpload(managementCvdInfo.ContainerId);
            }
            
        }

        /// <summary>
        /// Builds new page properties that keep only the page index and size from IterateOverPages.
        /// They drop its empty filter and change the sort from CVD id descending to ascending.
        /// </summary>
        private IEnumerable<ManagementCvdInfo> GetManagementCvdInfos(CollectionId collectionId)
        {
            return IterateOverPages<ManagementCvdInfo>(pageProperties => serverCfg.NextCollectionCvds(collectionId, new PageProperties()
            {
                PageIndex = pageProperties.PageIndex,
                PageSize = pageProperties.PageSize,
                SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING)
            }));
        }

        private void GetCvdArchives(IList<string> parameters)
        {
            var pvdId = new PvdId(long.Parse(parameters[0]));
            var archives = serverCfg.GetCvdArchives(pvdId);
            foreach (var archive in archives)
            {
                Console.Out.WriteLine(archive);
            }
        }

        /// <summary>
        /// Collects every done download-only base layer assignment and every done assignment of any
        /// type. It keeps only the download-only ones that are not followed by a later done
        /// assignment for the same CVD and base layer. Example: a download-only entry for CVD 7
        /// that started at 10:00 is dropped if a done assignment for CVD 7 with the same base layer
        /// started at 11:00. It stays if that assignment started earlier.
        /// </summary>
        private void GetCvdsDownloadedWin7(IList<string> parameters)
        {
            var win7BLdownloadOnlyAssigment = new List<AssignmentInfo>();
            var applyAssignments = new List<AssignmentInfo>();

            GetDownloadOnlyAssignments(win7BLdownloadOnlyAssigment);
            GetApplyAssignments(applyAssignments);

            // Merge downloadOnly and apply
            var win7BLdownloadOnlyNoApply = new List<AssignmentInfo>(win7BLdownloadOnlyAssigment);
            // The strict '<' keeps a download-only entry from removing itself, even though it also
            // appears in applyAssignments.
            win7BLdownloadOnlyNoApply.RemoveAll(downloadAssignment =>
                                        applyAssignments.Exists(applyAssignment =>
                                                                  downloadAssignment.PvdId.Equals(
                                                                      applyAssignment.PvdId) &&
                                                                  downloadAssignment.BaseImageIdentifier.Equals(
                                                                      applyAssignment.BaseImageIdentifier) &&
                                                                  downloadAssignment.StartTime <
                                                                  applyAssignment.StartTime));


            // Print results
            foreach (var assignmentInfo in win7BLdownloadOnlyNoApply)
            {
                Console.Out.WriteLine("{0}\t{1}", assignmentInfo.PvdName, assignmentInfo.PvdId);
            }
        }

        /// <summary>
        /// Pages through every done assignment, oldest first, and appends each one to the caller's
        /// list.
        /// </summary>
        private void GetApplyAssignments(List<AssignmentInfo> applyAssignments)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextAssignments(AddAssignmentSortAndFilter(pageProperties)));
            foreach (var result in results)
            {
                applyAssignments.Add(result);
            }
        }

        /// <summary>
        /// Wraps any existing filter in a fresh And, so the added clauses combine with it instead
        /// of replacing it. Called from IterateOverPages, this gives And(And(), status == Done).
        /// The sort is replaced by start time ascending.
        /// </summary>
        private PageProperties AddAssignmentSortAndFilter(PageProperties pageProperties)
        {
            var filterAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filterAndExpression;

            // Filter on done transactions
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, (int)AssignmentStatus.Done));

            // Sort by time
            pageProperties.SortDescription = new SortDescription(ElementProperties.ASSIGNMENT_START_TIME, ElementsOrder.ASCENDING);

            return pageProperties;
        }

        private void GetDownloadOnlyAssignments(List<AssignmentInfo> downloadOnlyAssignments)
        {
            // Each page request passes through AddDownloadOnlyDoneSortAndFilter before it reaches
            // the server.
            var results = IterateOverPages(pageProperties => serverCfg.NextAssignments(AddDownloadOnlyDoneSortAndFilter(pageProperties)));
            foreach (var result in results)
            {
                downloadOnlyAssignments.Add(result);
            }
        }

        /// <summary>
        /// This differs from AddAssignmentSortAndFilter only in also requiring the download-only
        /// base layer type, so it selects done assignments that were downloaded but not applied.
        /// </summary>
        private PageProperties AddDownloadOnlyDoneSortAndFilter(PageProperties pageProperties)
        {
            var filterAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filterAndExpression;

            // Filter on done transactions
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, (int)AssignmentStatus.Done));
            // Filter on download only
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.ASSIGNMENT_TYPE, QueryFilterOperator.Eq, (int)AssignmentType.DownloadOnlyBaseLayer));

            // Sort by time
            pageProperties.SortDescription = new SortDescription(ElementProperties.ASSIGNMENT_START_TIME, ElementsOrder.ASCENDING);

            return pageProperties;
        }

        /// <summary>
        /// Allows network operations for one named collection again. An unknown name has already
        /// been logged by GetCollectionIdByName, and no call is made.
        /// </summary>
        private void CollectionResumeNetOperations(IList<string> parameters)
        {
            var collectionId = GetCollectionIdByName(parameters[0]);
            if (collectionId != null)
                serverCfg.AllowCollectionNetworkOperations(new List<CollectionId> { collectionId }, true);
        }

        /// <summary>
        /// Asks for a single collection whose name matches exactly and returns its id. When there
        /// is none it logs and returns null. Only one page of size 1 is read, so at most one match
        /// is ever returned.
        /// </summary>
        private CollectionId GetCollectionIdByName(string collectionName)
        {
            var pageProperties = new PageProperties
                                     {
                                         PageSize = 1,
                                         Filter =
                                             FilterExpressions.Or(
                                             new FilterDescription(ElementProperties.COLLECTION_NAME,
                                                                   QueryFilterOperator.Eq, collectionName))
                                     };
            var collections = serverCfg.NextCollections(pageProperties);
            if (collections.Elements.Count == 0)
            {
                CliConsole.LogError("Failed to find collection: '{0}'", collectionName);
                return null;
            }

            return collections.Elements[0].CollectionId;
        }

        private void CollectionSuspendNetOperations(IList<string> parameters)
        {
            var collectionId = GetCollectionIdByName(parameters[0]);
            if (collectionId != null)
                serverCfg.AllowCollectionNetworkOperations(new List<CollectionId> { collectionId }, false);
        }

        /// <summary>
        /// Reads the threshold from the config key cvdSizeWarningThresholdMBs with float.Parse,
        /// which uses the current culture and throws on a null value. It then pages through the
        /// CVDs larger than that threshold, smallest first.
        /// </summary>
        private void GetCvdsLargerThanWarningThreshold(IList<string> parameters)
        {
            var warningThresholdMb = float.Parse(serverCfg.GetConfigParam("cvdSizeWarningThresholdMBs"));
            var managementCvdInfos = IterateOverPages(pageProperties => serverCfg.NextPvds(AddCvdSizeSortAndFilter(pageProperties, warningThresholdMb)));
            foreach (var infoWithUsage in managementCvdInfos)
            {
                // Divides the byte count by 1024 three times to print the size in GB.
                Console.Out.WriteLine("{0}\t{1}\t{2} GB", infoWithUsage.Name, infoWithUsage.PvdId, infoWithUsage.PvdByteCount / 1024 / 1024 / 1024);
            }
        }

        private PageProperties AddCvdSizeSortAndFilter(PageProperties pageProperties, float warningThresholdMb)
        {
            var filterAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filterAndExpression;

            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_SIZE, QueryFilterOperator.Gt, warningThresholdMb));

            // Sort by size
            pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_SIZE, ElementsOrder.ASCENDING);

            return pageProperties;
        }

        private void GetCentralizingCvds(IList<string> parameters)
        {
            var managementCvdInfos = IterateOverPages(pageProperties => serverCfg.NextPvds(AddCentralizingFilter(pageProperties)));
            foreach (var infoWithUsage in managementCvdInfos)
            {
                Console.Out.WriteLine("{0}\t{1}", infoWithUsage.Name, infoWithUsage.PvdId);
            }
        }

        /// <summary>
        /// Adds a clause that keeps only CVDs whose machine version equals ImageVersion(1, 0). The
        /// sort set by IterateOverPages stays in place.
        /// </summary>
        private PageProperties AddCentralizingFilter(PageProperties pageProperties)
        {
            var filterAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filterAndExpression;

            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_MACHINE_VERSION, QueryFilterOperator.Eq, new ImageVersion(1, 0)));

            return pageProperties;
        }

        /// <summary>
        /// Inserts the typed text after 'serverCfg.' in generated C#, then compiles and runs it.
        /// The first attempt stores the expression in an object and returns it. If that does not
        /// compile, for example because the method returns void, a second attempt runs it as a bare
        /// statement that returns null. If both fail, the output is 'Syntax Error'.
        /// </summary>
        private void ExpertMode(IList<string> parameters)
        {
            var apiCall = parameters[0];
            // 'list' in any letter case prints the IAdminApi methods instead of compiling
            // anything.
            if (IsListApi(apiCall))
            {
                ListApi();
                return;
            }

            string codeWithReturnVal = GenerateCodeWithReturnVal(apiCall);
            string codeWithoutReturnVal = GenerateCodeWithoutReturnVal(apiCall);

            object output;
            try
            {
                // Only CompilationException triggers the fallback. An exception thrown by the API
                // call during Invoke arrives wrapped in TargetInvocationException and goes on up
                // to InnerExcuteOperation.
                output = CompileCode(codeWithReturnVal);
            }
            catch (CompilationException)
            {
                try
                {
                    output = CompileCode(codeWithoutReturnVal);
                }
                catch (CompilationException)
                {
                    output = "Syntax Error";
                }
            }
            OutputResult(output);
        }

        /// <summary>
        /// Tests for string before IEnumerable because a string is itself an IEnumerable of chars
        /// and would otherwise be printed one character per line. A null output ends up in
        /// Console.WriteLine(object), which prints an empty line.
        /// </summary>
        private static void OutputResult(object output)
        {
            Console.WriteLine("Invocation output:");

            var outputString = output as string;
            if (outputString != null)
            {
                Console.WriteLine(outputString);
                return;
            }

            var outputEnumerable = output as IEnumerable;
            if (outputEnumerable != null)
            {
                Console.WriteLine(outputEnumerable.Cast<object>().EnumerableToString(Environment.NewLine));
                return;
            }
            Console.WriteLine(output);
        }

        /// <summary>
        /// Marks a failed compile for ExpertMode. CompileCode raises it from the
        /// FileNotFoundException thrown when the compiled assembly cannot be loaded, which is the
        /// case after compile errors.
        /// </summary>
        public class CompilationException : Exception
        {
            public CompilationException(FileNotFoundException e)
                : base(e.Message, e)
            {
            }
        }

        /// <summary>
        /// Generates a class named GeneratedCode that derives from AdminApiConnector and passes the
        /// current remoteHost to the base constructor, so it gets a connector and serverCfg of its
        /// own. Execute assigns the typed expression to obj and returns it. For example,
        /// 'GetServerVersion()' becomes 'object obj = serverCfg.GetServerVersion();'.
        /// </summary>
        private string GenerateCodeWithReturnVal(string apiCall)
        {
            string source =
                @"
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Common.Filter;

public class GeneratedCode : Ralsalia.Server.Admin.AdminApiConnector { 
	public GeneratedCode() : base(""" + remoteHost + @""") { }";

            source +=
                @"
	public object Execute() { 
			object obj = serverCfg." + apiCall + ";";

            source +=
                @"
			return obj;
	}
}";
            return source;
        }

        /// <summary>
        /// Prints the reflected signature of each public method of IAdminApi, one per line.
        /// </summary>
        private static void ListApi()
        {
            Type infoType = typeof (IAdminApi);
            MethodInfo[] methodInfos = infoType.GetMethods();
            foreach (var info in methodInfos)
            {
                Console.WriteLine(info);
            }
        }

        private static bool IsListApi(string apiCall)
        {
            return "list".Equals(apiCall, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The same template as GenerateCodeWithReturnVal, except that the expression stands alone
        /// as a statement and Execute returns null. This lets calls to void API methods compile.
        /// </summary>
        private string GenerateCodeWithoutReturnVal(string apiCall)
        {
            string source =
                @"
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Common.Filter;

public class GeneratedCode : Ralsalia.Server.Admin.AdminApiConnector { 
	public GeneratedCode() : base(""" + remoteHost + @""") { }";

            source +=
                @"
	public object Execute() { 
			serverCfg." + apiCall + ";";

            source +=
                @"
			return null;
	}
}";
            return source;
        }

        /// <summary>
        /// Compiles with the v3.5 compiler option against the listed project and framework
        /// assemblies and writes the assembly to disk instead of memory. It then creates
        /// GeneratedCode through its parameterless constructor and invokes Execute. Only
        /// FileNotFoundException is turned into CompilationException, and every other failure
        /// passes through unchanged.
        /// </summary>
        private static object CompileCode (string code)
        {
            try
            {
                var providerOptions = new Dictionary<string, string> { { "CompilerVersion", "v3.5" } };
                // The provider is disposed when the using block ends, after Execute has run and
                // its result is on its way back.
                using (var provider = new CSharpCodeProvider(providerOptions))
                {
                    var options = new CompilerParameters();
                    options.ReferencedAssemblies.Add("Ralsalia.Common.dll");
                    options.ReferencedAssemblies.Add("Ralsalia.Common.Resources.dll");
                    options.ReferencedAssemblies.Add("Ralsalia.Net.dll");
                    options.ReferencedAssemblies.Add("Ralsalia.Common.SerializedObjects.dll");
                    options.ReferencedAssemblies.Add("Ralsalia.Common.SerializedObjects.XmlSerializers.dll");
                    options.ReferencedAssemblies.Add("log4net.dll");
                    options.ReferencedAssemblies.Add("Ralsalia.Management.Common.dll");
                    options.ReferencedAssemblies.Add("Ralsalia.Server.Common.dll");
                    options.ReferencedAssemblies.Add("System.dll");
                    options.ReferencedAssemblies.Add("System.Data.dll");
                    options.ReferencedAssemblies.Add("System.ServiceModel.dll");
                    options.ReferencedAssemblies.Add("System.Xml.dll");
                    options.ReferencedAssemblies.Add("Ralsalia.Server.Cli.exe");

                    options.GenerateInMemory = false;
                    CompilerResults results = provider.CompileAssemblyFromSource(options, code);
                    Type type = results.CompiledAssembly.GetType("GeneratedCode");
                    object classInstance = Activator.CreateInstance(type);
                    return type.GetMethod("Execute").Invoke(classInstance, new object[] {});
                }
            }
            catch(FileNotFoundException e)
            {
                throw new CompilationException(e);
            }
        }

        /// <summary>
        /// Writes the subnet bandwidth limits to a CSV file at path. Each element is cast to
        /// SubnetBandwidthLimitInfo. Any failure, whether from the cast, the file or the server, is
        /// logged by its message only.
        /// </summary>
        private void GetBandwidthRules(IList<string> parameters)
        {
            var path = parameters[0];
            try
            {
                using (var csvWriter = new BandwidthToCsvWriter(path))
                {
                    csvWriter.WriteRulesToCsv(serverCfg.GetSubnetBandwidthLimits().Select(x=>(SubnetBandwidthLimitInfo)x));
                }
            }
            catch (Exception ex)
            {
                CliConsole.LogError(ex.Message);
            }
        }

        /// <summary>
        /// ToList reads every rule in the CSV before the single UpdateSubnetBandwidthLimits call,
        /// so a parse error means no update request is sent. Errors are logged by their message
        /// only.
        /// </summary>
        private void SetBandwidthRules(IList<string> parameters)
        {
            try
            {
                var csvParser = new CsvToBandwidthParser(parameters[0]);
                var updatedList = csvParser.ReadCsvRules().ToList();
                serverCfg.UpdateSubnetBandwidthLimits(updatedList);
            }
            catch (Exception ex)
            {
                CliConsole.LogError(ex.Message);
            }
        }

        /// <summary>
        /// A null value means the key is unknown and is reported as an error. An empty string value
        /// prints as an empty line.
        /// </summary>
        private void GetConfigParam(IList<string> parameters)
        {
            var key = parameters[0];
            var value = serverCfg.GetConfigParam(key);
            if (value != null)
            {
                Console.WriteLine("{0}", value);
            }
            else
            {
                CliConsole.LogError("Key: {0} not found", parameters[0]);
            }
        }

        /// <summary>
        /// Reads the whole file as the value of the key given first. The key's spelling is
        /// corrected before sending, and any failure, including a file that cannot be read, is
        /// logged by its message.
        /// </summary>
        private void SetConfigParamFromFile(IList<string> parameters)
        {
            try
            {
                // paramName filePath
                var setConfig = new Dictionary<string, string>();

                var filePath = parameters[1];

                setConfig[parameters[0]] = File.ReadAllText(filePath);

                setConfig = FixCaseOfParams(setConfig);

                var validationProblems = serverCfg.SetConfigParams(setConfig);
                ReportConfigParamValidationProblems(setConfig.Count, validationProblems);
            }
            catch (Exception e)
            {
                CliConsole.LogError(e.Message);
            }
        }

        /// <summary>
        /// The key is looked up before the file is touched, so an unknown key leaves no file
        /// behind. File.CreateText overwrites any file already at that path.
        /// </summary>
        private void GetConfigParamToFile(IList<string> parameters)
        {
            var key = parameters[0];
            var value = serverCfg.GetConfigParam(key);
            var filePath = parameters[1];
            if (value != null)
            {
                try
                {
                    using (var paramFileStream = File.CreateText(filePath))
                    {
                        paramFileStream.Write(value);
                    }
                }
                catch (Exception e)
                {
                    CliConsole.LogError(e.Message);
                }
            }
            else
            {
                CliConsole.LogError("Key: {0} not found", parameters[0]);
            }
        }

        /// <summary>
        /// Reads an AppSettings XML file, turns its InputConfigParams into a dictionary and sends
        /// them all in one call. There is no try block here. An unreadable file, bad XML, or a
        /// repeated key that makes ToDictionary throw all go to InnerExcuteOperation.
        /// </summary>
        private void SetConfigParamsFromFile(IList<string> parameters)
        {
            var filePath = parameters[0];
            var configXml = File.ReadAllText(filePath);
            var appSettings = XmlUtils.XmlDeserializeObjectFromString<AppSettings>(configXml);

            var configParams =
                appSettings.InputConfigParams.ToDictionary(x => x.Key,
                                                           x => x.Value);

            configParams = FixCaseOfParams(configParams);

            var validationProblems = serverCfg.SetConfigParams(configParams);
            ReportConfigParamValidationProblems(configParams.Count, validationProblems);
        }

        /// <summary>
        /// Writes every server config parameter as AppSettings XML, the same shape
        /// SetConfigParamsFromFile reads, so the file can be edited and loaded back. When the
        /// server returns no keys, no file is created or overwritten.
        /// </summary>
        private void GetConfigParamsFromFile(IList<string> parameters)
        {
            var filePath = parameters[0];
            var configsDict = serverCfg.GetConfigParams();

            if(!configsDict.Keys.Any())
                return; //nothing to do here
            
            var appSettings = new AppSettings();
            {
                appSettings.InputConfigParams = configsDict.Select(k => new InputConfigParams
                {
                    Key = k.Key,
                    Value = k.Value
                }).ToArray();
            }

            using (var configFile = File.CreateText(filePath))
            {
                configFile.WriteLine(XmlUtils.XmlSerializeObjectToString(appSettings));
            }
        }

        /// <summary>
        /// Sends one key/value pair after correcting the key's spelling, and reports a count of 1.
        /// </summary>
        private void SetConfigParam(IList<string> parameters)
        {
            var setConfig = new Dictionary<string, string>();
            setConfig[parameters[0]] = parameters[1];
            setConfig = FixCaseOfParams(setConfig);
            var validationProblems = serverCfg.SetConfigParams(setConfig);
            ReportConfigParamValidationProblems(1, validationProblems);
        }

        /// <summary>
        /// Maps each key to the spelling ConfigParameter.ValidateParameter returns and prints a
        /// note when the case changes. Keys for which it returns null are kept as typed. For
        /// example, if it returned 'abcDef' for 'ABCDEF', the value would be stored under 'abcDef'.
        /// Two input keys that map to the same name make Dictionary.Add throw ArgumentException.
        /// </summary>
        private Dictionary<string, string> FixCaseOfParams(Dictionary<string, string> paramsToSet)
        {
            var outputParams = new Dictionary<string, string>();
            foreach (var param in paramsToSet.Keys)
            {
                string validatedParam = ConfigParameter.ValidateParameter(param);

                if (validatedParam != null && validatedParam != param)
                {
                    outputParams.Add(validatedParam, paramsToSet[param]);
                    
                    Console.WriteLine("Fixed case in parameter {0} to {1}", param, validatedParam);
                }
                else
                {
                    outputParams.Add(param, paramsToSet[param]);
                }
            }
            return outputParams;
        }

        /// <summary>
        /// Prints the number of values applied and one line for each validation problem. By this
        /// point SetConfigParams has already run, so the warnings are reported only.
        /// </summary>
        private void ReportConfigParamValidationProblems(int configCount, IList<ValidationProblem> warnings)
        {
            Console.WriteLine("Applying {0} configuration/s, {1} warning/s generated:", configCount, warnings.Count);
            foreach (var iValidationProblem in warnings)
            {
                Console.WriteLine("   {0} - {1}", iValidationProblem.Title, iValidationProblem.Error);
            }
        }

        private void GetServerVersion(IList<string> parameters)
        {
            Console.WriteLine(serverCfg.GetServerVersion());
        }

        private void ListReferenceCvdHistory(IList<string> parameters)
        {
            var events = serverCfg.GetReferencePvdHistory(PvdId.Parse(parameters[0]), true,
                                                                        false);
            foreach (var iCvdHistoryEventInfo in events)
            {
                Console.WriteLine(iCvdHistoryEventInfo);
            }
        }

        private void ListReferenceCvds(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextReferencePvds(pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        private void ListBiRules(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextBiRulesDetails(pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        /// <summary>
        /// With four arguments, the third and fourth are joined with a space before
        /// ImageIdentifier.Parse. With three, the third argument is parsed on its own.
        /// </summary>
        private void TestBiRules(IList<string> parameters)
        {
            var birId = BIRulesId.Parse(parameters[0]);
            var cvdId = PvdId.Parse(parameters[1]);
            var biId = parameters.Count == 4 ? ImageIdentifier.Parse(String.Format("{0} {1}", parameters[2], parameters[3])) : ImageIdentifier.Parse(parameters[2]);
            TaskInfo task = serverCfg.TestBiRulesDraft(birId, cvdId, biId, null);
            Console.WriteLine(task.ToString());
        }

        /// <summary>
        /// Accepts any number of device ids, although the command table lists one. All ids are
        /// parsed before the try, so a bad id throws past it. Any failure of the server call is
        /// replaced by a fixed message.
        /// </summary>
        private void ResumeNetworkOperations(IEnumerable<string> parameters)
        {
            var deviceList = new List<ContainerId>();
            foreach (var device in parameters)
                deviceList.Add(ContainerId.Parse(device));

            try
            {
                serverCfg.AllowNetworkOperations(deviceList, true);
            }
            catch
            {
                CliConsole.LogError("Network operations could not be resumed");
            }
        }

        /// <summary>
        /// The same as ResumeNetworkOperations, but passes false to AllowNetworkOperations.
        /// </summary>
        private void SuspendNetworkOperations(IEnumerable<string> parameters)
        {
            var deviceList = new List<ContainerId>();
            foreach (var device in parameters)
                deviceList.Add(ContainerId.Parse(device));

            try
            {
                serverCfg.AllowNetworkOperations(deviceList, false);
            }
            catch
            {
                CliConsole.LogError("Network operations could not be suspended");
            }
        }

        /// <summary>
        /// Only parsing the id is guarded. Errors from the listing call go to InnerExcuteOperation.
        /// </summary>
        private void ListCvdSubTransactions(IList<string> parameters)
        {
            PvdId cvdId;
            try
            {
                cvdId = new PvdId(long.Parse(parameters[0]));
            }
            catch (Exception)
            {
                CliConsole.LogError("can't parse PvdId {0}.", parameters[0]);
                return;
            }
            var subTransactionInfos = serverCfg.ListPvdSubTransactions(cvdId);
            foreach (var subTransactionInfo in subTransactionInfos)
                Console.WriteLine(subTransactionInfo);
        }

        /// <summary>
        /// Returns false on every path. A null line, an unknown command or too few arguments each
        /// log an error, and a blank line is ignored. Tokens beyond the required count are all
        /// passed on, which is how optional parameters reach the handlers.
        /// </summary>
        public bool ProcessCommand(string commandLine)
        {
            if (commandLine == null)
            {
                CliConsole.LogError("Incorrect command or parameter, use 'help' for command list");
                return false;
            }

            // Token 0 is the command name, and the remaining tokens become the handler's
            // arguments.
            var commands = StringUtils.ParseCommandLine(commandLine);
            if (commands.Count == 0)
                return false;

            var command = commands[0];
            if (!operationMap.ContainsKey(command))
            {
                CliConsole.LogError("Incorrect command '{0}', use 'help' for command list", command);
                return false;
            }

            var operationInfo = operationMap[command];
            // Only a minimum is enforced. When fewer tokens follow the command than MinParamCount,
            // the command's usage line is printed and nothing runs.
            if (commands.Count - 1 < operationInfo.MinParamCount)
            {
                CliConsole.LogError(String.Format("Incorrect number of arguments for '{0}' (expected: {1}, received: {2}):", command, operationInfo.MinParamCount, commands.Count - 1));
                PrintHelpForSingleEntry(command, operationInfo);
                return false;
            }

            var operationArgs = new string[commands.Count - 1];
            for (var i = 0; i < operationArgs.Length; ++i)
            {
                operationArgs[i] = commands[i + 1];
            }

            ExcuteOperation(operationInfo, operationArgs);
            return false;
        }

        private void ExcuteOperation(OperationInfo operationInfo, IList<string> operationArgs)
        {
            InnerExcuteOperation(operationInfo, operationArgs, 0);
        }

        /// <summary>
        /// Runs the handler and decides what to do with any exception it throws. Exceptions that
        /// IsExceptionFatal marks as fatal are rethrown at once. An error whose message contains
        /// one of three connection phrases resets the connection and runs the whole handler again,
        /// up to MaxRetries attempts in all. Any other error is rethrown, and its detail is logged
        /// first when it is a FaultException&lt;ManagementServerFaultCode&gt;.
        /// </summary>
        private void InnerExcuteOperation(OperationInfo operationInfo, IList<string> operationArgs, int retries)
        {
            // retries counts attempts: the first call arrives with 0 and runs as attempt 1. If
            // every attempt fails on a connection error, attempts 1 and 2 try again, and attempt 3
            // equals MaxRetries, so the error is logged and nothing is thrown.
            ++retries;
            try
            {
                operationInfo.Op(operationArgs);
            }
            catch (Exception ex)
            {
                if (ex.IsExceptionFatal())
                {
                    throw;
                }
                if (ex.Message.Contains("Faulted state") ||
                    ex.Message.Contains("An unsecured or incorrectly secured fault was received from the other party.") ||
                                      ex.Message.Contains("Client is unable to finish the security negotiation within the configured timeout"))
                {
                    // The connection is reset even after the last attempt, so the next command
                    // starts on a new one.
                    ResetConnection();

                    if (retries == MaxRetries)
                    {
                        CliConsole.LogError("Connection error, resetting connection. If the error persists, verify that server is running and there is a network connectivity");
                    }
                    else
                    {
                        // Each retry repeats the handler from its start with the same arguments,
                        // including any server calls it had already completed before the failure.
                        InnerExcuteOperation(operationInfo, operationArgs, retries);
                    }
                }
                else
                {
                    //Catch management server faults and log appropriately.
                    if (ex is FaultException<ManagementServerFaultCode>)
                    {
                        CliConsole.LogError("Error occured during command processing: {0} ", ((FaultException<ManagementServerFaultCode>)ex).Detail);
                    }
                    // A bare throw keeps the original stack trace, and ProcessCommand does not
                    // catch, so its caller receives the exception.
                    throw;
                }
            }
        }

        /// <summary>
        /// Completion returns, in the table's sorted order, every command whose name starts with
        /// part, ignoring case. Dev-only commands are included only when includeDev is true.
        /// </summary>
        public IList<string> GetPossibleOptions(string part, bool includeDev)
        {
            var result = new List<string>();

            foreach (var kvp in operationMap)
            {
                if (!StringUtils.StartsWithIgnoreCase(kvp.Key, part)) continue;

                if (includeDev || !kvp.Value.DevOnly)
                    result.Add(kvp.Key);
            }
            return result;
        }

        /// <summary>
        /// Uses the text up to the first space as the command name and prints its usage line. An
        /// unknown name prints nothing.
        /// </summary>
        public void PrintCommandParameters(string part)
        {
            int paramsStartIndex = part.IndexOf(' ');
            string command = paramsStartIndex < 0 ? part : part.Substring(0, paramsStartIndex);

            OperationInfo info;
            if (!operationMap.TryGetValue(command, out info)) return;

            PrintHelpForSingleEntry(command, info);
        }

        /// <summary>
        /// Pages through a server query lazily. Each round builds new PageProperties: sort by CVD
        /// id descending, an empty And filter, the next page number from 1 up, and ListPageSize
        /// elements. It passes them to call and yields that page's elements, stopping after a page
        /// reports NextPageAvailable as false. Nothing is fetched until the result is enumerated,
        /// and enumerating it twice queries the server twice. A caller that needs another filter or
        /// sort changes the passed properties inside call.
        /// </summary>
        public IEnumerable<T> IterateOverPages<T>(Func<PageProperties, QueryPage<T>> call)
        {
            QueryPage<T> page;
            var pageNumber = 1;
            do
            {
                // pageNumber++ gives the current number to this page and then moves on to the
                // next.
                var props = new PageProperties(new SortDescription(ElementProperties.CVD_ID, ElementsOrder.DESCENDING), 
                    FilterExpressions.And(), pageNumber++, ListPageSize);
                page = call(props);
                foreach (var result in page.Elements)
                    yield return result;
            } while (page.NextPageAvailable);
        }

        /// <summary>
        /// With two arguments, the id and version are joined with a space before
        /// PolicyIdentifier.Parse, so '4' and '2.1' become '4 2.1'. With one argument it is parsed
        /// on its own. Any failure of the removal is reported as not found or still referenced.
        /// </summary>
        private void RemovePolicy(IList<string> arg)
        {
            var policyId = arg.Count == 2 ? PolicyIdentifier.Parse(String.Format("{0} {1}", arg[0], arg[1])) : PolicyIdentifier.Parse(arg[0]);

            try
            {
                serverCfg.RemovePolicies(new List<PolicyIdentifier> { policyId });
                Console.WriteLine("Policy {0} removed", policyId);
            }
            catch 
            {
                CliConsole.LogError("Unable to remove policy {0}, policy not found or still referenced", policyId);
            }
        }

        private void ListPolicies(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextPolicies(pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        /// <summary>
        /// Uses the same one-or-two argument rule as RemovePolicy.
        /// </summary>
        private void GetPolicy(IList<string> arg)
        {
            var policyId = (arg.Count == 2) ? PolicyIdentifier.Parse(String.Format("{0} {1}", arg[0], arg[1])) : PolicyIdentifier.Parse(arg[0]);

            var result = serverCfg.GetPolicyInfo(policyId);

            Console.WriteLine(result);
        }

        /// <summary>
        /// Prints a header from GetPolicyInfo, then fetches the content by the identifier the
        /// server returned, serializes it to XML and prints it.
        /// </summary>
        private void PrintPolicy(IList<string> arg)
        {
            var policyId = arg.Count == 2 ? PolicyIdentifier.Parse(String.Format("{0} {1}", arg[0], arg[1])) : PolicyIdentifier.Parse(arg[0]);

            var result = serverCfg.GetPolicyInfo(policyId);

            Console.WriteLine("CVD policy id={0}, path={1}", result.PolicyIdentifier, result.Path);
            Console.WriteLine("===============");

            var policy = serverCfg.GetPolicyContent(result.PolicyIdentifier);
            var content = ToByteArray(policy);
            Console.WriteLine(Encoding.UTF8.GetString(content));
        }

        /// <summary>
        /// Serializes the policy to XML text and encodes it as UTF-8 bytes. PrintPolicy decodes
        /// them straight back, so the printed text is exactly the XML produced here.
        /// </summary>
        private static byte[] ToByteArray(VdiDesktopPolicy desktopPolicy)
        {
            using (var sw = new StringWriter())
            {
                XmlUtils.XmlSerializeObject(desktopPolicy, sw);
                var xmlpolicy = sw.ToString();
                sw.Close();
                return Encoding.UTF8.GetBytes(xmlpolicy);
            }
        }

        private void SetFactoryPolicy(IList<string> arg)
        {
            SetFactoryPolicy(arg[0]);
        }

        private void GetFactoryPolicy(IList<string> arg)
        {
            GetFactoryPolicy(arg[0]);
        }

        /// <summary>
        /// Writes the server's factory policy as XML directly to path.
        /// </summary>
        private void GetFactoryPolicy(string path)
        {
            var desktopPolicy = serverCfg.GetFactoryPolicyContent();
            XmlUtils.XmlSerializeObject(desktopPolicy, path);
        }


        /// <summary>
        /// Passes arg[1] first and arg[0] second to the base AddPolicy overload. A null result
        /// means creation failed.
        /// </summary>
        private void AddPolicy(IList<string> arg)
        {
            var policyId = AddPolicy(arg[1], arg[0]);
            if (policyId != null)
            {
                Console.WriteLine(policyId);
            }
            else
            {
                CliConsole.LogError("Unable to create policy, see log for details");
            }
        }

        /// <summary>
        /// GetObjectBuffer reads the file given as the third argument. When it returns null,
        /// nothing is sent and nothing is printed. Otherwise the buffer is parsed as XML into a
        /// desktop policy that replaces the policy at the given id and version.
        /// </summary>
        private void UpdatePolicy(IList<string> arg)
        {
            var policyId = int.Parse(arg[0]);
            var policyVersion = ImageVersion.Parse(arg[1]);
            var buf = GetObjectBuffer(arg[2]);

            if (buf != null)
            {
                var stream = new MemoryStream(buf);
                var streamReader = new StreamReader(stream);
                var desktopPolicy = XmlUtils.XmlDeserializeObject<VdiDesktopPolicy>(streamReader);
                serverCfg.UpdatePolicy(new PolicyIdentifier(policyId, policyVersion), desktopPolicy);
            }
        }

        private void AddBIRules(IList<string> arg)
        {
            var path = arg[0];
            var name = arg[1];
            var birId = AddBIRules(name, path);
            if (birId != null)
            {
                Console.WriteLine(birId);
            }
            else
            {
                CliConsole.LogError("Unable to create base image rules, see log for details");
            }
        }

        private void SetDefaultBiRules(IList<string> arg)
        {
            var birId = BIRulesId.Parse(arg[0]);
            SetDefaultBiRules(birId);
        }

        /// <summary>
        /// Any exception from the base UpdateLicense is reported as an invalid-license warning and
        /// ends the command. A null result is reported as an error instead.
        /// </summary>
        private void UpdateLicense(IList<string> arg)
        {
            LicenseInfo license;
            try
            {
                license = UpdateLicense(arg[0]);
            }
            catch (Exception)
            {
                CliConsole.LogWarning("License '{0}' is invalid", arg[0]);
                return;
            }

            if (license != null)
            {
                Console.WriteLine("License updated successfully");
                PrintLicenseTime(license.Expiration);

                CliConsole.LogInfo("Number of CVDs licensed: {0}", license.CvdCount);
                CliConsole.LogInfo("License edition: {0}", license.Edition);
            }
            else
            {
                CliConsole.LogError("Unable to update license, see log for details");
            }
        }

        /// <summary>
        /// The same reporting as UpdateLicense, but the license comes from a serial through
        /// UpdateLicenseSerial.
        /// </summary>
        private void UpdateSerialLicense(IList<string> arg)
        {
            LicenseInfo license = null;
            try
            {
                license = serverCfg.UpdateLicenseSerial(arg[0]);
            }
            catch (Exception)
            {
                CliConsole.LogWarning("License '{0}' is invalid", arg[0]);
                return;
            }

            if (license != null)
            {
                Console.WriteLine("License updated successfully");
                PrintLicenseTime(license.Expiration);

                CliConsole.LogInfo("Number of CVDs licensed: {0}", license.CvdCount);
                CliConsole.LogInfo("License edition: {0}", license.Edition);
            }
            else
            {
                CliConsole.LogError("Unable to update license, see log for details");
            }
        }

        /// <summary>
        /// DateTime.MinValue means there is no valid license, and MaxValue means a perpetual one.
        /// Because MinValue is not MaxValue, the else branch still runs after the missing-license
        /// error, and PrintLicenseTime reports the license as expired on DateTime.MinValue. The CVD
        /// count is printed in every case.
        /// </summary>
        private void GetLicenseDetails(IList<string> arg)
        {
            var licenseInfo = serverCfg.GetLicenseInfo();

            if (licenseInfo.Expiration == DateTime.MinValue)
            {
                CliConsole.LogError("Server license missing or invalid.");
            }

            if (licenseInfo.Expiration == DateTime.MaxValue)
            {
                CliConsole.LogInfo("Perpetual license.");
            }
            else
            {
                PrintLicenseTime(licenseInfo.Expiration);
            }
            Console.WriteLine("Number of CVDs licensed: {0}", licenseInfo.CvdCount);
        }

        /// <summary>
        /// Compares the expiry with the local DateTime.Now. An expiry in the past is logged as
        /// expired, and a future one is printed as the date it will expire.
        /// </summary>
        private static void PrintLicenseTime(DateTime result)
        {
            if (DateTime.Now > result)
            {
                CliConsole.LogInfo("License EXPIRED on {0}", result);
            }
            else
            {
                Console.WriteLine("On {0} License will expire", result);
            }
        }

        private void AddStaticMinimalSet(IList<string> arg)
        {
            var added = AddStaticMinimalSet(arg[0]);
            if (added)
            {
                Console.WriteLine("Static Minimal Set added successfully");
            }
            else
            {
                CliConsole.LogError("Unable to create Static Minimal Set, see log for details");
            }
        }

        /// <summary>
        /// Treats the minimal set bytes as UTF-8 text. A null buffer from the server signals
        /// failure.
        /// </summary>
        private void PrintStaticMinimalSet(IList<string> arg)
        {
            var buf = serverCfg.GetStaticMinimalSetContent();
            if (buf != null)
            {
                Console.WriteLine("Static minimal set");
                Console.WriteLine("==================");
                Console.WriteLine(Encoding.UTF8.GetString(buf));
            }
            else
            {
                CliConsole.LogError("Unable to get static minimal set - see log for the details");
            }
        }

        /// <summary>
        /// Writes the raw minimal set bytes to path through a NasFileSystem built on the inherited
        /// threadPool. The using block disposes the file even if Write fails.
        /// </summary>
        private void GetStaticMinimalSet(IList<string> arg)
        {
            var path = arg[0];
            var buf = serverCfg.GetStaticMinimalSetContent();
            if (buf != null)
            {
                IFileSystem localFs = new NasFileSystem(threadPool);
                using (var file = localFs.CreateFile(
                            new FileProperties
                                {
                                    path = path,
                                    type = FileType.PlainData
                                }))
                {
                    file.Write(buf, 0, buf.Length);
                }

                Console.WriteLine("Static minimal set was saved to {0} ({1} bytes written)", path, buf.Length);
            }
            else
            {
                CliConsole.LogError("Unable to get static minimal set - see log for the details");
            }
        }

        private void RemoveStaticMinimalSet(IList<string> arg)
        {
            serverCfg.RemoveStaticMinimalSet();
            Console.WriteLine("Static minimal set removed");
        }

        private void AddDesktopInstaller(IList<string> arg)
        {
            var added = AddDesktopInstaller(arg[0]);
            if (added)
            {
                Console.WriteLine("Desktop Installer added successfully");
            }
            else
            {
                CliConsole.LogError("Unable to add Desktop Installer, see log for details");
            }
        }

        /// <summary>
        /// Fetches the installer bytes before writing, so a null result leaves no file touched.
        /// </summary>
        private void ExtractDesktopInstaller(IList<string> arg)
        {
            var path = arg[0];

            IFileSystem localFs = new NasFileSystem(threadPool);
            var installer = serverCfg.GetDesktopInstaller();
            if (installer != null)
            {
                WriteToFile(localFs, path, installer);
                Console.WriteLine("Desktop Installer extracted successfully");
            }
            else
            {
                CliConsole.LogError("Unable to extract Desktop Installer, see log for details");
            }
        }

        /// <summary>
        /// FileMode.Create replaces any file already at the path. All bytes are written and the
        /// file is closed, and the Dispose in the finally runs even when Write throws.
        /// </summary>
        private static void WriteToFile(IFileSystem fs, string path, byte[] content)
        {
            var file = fs.OpenFile(
                                 new FileProperties
                                     {
                                         path = path,
                                         type = FileType.PlainData
                                     }, FileMode.Create, FileAccess.Write);
            try
            {
                file.Write(content, 0, content.Length);
                file.Close();
            }
            finally
            {
                file.Dispose();
            }

        }

        private void AssignPolicy(IList<string> arg)
        {
            AssignPolicy(arg, false);
        }

        private void AssignPolicyToReference(IList<string> arg)
        {
            AssignPolicy(arg, true);
        }

        /// <summary>
        /// Three arguments mean cvdId, policyId and version, joined as 'id version' for parsing.
        /// Two mean the policy argument is parsed on its own. A parse error is reported and ends
        /// the command, and any failure of the assignment is reported with a fixed message. The
        /// success line repeats the typed policy argument, not the parsed identifier.
        /// </summary>
        private void AssignPolicy(IList<string> arg, bool isReference)
        {
            PolicyIdentifier policyId;
            try
            {
                policyId = arg.Count == 3 ? PolicyIdentifier.Parse(String.Format("{0} {1}", arg[1], arg[2])) : PolicyIdentifier.Parse(arg[1]);
            }
            catch (Exception)
            {
                CliConsole.LogError("Could not parse policy identifier");
                return;
            }

            var pvdIds = new List<PvdId> { PvdId.Parse(arg[0]) };

            try
            {
                if (isReference)
                {
                    serverCfg.AssignPolicyToReference(pvdIds, policyId);
                }
                else
                {
                    serverCfg.AssignPolicy(pvdIds, policyId);
                }
                Console.WriteLine("Assign policy {0} to CVD {1}", arg[1], arg[0]);
            }
            catch
            {
                CliConsole.LogError("Assign policy failed, see log for the details");
            }
        }

        /// <summary>
        /// Lists CVDs that are not archives, since AddArchiveFilter with false adds 'archive date
        /// equals null' to each page request.
        /// </summary>
        private void ListCvds(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextPvds(AddArchiveFilter(pageProperties, false)));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        private PageProperties AddArchiveFilter(PageProperties pageProperties, bool archivedOnly)
        {
            // The incoming filter is wrapped in a new And, so the archive clause is added
            // alongside it.
            var filterAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filterAndExpression;

            // A null archive date marks a CVD that is not an archive. When archivedOnly is
            // false, the filter keeps the rows where that field equals null.
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE, archivedOnly ? QueryFilterOperator.Neq : QueryFilterOperator.Eq, null));

            return pageProperties;
        }

        private void ListCvdHistory(IList<string> parameters)
        {
            var events = serverCfg.GetPvdHistory(PvdId.Parse(parameters[0]), true, false);
            foreach (var iCvdHistoryEventInfo in events)
            {
                Console.WriteLine(iCvdHistoryEventInfo);
            }
        }

        private void GetCvd(IList<string> arg)
        {
            var info = serverCfg.GetCvdInfo(PvdId.Parse(arg[0]));
            Console.WriteLine(info);
        }

        /// <summary>
        /// Looks up the CVD to get the ContainerId of its device, which is what ForceUpload takes.
        /// A null lookup is reported as not found.
        /// </summary>
        private void ForceUpload(IList<string> arg)
        {
            var info = serverCfg.GetCvdInfo(PvdId.Parse(arg[0]));

            if (info != null)
                serverCfg.ForceUpload(info.ContainerId);
            else
                CliConsole.LogError("cvdId {0} not found", PvdId.Parse(arg[0]));
        }

        private void GetReferenceCvd(IList<string> arg)
        {
            var info = serverCfg.GetReferenceCvdInfo(PvdId.Parse(arg[0]));
            Console.WriteLine(info);
        }

        /// <summary>
        /// Removes through either the reference or the normal call and looks only at the first info
        /// returned. A null there means the removal failed. Only the isReference false path is tied
        /// to a command.
        /// </summary>
        private void RemoveCvd(IList<string> arg, bool isReference)
        {
            var pvdId = PvdId.Parse(arg[0]);

            var infos = isReference ? serverCfg.RemoveReferencePvds(new List<PvdId> { pvdId }) : serverCfg.RemovePvds(new List<PvdId> { pvdId });
            var info = infos[0];
            if (info == null)
            {
                CliConsole.LogError("Failed to remove cvd {0}.", pvdId);
                return;
            }

            Console.WriteLine(info.ToString());
        }

        private void RemoveCvd(IList<string> arg)
        {
            RemoveCvd(arg, false);
        }

        /// <summary>
        /// Makes two calls: the first lists every collection to gather the ids, and the second
        /// fetches full details for those ids, which are then printed.
        /// </summary>
        private void ListCollections(IList<string> arg)
        {
            var everyColeection =
                serverCfg.ListAllCollections().Select(col => col.CollectionId).ToList();
            var collections =
                serverCfg.GetCollections(everyColeection.ToList<CollectionId>());

            foreach (var col in collections)
            {
                Console.WriteLine(col);
            }
        }

        /// <summary>
        /// Passes null as the third AddCollection argument and prints the new id.
        /// </summary>
        private void AddCollection(IList<string> arg)
        {
            var collectionId = serverCfg.AddCollection(arg[0], arg[1], null);
            Console.WriteLine(collectionId);
        }

        private void RemoveCvdFromCollection(IList<string> arg)
        {
            serverCfg.RemoveCvdsFromCollection(new CollectionId(int.Parse(arg[0])), new List<PvdId>
                                                                 {
                                                                     PvdId.Parse(arg[1])
                                                                 });
        }

        /// <summary>
        /// The boolean from RemoveCollection chooses between the success line and the error.
        /// </summary>
        private void RemoveCollection(IList<string> arg)
        {
            if (serverCfg.RemoveCollection(new CollectionId(int.Parse(arg[0]))))
            {
                Console.WriteLine("Collection {0} Removed.", int.Parse(arg[0]));
            }
            else
            {
                CliConsole.LogError("Failed to remove collection {0}.", int.Parse(arg[0]));
            }
        }

        private void AddCvdToCollection(IList<string> arg)
        {
            serverCfg.AddCvdsToCollection(new CollectionId(int.Parse(arg[0])), new List<PvdId> { PvdId.Parse(arg[1]) });
        }

        /// <summary>
        /// Closes the connection and ends the process with exit code 0, so this handler never
        /// returns.
        /// </summary>
        private void Exit(IList<string> parameters)
        {
            SafeCloseConnection();
            Environment.Exit(0);
        }

        /// <summary>
        /// Reads an optional mode word and a substring. 'dev' adds dev-only commands. 'contains'
        /// and 'suffix' switch matching to anywhere in the name or to its end. Any other first word
        /// is itself the prefix to match. Examples: 'help get' lists commands starting with get,
        /// 'help contains cvd' lists those containing cvd, and 'help dev get' lists both dev and
        /// normal commands starting with get.
        /// </summary>
        private void PrintHelp(IList<string> arg)
        {
            var showDevOnly = false;
            var isSubstrSearch = true;
            var isContains = false;
            var isSuffix = false;

            string substr = null;
            if (arg.Count > 0)
            {
                if (arg[0].Equals("dev", StringComparison.OrdinalIgnoreCase))
                {
                    showDevOnly = true;
                }
                else if (arg[0].Equals("contains", StringComparison.OrdinalIgnoreCase))
                {
                    isContains = true;
                }
                else if (arg[0].Equals("suffix", StringComparison.OrdinalIgnoreCase))
                {
                    isSuffix = true;
                }
                else
                {
                    substr = arg[0];
                }
                // Prefix matching stays on unless contains or suffix was chosen, which includes
                // the case after 'dev'.
                isSubstrSearch = !isContains && !isSuffix;

                // A second argument replaces whatever the first one set as the substring, so 'help
                // get cvd' matches on the prefix cvd.
                if (arg.Count > 1)
                {
                    substr = arg[1];
                }
            }

            Console.WriteLine("Available commands:");
            var helpCount = 0;
            foreach (var kvp in operationMap)
            {
                var command = kvp.Key;
                var info = kvp.Value;

                if (IncludedInHelp(substr, command, isContains, isSuffix, isSubstrSearch))
                {
                    if (!info.DevOnly || showDevOnly)
                    {
                        PrintHelpForSingleEntry(command, info);
                        // A blank line after every fifth printed entry groups the output.
                        if ((helpCount += 1) % 5 == 0)
                            Console.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// A null substring matches every command. Otherwise both strings are lowercased with the
        /// invariant culture. Only one test can apply, because the caller sets prefix only when
        /// contains and suffix are both false.
        /// </summary>
        private static bool IncludedInHelp(string substr, string command, bool contains, bool suffix, bool prefix)
        {
            if (substr == null)
                return true;

            substr = substr.ToLowerInvariant();
            command = command.ToLowerInvariant();
            if (prefix && command.StartsWith(substr))
                return true;

            if (contains && command.Contains(substr))
                return true;

            return suffix && command.EndsWith(substr);
        }

        /// <summary>
        /// Formats one usage line: three spaces, the name, each required name in angle brackets,
        /// each optional name in square brackets, then '- ' and the description. Example: '
        /// getLayer &lt;id&gt; &lt;version&gt; - get details for specific layer'.
        /// </summary>
        private static void PrintHelpForSingleEntry(string command, OperationInfo info)
        {
            var output = new StringBuilder("   ");
            output.Append(command).Append(" ");

            for (var i = 0; i < info.ParamNames.Length; i++)
            {
                output.Append('<').Append(info.ParamNames[i]).Append('>').Append(' ');
            }

            if (info.OptionalParams != null)
            {
                for (var i = 0; i < info.OptionalParams.Length; i++)
                {
                    output.Append('[').Append(info.OptionalParams[i]).Append(']').Append(' ');
                }
            }
            output.Append("- ").Append(info.Description);
            Console.WriteLine(output);
        }

        /// <summary>
        /// Only the CVD id and the version are parsed inside the try. The name is the second
        /// argument as typed, assigned to name inside the call. Null is passed for the second,
        /// fourth and last arguments, and the returned task, if there is one, is printed.
        /// </summary>
        private void CaptureLayer(IList<string> arg, LayerType layerType)
        {
            string name;
            PvdId pvdId;
            ImageVersion version;
            try
            {
                pvdId = PvdId.Parse(arg[0]);
                version = ImageVersion.Parse(arg[2]);
            }
            catch (Exception)
            {
                CliConsole.LogError("Could not parse arguments");
                return;
            }

            var task =
                serverCfg.CaptureLayer(pvdId, null,
                                               name = arg[1], null, version,
                                               layerType, null);
            if (task != null)
                Console.WriteLine(task);
        }

        /// <summary>
        /// Builds the identifier from the id and version and prints the server's result as it is.
        /// </summary>
        private void GetBI(IList<string> arg)
        {
            var biinfo = serverCfg.GetBaseImage(new ImageIdentifier()
            {
                ID = int.Parse(arg[0])
            , Version = ImageVersion.Parse(arg[1])
            });
            Console.WriteLine(biinfo);
        }

        private void GetBIByName(IList<string> arg)
        {
            var biinfo = serverCfg.GetBaseImage(arg[0], ImageVersion.Parse(arg[1]));
            Console.WriteLine(biinfo);
        }

        /// <summary>
        /// bool.Parse on downloadOnly accepts 'true' or 'false' in any letter case. The log line
        /// points to the task id returned by AssignBi.
        /// </summary>
        private void AssignBI(IList<string> arg)
        {
            var task = serverCfg.AssignBi(new List<PvdId> { PvdId.Parse(arg[0]) }, null, new ImageIdentifier()
            {
                ID = int.Parse(arg[1])
            , Version = ImageVersion.Parse(arg[2])
            }, bool.Parse(arg[3]));
            CliConsole.LogInfo("BI assignment done, see task {0} for status", task.TaskId);
        }
        
        /// <summary>
        /// The first argument is one quoted token of space-separated assignment ids, each parsed
        /// with long.Parse. The ids of all resulting tasks are joined with commas.
        /// </summary>
        private void ApplyLayerDownloadAssignments(IList<string> arg)
        {
            var taskIds = serverCfg.ApplyLayerDownloadAssignment(SplitByWhitespace(arg[0]).Select(x => long.Parse(x)).ToList(), bool.Parse(arg[1]));
            CliConsole.LogInfo("Apply layer download assignments, see tasks {0} for status", string.Join(",", taskIds.Select(x=>x.TaskId.ToString()).ToArray()));
        }
        
        private void ApplyLayerDownloadTask(IList<string> arg)
        {
            var taskInfo = serverCfg.ApplyLayerDownloadTask(TaskId.Parse(arg[0]), bool.Parse(arg[1]));
            CliConsole.LogInfo("Apply layer download task, see tasks {0} for status", string.Join(",", new object[] { taskInfo.TaskId }));
        }

        /// <summary>
        /// Parses the quoted pair list in the second argument and removes nothing.
        /// </summary>
        private void AddAppLayers(IList<string> arg)
        {
            var cvdid = PvdId.Parse(arg[0]);
            var addedAppLayers = SplitByWhitespace(arg[1]);
            var added = GetImageIdentifies(addedAppLayers);

            var removed = new ImageIdentifier[0];

            var downloadOnly = bool.Parse(arg[2]);
            ModifyAppLayers(cvdid, added, removed, downloadOnly);
        }

        /// <summary>
        /// Every token after cvdId is taken as alternating id and version. ModifyAppLayers gets its
        /// default downloadOnly value of false.
        /// </summary>
        private void RemoveAppLayers(IList<string> arg)
        {
            var cvdid = PvdId.Parse(arg[0]);

            var addedAppLayers = new ImageIdentifier[0];
            var removed = GetImageIdentifies(arg.Skip(1).ToList());

            ModifyAppLayers(cvdid, addedAppLayers, removed);
        }

        private void ChangeAppLayers(IList<string> arg)
        {
            var cvdid = PvdId.Parse(arg[0]);
            
            var addedAppLayers = SplitByWhitespace(arg[1]);
            var removedAppLayers = SplitByWhitespace(arg[2]);
            var downloadOnly = bool.Parse(arg[3]);

            var added = GetImageIdentifies(addedAppLayers);
            var removed = GetImageIdentifies(removedAppLayers);

            ModifyAppLayers(cvdid, added, removed, downloadOnly);
        }


        /// <summary>
        /// Reads tokens in pairs: even positions are integer ids and odd positions are versions.
        /// '12 1.0 15 2.3' yields (12, 1.0) and (15, 2.3). An odd number of tokens makes arg[i + 1]
        /// run past the end and throw.
        /// </summary>
        private static IList<ImageIdentifier> GetImageIdentifies(IList<string> arg)
        {
            var added = new List<ImageIdentifier>();
            for (var i = 0; i < arg.Count; i += 2)
            {
                var id = int.Parse(arg[i]);
                var version = ImageVersion.Parse(arg[i + 1]);
                added.Add(new ImageIdentifier(id, version));
            }
            return added;
        }

        /// <summary>
        /// String.Split with no arguments splits on every whitespace character and keeps empty
        /// entries. Two spaces in a row therefore produce an empty token, which int.Parse rejects.
        /// </summary>
        private static string[] SplitByWhitespace(string str)
        {
            return str.Split();
        }

        /// <summary>
        /// Sends one CVD with the added and removed layers and an empty second list. The message
        /// says 'removal' only when nothing was added and something was removed. Otherwise it says
        /// 'assignment', even when both lists are empty.
        /// </summary>
        private void ModifyAppLayers(PvdId pvdId, IList<ImageIdentifier> added, IList<ImageIdentifier> removed, bool downloadOnly = false)
        {
            var task = serverCfg.UpdateAppLayers(new List<PvdId> { pvdId }, new List<PvdId>(), added, removed, downloadOnly);
            var modificationString = added.Any() || !removed.Any() ? "assignment" : "removal";
            CliConsole.LogInfo(String.Format("App layer(s) {0} done, see task {1} for status", modificationString, task.TaskId));
        }

        /// <summary>
        /// Logs every layer of any type, across all pages.
        /// </summary>
        private void ListBi(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextBIs(pageProperties));
            foreach (var result in results)
            {
                CliConsole.LogInfo(result.ToString());
            }
        }

        /// <summary>
        /// Fetches all layers and keeps only the app layers on the client side.
        /// </summary>
        private void ListAppLayers(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextBIs(pageProperties));
            foreach (var result in results)
            {
                if (result.LayerType == LayerType.App)
                {
                    CliConsole.LogInfo(result.ToString());
                }
            }
        }

        /// <summary>
        /// Only FaultException&lt;ManagementServerFaultCode&gt; is caught here and turned into a
        /// failure message. Any other error goes to InnerExcuteOperation.
        /// </summary>
        private void RemoveBi(IList<string> arg)
        {
            var image = new ImageIdentifier
            {
                ID = int.Parse(arg[0]),
                Version = ImageVersion.Parse(arg[1])
            };

            try
            {
                serverCfg.RemoveBaseImageVersion(new List<ImageIdentifier> { image });
                CliConsole.LogInfo("Version {0} of BI {1} removed successfully", ImageVersion.Parse(arg[1]), int.Parse(arg[0]));
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                CliConsole.LogError("Failed to remove version {0} of BI {1}, see log for the details", ImageVersion.Parse(arg[1]), int.Parse(arg[0]));
            }
        }

        private void AssignDeviceToNewCvd(IList<string> arg)
        {
            AssignDeviceToNewCvd(arg, false);
        }

        private void AssignDeviceToNewReferenceCvd(IList<string> arg)
        {
            AssignDeviceToNewCvd(arg, true);
        }

        /// <summary>
        /// The policy starts with a null version and the base layer with
        /// ImageIdentifier.InvalidImageIdentifier, and each is replaced only when its optional
        /// arguments are present. Normal and reference assignments differ only in the call made.
        /// Both pass -1 in the slot where the manual-volume variant passes the chosen volume id.
        /// </summary>
        private void AssignDeviceToNewCvd(IList<string> arg, bool isReference)
        {
            var containerId = ContainerId.Parse(arg[0]);
            var policyId = int.Parse(arg[1]);
            var policy = new PolicyIdentifier(policyId, null);
            var bi = ImageIdentifier.InvalidImageIdentifier;
            IList<ImageIdentifier> layers = new List<ImageIdentifier>();

            try
            {
                ParseAssignDeviceToNewCvdArgs(arg, policyId, ref policy, ref bi, ref layers, false);
            }
            catch (Exception)
            {
                CliConsole.LogError("Could not parse arguments");
                return;
            }
            if (isReference)
            {
                serverCfg.AssignContainerToNewReferenceCvd(new List<ContainerId> {containerId}, policy, bi, layers, -1);
                return;
            }
            serverCfg.AssignContainerToNewCvd(new List<ContainerId>{ containerId }, policy, bi, layers, -1);
        }

        /// <summary>
        /// The same as AssignDeviceToNewCvd, except that the volume id parsed from the second
        /// argument replaces -1. There is no reference variant.
        /// </summary>
        private void AssignDeviceToNewCvdManualVolume(IList<string> arg)
        {
            var containerId = ContainerId.Parse(arg[0]);
            var volumeId = int.Parse(arg[1]);
            var policyId = int.Parse(arg[2]);
            var policy = new PolicyIdentifier(policyId, null);
            var bi = ImageIdentifier.InvalidImageIdentifier;
            IList<ImageIdentifier> layers = new List<ImageIdentifier>();

            try
            {
                ParseAssignDeviceToNewCvdArgs(arg, policyId, ref policy, ref bi, ref layers, true);
            }
            catch (Exception)
            {
                CliConsole.LogError("Could not parse arguments");
                return;
            }

            serverCfg.AssignContainerToNewCvd(new List<ContainerId>{ containerId }, policy, bi, layers, volumeId);
        }

        /// <summary>
        /// Reads the optional arguments by position. start is 2, or 3 when a volume id sits at
        /// position 1. Position start holds the policy version, start+1 and start+2 the base layer
        /// id and version, and each later pair one extra layer. Example without a volume: '7 3 1.0
        /// 5 2.0 9 1.1' gives policy (3, 1.0), base layer (5, 2.0) and layers [(9, 1.1)]. A pair
        /// with no partner throws, and the callers report that as a parse error.
        /// </summary>
        private static void ParseAssignDeviceToNewCvdArgs(IList<string> arg, int policyId, 
            ref PolicyIdentifier policy, ref ImageIdentifier bi,
            ref IList<ImageIdentifier> layers, bool manualVolumePick)
        {
            var addOnForManualInput = 2;
            if (manualVolumePick)
            {
                addOnForManualInput = 3;
            }

            for (var i = addOnForManualInput; i < arg.Count; )
            {
                if (i == addOnForManualInput)
                {
                    var policyVersion = ImageVersion.Parse(arg[i]);
                    policy = new PolicyIdentifier(policyId, policyVersion);
                    i++;
                }
                else if (i == addOnForManualInput + 1)
                {
                    var imageId = int.Parse(arg[i]);
                    var imageVersion = ImageVersion.Parse(arg[i + 1]);

                    bi = new ImageIdentifier(imageId, imageVersion);
                    i += 2;
                }
                else
                {
                    var imageId = int.Parse(arg[i]);
                    var imageVersion = ImageVersion.Parse(arg[i + 1]);

                    layers.Add(new ImageIdentifier(imageId, imageVersion));
                    i += 2;
                }
            }
        }

        /// <summary>
        /// The base layer is optional. With more than two arguments, positions 2 and 3 give its id
        /// and version, and otherwise null is sent. Both trailing booleans are false here, while
        /// the user-data-only variant passes true for the first.
        /// </summary>
        private void AssignDeviceToExistingCvd(IList<string> arg)
        {
            var containerId = ContainerId.Parse(arg[0]);
            var pvdId = PvdId.Parse(arg[1]);
            var bi = arg.Count > 2 ? new ImageIdentifier
                                         {
                                             ID = int.Parse(arg[2])
                                         ,  Version = ImageVersion.Parse(arg[3])
                                         } : null;
            var taskInfo = serverCfg.AssignContainerToAnExistingCvd(containerId, pvdId, bi, new ImageIdentifier[0] { }, new ImageIdentifier[0] { }, null, false, false);
            if (taskInfo != null)
                Console.WriteLine(taskInfo);
            else
                CliConsole.LogError("Error assigning device {0} to cvd {1}. Please see server log for details.", containerId, pvdId);
        }

        /// <summary>
        /// Migrates one CVD, using the domain info from ReadMigrateParams. DoMigrate names the CVD
        /// id if the migration fails.
        /// </summary>
        private void Migrate(IList<string> arg)
        {
            PvdId pvdId = PvdId.Parse(arg[0]);
            bool downloadOnly;
            DomainInfo domainInfo;
            var imageIdentifier = ReadMigrateParams(arg, out downloadOnly, out domainInfo);

            var cvdIdDomainInfoPairs = new List<CvdIdDomainInfoPair>
                                                  {
                                                      new CvdIdDomainInfoPair
                                                          {
                                                              DomainInfo = domainInfo,
                                                              PvdId = pvdId
                                                          }
                                                  };
            DoMigrate(cvdIdDomainInfoPairs, imageIdentifier, downloadOnly, pvdId, null, domainInfo);
        }

        /// <summary>
        /// Migrates every CVD in a named collection, all sharing one DomainInfo object. An unknown
        /// name has already been logged and ends the command. Every page of the collection is read
        /// before the single Migrate call.
        /// </summary>
        private void MigrateCollection(IList<string> arg)
        {
            DomainInfo domainInfo;
            string collectionName = arg[0];
            CollectionId collectionId = GetCollectionIdByName(collectionName);
            if (collectionId == null)
            {
                return;
            }
            bool downloadOnly;
            ImageIdentifier imageIdentifier =
                ReadMigrateParams(arg, out downloadOnly, out domainInfo);
            var managementCvdInfos = GetManagementCvdInfos(collectionId);

            var cvdIdDomainInfoPairs =
                managementCvdInfos.Select(
                    managementCvdInfo =>
                    new CvdIdDomainInfoPair {DomainInfo = domainInfo, PvdId = managementCvdInfo.PvdId}).ToList();
            DoMigrate(cvdIdDomainInfoPairs, imageIdentifier, downloadOnly, null, collectionName, domainInfo);
        }

        /// <summary>
        /// The failure message uses pvdId when it is set and collectionName otherwise. A null task
        /// signals failure. The message lists the user but not the password.
        /// </summary>
        private void DoMigrate(IList<CvdIdDomainInfoPair> cvdIdDomainInfoPairs, ImageIdentifier imageIdentifier, bool downloadOnly, PvdId pvdId, string collectionName, DomainInfo domainInfo)
        {
            var taskInfo = serverCfg.Migrate(cvdIdDomainInfoPairs, new List<PvdId> { }, imageIdentifier, new List<ImageIdentifier> { }, downloadOnly);
            if (taskInfo != null)
                Console.WriteLine(taskInfo);
            else
                CliConsole.LogError("Error migrating CVD {0} . Command parameters: ImageID={1} , ImageVersion={2} , downloadOnly={3} , MachineName={4} , DomainName={5} , DomainMember={6} , OU={7} , User={8} . Please see server log for details."
                    , pvdId != null ? pvdId.ToString() : collectionName, imageIdentifier.ID, imageIdentifier.Version, downloadOnly
                    , domainInfo.MachineName, domainInfo.DomainName, domainInfo.DomainMember, domainInfo.OU, domainInfo.User);
        }

        /// <summary>
        /// Argument 0 belongs to the caller. Positions 1 to 6 give the base layer id, its version,
        /// downloadOnly, machine name, domain name and OU. With more than seven arguments, the user
        /// and password at positions 7 and 8 are scrambled. Otherwise both are read from the config
        /// params jdau and jdap.
        /// </summary>
        private ImageIdentifier ReadMigrateParams(IList<string> arg, out bool downloadOnly, out DomainInfo domainInfo)
        {
            //Prepare parameters
            var imageIdentifier = new ImageIdentifier
            {
                ID = int.Parse(arg[1]),
                Version = ImageVersion.Parse(arg[2])
            };
            downloadOnly = bool.Parse(arg[3]);
            domainInfo = new DomainInfo
                             {
                                 MachineName = arg[4],
                                 DomainName = arg[5],
                                 DomainMember = true,
                                 OU = arg[6]
                             };

            if (arg.Count > 7)
            {
                var scrambler = new Scrambler();
                domainInfo.User = scrambler.Scramble(arg[7]);
                domainInfo.Password = scrambler.Scramble(arg[8]);
            }
            else
            {
                domainInfo.User = serverCfg.GetConfigParam("jdau");
                domainInfo.Password = serverCfg.GetConfigParam("jdap");
            }
            return imageIdentifier;
        }

        /// <summary>
        /// Parsing and the server call share one try, so any failure, not only a parse error,
        /// prints 'Error parsing provisioning parameters.'
        /// </summary>
        private void Provisioning(IList<string> arg)
        {
            try
            {
                
                var containerId = new ContainerId
                                      {
                                          Id = long.Parse(arg[0])
                                      };

                var policyId = new PolicyIdentifier
                                   {
                                       ID = int.Parse(arg[1]),
                                       Version = ImageVersion.Parse(arg[2])
                                   };

                var biIdentifier = new ImageIdentifier
                                       {
                                           ID = int.Parse(arg[3]),
                                           Version = ImageVersion.Parse(arg[4])
                                       };

                var domainInfo = new DomainInfo
                                     {
                                         MachineName = arg[5],
                                         DomainName = arg[6],
                                         DomainMember = true,
                                         OU = arg[7]
                                     };
                bool downloadOnly = bool.Parse(arg[8]);
                // Credentials come from the command line only when both are present, meaning more
                // than ten arguments. With exactly ten, the lone user is ignored and the config
                // values are used.
                if (arg.Count > 10)
                {
                    var scrambler = new Scrambler();
                    domainInfo.User = scrambler.Scramble(arg[9]);
                    domainInfo.Password = scrambler.Scramble(arg[10]);
                }
                else
                {
                    domainInfo.User = serverCfg.GetConfigParam("jdau");
                    domainInfo.Password = serverCfg.GetConfigParam("jdap");
                }

                var layers = new List<ImageIdentifier>();
                // App layers start at position 11 and are read in id/version pairs. For example,
                // 13 arguments give one layer from positions 11 and 12.
                if (arg.Count > 11)
                {
                    for (int i = 11; i < arg.Count; i += 2)
                    {
                        var imageId = int.Parse(arg[i]);
                        var imageVersion = ImageVersion.Parse(arg[i + 1]);
                        layers.Add(new ImageIdentifier(imageId, imageVersion));
                    }
                }

                var taskInfo = serverCfg.BaseWithAppLayersProvisioning(new List<ContainerId>{ containerId },
                    new List<ContainerId>(), biIdentifier, layers, policyId, domainInfo, -1, downloadOnly);
                if (taskInfo != null)
                    Console.WriteLine(taskInfo);
                else
                    CliConsole.LogError("Error provisioning device {0} . Command parameters: ImageID={1} , ImageVersion={2} , MachineName={3} , DomainName={4} , DomainMember={5} , OU={6} , User={7} . Please see server log for details."
                        , containerId.Id, biIdentifier.ID, biIdentifier.Version, domainInfo.MachineName, domainInfo.DomainName, domainInfo.DomainMember, domainInfo.OU, domainInfo.User);
            }
            catch (Exception)
            {
                CliConsole.LogError("Error parsing provisioning parameters.");
            }
        }

        /// <summary>
        /// Domain fields are read only when there are more than three arguments. With exactly
        /// three, DomainInfo keeps its default values. Credentials follow the same rule as
        /// ReadMigrateParams, but at positions 6 and 7.
        /// </summary>
        private void Revert(IList<string> arg)
        {
            var pvdId = PvdId.Parse(arg[0]);
            var machineVersion = ImageVersion.Parse(arg[1]);
            var systemOnly = bool.Parse(arg[2]);
            var domainInfo = new DomainInfo();
            if (arg.Count > 3)
            {
                domainInfo = new DomainInfo
                                 {
                                     MachineName = arg[3],
                                     DomainName = arg[4],
                                     DomainMember = true,
                                     OU = arg[5]
                                 };
            }
            if (arg.Count > 6)
            {
                var scrambler = new Scrambler();
                domainInfo.User = scrambler.Scramble(arg[6]);
                domainInfo.Password = scrambler.Scramble(arg[7]);
            }
            else
            {
                domainInfo.User = serverCfg.GetConfigParam("jdau");
                domainInfo.Password = serverCfg.GetConfigParam("jdap");
            }

            //Server will find the correct archive version
            var machineArchive = GetExtendedArchiveInfo(pvdId, machineVersion);

            //always revert in client rollback mode
            //if this flag is remove from agent, the operation defaults to anchor version
            //  causing erroneous behaviours during encrypted recovery
            var isClientInitiatedEncryptedReverterType = true;  
            var revertTask = serverCfg.RevertCvd(pvdId, machineArchive, domainInfo, systemOnly, isClientInitiatedEncryptedReverterType);
            if (revertTask != null)
                Console.WriteLine(revertTask);
            else
                CliConsole.LogError("Error reverting CVD {0}. Command parameters: machineVersion={1} , systemOnly={2} , MachineName={3} , DomainName={4} , DomainMember={5} , OU={6} , User={7} . Please see server log for details."
                    , pvdId, machineVersion, systemOnly, domainInfo.MachineName, domainInfo.DomainName, domainInfo.DomainMember, domainInfo.OU, domainInfo.User);
        }

        /// <summary>
        /// Throws a FaultException when the CVD is found but has no device, so InnerExcuteOperation
        /// logs its detail and rethrows it. A CVD the lookup does not find still goes on to
        /// ArchiveCvd.
        /// </summary>
        private void Archive(IList<string> arg)
        {
            var pvdId = PvdId.Parse(arg[0]);

            var pvdIds = new List<PvdId> { pvdId };
            var info = serverCfg.GetCvdInfo(pvdId);
            if (info != null && info.ContainerId == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                    ServerEventMajorCode.GENERAL_ERROR, ServerEventMinorCode.NO_DEVICE, pvdId.Id.ToString()));
            }
            var archiveTask = serverCfg.ArchiveCvd(pvdIds);
            if (archiveTask != null)
                Console.WriteLine(archiveTask);
            else
                CliConsole.LogError("Error archiving CVD {0}.", pvdId);
        }

        /// <summary>
        /// Runs the same contains search over assigned devices and then over pending ones, paging
        /// through each.
        /// </summary>
        private void QuickSearch(IList<string> arg)
        {
            var contaierTypes = new List<ContainerType> { ContainerType.Assigned, ContainerType.Pending };

            foreach (var containerType in contaierTypes)
            {
                // Copied to a local so the lambda, which runs lazily while the inner loop
                // enumerates, always sees this iteration's type.
                var currentContainerType = containerType;
                foreach (var result in IterateOverPages(PagePropDeviceSearch => serverCfg.NextContainers(currentContainerType, AddQuickSearchSortAndFilter
                    (PagePropDeviceSearch, arg[0]))))
                {
                    Console.WriteLine(result.ToString());
                }
            }
        }

        /// <summary>
        /// Replaces any incoming filter with an Or of four 'contains' clauses. A device matches if
        /// the term appears in its machine name, AGN, AD domain name or user name. Results are
        /// sorted by device id.
        /// </summary>
        private PageProperties AddQuickSearchSortAndFilter(PageProperties pageProperties, string searchTerm)
        {
            //configure query pareameters
            pageProperties.Filter = FilterExpressions.Or(
                    new FilterDescription(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Contains, searchTerm),
                    new FilterDescription(ElementProperties.CONTAINER_AGN, QueryFilterOperator.Contains, searchTerm),
                    new FilterDescription(ElementProperties.CONTAINER_AD_DOMAIN_NAME, QueryFilterOperator.Contains, searchTerm),
                    new FilterDescription(ElementProperties.CONTAINER_USERNAME, QueryFilterOperator.Contains, searchTerm));
            pageProperties.SortDescription = new SortDescription(ElementProperties.CONTAINER_ID, ElementsOrder.ASCENDING);
            return pageProperties;
        }

        /// <summary>
        /// Serializes the characteristics to XML at path. A null result is logged and no file is
        /// written.
        /// </summary>
        private void GetDeviceCharacteristics(IList<string> arg)
        {
            var deviceID = new ContainerId(Convert.ToInt64(arg[0]));
            var path = arg[1];

            var deviceCharacteristics = serverCfg.GetContainerCharacteristics(deviceID);
            if (deviceCharacteristics != null)
            {
                XmlUtils.XmlSerializeObject(deviceCharacteristics, path);
            }
            else
            {
                CliConsole.LogError("Error extracting device Characteristics for device {0}", deviceID.Id);
            }
        }

        /// <summary>
        /// Prints a device id only when exactly one device of the current type has that machine
        /// name, trying assigned devices before pending ones. Zero or several matches print
        /// nothing.
        /// </summary>
        private void GetDeviceId(IList<string> arg)
        {
            var contaierTypes = new List<ContainerType> { ContainerType.Assigned, ContainerType.Pending };

            foreach (var containerType in contaierTypes)
            {
                var pageProperties = CreatePagePropertiesForGetDeviceId(arg[0]);
                var queryPage = serverCfg.NextContainers(containerType, pageProperties);
                if (queryPage.Elements.Count == 1)
                {
                    Console.WriteLine(queryPage.Elements[0].ContainerId);
                    return;
                }
            }
        }

        /// <summary>
        /// PageSize is left at its default, and the filter matches the machine name exactly.
        /// </summary>
        private PageProperties CreatePagePropertiesForGetDeviceId(string machineName)
        {
            return new PageProperties
                {
                    Filter = FilterExpressions.Or(
                        new FilterDescription(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Eq,
                                              machineName)),
                    SortDescription = new SortDescription(ElementProperties.CONTAINER_ID, ElementsOrder.ASCENDING)
                };
        }

        /// <summary>
        /// Searches CVDs that are not archives for an exact name match and prints the id only when
        /// exactly one comes back.
        /// </summary>
        private void GetCvdIdByMachineName(IList<string> arg)
        {
            var pageProperties = new PageProperties
            {
                Filter = FilterExpressions.Or(
                    new FilterDescription(ElementProperties.CVD_NAME, QueryFilterOperator.Eq,
                                          arg[0])),
                SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING)
            };
            
            var queryPage = serverCfg.NextPvds(AddArchiveFilter(pageProperties, false));
            if (queryPage.Elements.Count == 1)
            {
                Console.WriteLine(queryPage.Elements[0].PvdId);
            }
        }

        /// <summary>
        /// Returns the first archive whose machine version equals the requested one. When none
        /// matches, it prints a message and returns null.
        /// </summary>
        private ExtendedArchiveInfo GetExtendedArchiveInfo(PvdId pvdId, ImageVersion machineVersion)
        {
            foreach (var info in serverCfg.GetCvdArchives(pvdId))
            {
                if (info.MachineVersion == machineVersion)
                {
                    return info;
                }
            }
            Console.WriteLine("Machine version {0} was not found for {1}", machineVersion, pvdId);
            return null;
        }

        /// <summary>
        /// Makes the same call as AssignDeviceToExistingCvd, with no base layer and the first
        /// trailing boolean set to true.
        /// </summary>
        private void AssignDeviceToExistingCvdUOnly(IList<string> arg)
        {
            var containerId = ContainerId.Parse(arg[0]);
            var pvdId = PvdId.Parse(arg[1]);
            var taskInfo = serverCfg.AssignContainerToAnExistingCvd(containerId, pvdId, null, new ImageIdentifier[0] { }, new ImageIdentifier[0] { }, null, true, false);
            if (taskInfo != null)
                Console.WriteLine(taskInfo);
            else
                CliConsole.LogError("Error assigning device {0}. Please see server log for details.", containerId);
        }

        /// <summary>
        /// Any failure of the rejection is reported as the device being not found or already
        /// assigned.
        /// </summary>
        private void RejectDevice(IList<string> arg)
        {
            var containerId = ContainerId.Parse(arg[0]);

            try
            {
                serverCfg.RejectContainers(new List<ContainerId> { containerId });
                Console.WriteLine("Device {0} rejected", containerId);
            }
            catch
            {
                CliConsole.LogError("Device {0} not found or already assigned", containerId);
            }
        }

        /// <summary>
        /// Confirms the restore for one device, passing false for both booleans.
        /// </summary>
        private void ConfirmRestore(IList<string> arg)
        {
            serverCfg.ConfirmRestore(ContainerId.Parse(arg[0]), false, false);
        }

        private void ListRejectedDevices(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextContainers(ContainerType.Rejected, pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        private void ListPendingDevices(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextContainers(ContainerType.Pending, pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        /// <summary>
        /// Lists ContainerType.Valid devices. The neighbouring list handlers differ only in the
        /// type they pass.
        /// </summary>
        private void ListDevices(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextContainers(ContainerType.Valid, pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        private void ListAssignedDevices(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextContainers(ContainerType.Assigned, pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        private void ListTasks(IList<string> parameters)
        {
            var results = IterateOverPages(pageProperties => serverCfg.NextTasks(pageProperties));
            foreach (var result in results)
            {
                Console.WriteLine(result);
            }
        }

        private void GetDevice(IList<string> arg)
        {
            var info = serverCfg.GetContainerInfo(ContainerId.Parse(arg[0]));
            Console.WriteLine(info);
        }

        /// <summary>
        /// Any failure of RemoveContainers is caught and reported as an id that was not found.
        /// </summary>
        private void RemoveDevice(IList<string> arg)
        {
            var containerId = ContainerId.Parse(arg[0]);

            try
            {
                serverCfg.RemoveContainers(new List<ContainerId> { containerId });
                Console.WriteLine("Device {0} removed", containerId);
            }
            catch
            {
                CliConsole.LogError("Failed to rejected device {0} - given id was not found", containerId);
            }
        }

        /// <summary>
        /// Checks that the file exists, then round-trips its XML through DoNotFailUploadCharter.
        /// Only content that deserializes is stored, re-serialized, as the doNotFailUploadRules
        /// config parameter through SetConfigParam.
        /// </summary>
        private void SetDoNotFailUploadRules(IList<string> arg)
        {
            var rulesFileName = arg[0];
            if (!File.Exists(rulesFileName))
            {
                CliConsole.LogError("Rules file not found in path: {0} ", rulesFileName);
                return;
            }
            string rulesXml;
            using (var rulesReader = new StreamReader(rulesFileName))
            {
                rulesXml = rulesReader.ReadToEnd();
            }
            try
            {
                var rules = XmlUtils.XmlDeserializeFromString<DoNotFailUploadCharter>(rulesXml);
                var rulesString = XmlUtils.XmlSerializeObjectToString(rules);
                SetConfigParam(new List<string>
                                           {
                                              "doNotFailUploadRules", rulesString
                                           });
            }
            catch (Exception e)
            {
                CliConsole.LogError("Unable to deserialize rules from file. Error: {0}", e.Message);
            }
        }

        /// <summary>
        /// DateTime.Parse without an offset gives times that ToUniversalTime treats as local. Both
        /// forms are printed so the user can check the conversion sent to the server.
        /// </summary>
        private void GetTimelineForCvd(IList<string> arg)
        {
            var startTime = DateTime.Parse(arg[1]);
            var endTime = DateTime.Parse(arg[2]);
            Console.WriteLine("Start time: {0}, UTC: {1}", startTime, startTime.ToUniversalTime());
            Console.WriteLine("End time: {0}, UTC: {1}", endTime, endTime.ToUniversalTime());
            var infos = serverCfg.GetTimelineForCvd(PvdId.Parse(arg[0]),
                                                    startTime.ToUniversalTime(), endTime.ToUniversalTime());
            foreach (var info in infos)
            {
                // A null EndTime prints as N/A.
                Console.WriteLine("Got timeline event: [{0}, {1}, {2}]", info.Type, info.StartTime, info.EndTime == null ? "N/A" : info.EndTime.ToString());
            }
        }

        /// <summary>
        /// Reads only the first page and prints only the first CVD on it, even when the user has
        /// several.
        /// </summary>
        private void GetUserCvds(IList<string> args)
        {
            var properites = new PageProperties
                                  {
                                      Filter =
                                          FilterExpressions.Or(new FilterDescription(
                                                                   ElementProperties.CVD_USERNAME,
                                                                   QueryFilterOperator.Eq, args[0])),
                                      SortDescription =
                                          new SortDescription(ElementProperties.CVD_ID,
                                                              ElementsOrder.ASCENDING)
                                  };

            var cvdPage = serverCfg.NextCvds(properites);

            Console.WriteLine("Got results:");
            if (cvdPage.Elements.Any())
            {
                Console.WriteLine("Cvd: {0}", cvdPage.Elements[0].Cvd);
                Console.WriteLine("Username: {0}", cvdPage.Elements[0].User.FullName);
                Console.WriteLine("Device-id: {0}", cvdPage.Elements[0].DeviceId);
            }
            else
            {
                Console.WriteLine("no cvd matched the query");
            }
        }

        /// <summary>
        /// Gives the same output as GetUserCvds, but filters on the CVD id parsed as a long.
        /// </summary>
        private void GetMatchingCvds(IList<string> args)
        {
            var properites = new PageProperties
            {
                Filter =
                    FilterExpressions.Or(new FilterDescription(
                                             ElementProperties.CVD_ID,
                                             QueryFilterOperator.Eq, long.Parse(args[0]))),
                SortDescription =
                    new SortDescription(ElementProperties.CVD_ID,
                                        ElementsOrder.ASCENDING)
            };

            var cvdPage = serverCfg.NextCvds(properites);

            Console.WriteLine("Got results:");
            if (cvdPage.Elements.Any())
            {
                Console.WriteLine("Cvd: {0}", cvdPage.Elements[0].Cvd);
                Console.WriteLine("Username: {0}", cvdPage.Elements[0].User.FullName);
                Console.WriteLine("Device-id: {0}", cvdPage.Elements[0].DeviceId);
            }
            else
            {
                Console.WriteLine("no cvd matched the query");
            }
        }

        private void DumpQueuesContents(IList<string> args)
        {
            serverCfg.DumpQueuesContents();
        }
    }
}
