using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.CEScheduler
{
    [PublicTool]
    public class CEScheduler
    {
        public static readonly ILogger Logger = LogFactory.GetLogger(typeof(CEScheduler));
        public static int inputNumOfFields = 2;

        public static string commentSuspend = "Susspended by CEScheduler tool";
        public static string commentResumed = "Resumed by CEScheduler tool";

        private const String ConfigFileName = "CEScheduler.config";

        /// <summary>
        /// Weights used to rank devices when deciding which to resume and which to suspend.
        /// </summary>
        public class CeSchedulereConfig : ConfigurationSection
        {
            [ConfigurationProperty("cvdPriorityWeight", DefaultValue = "100")]
            public string CvdPriorityWeight { get { return (String)this["cvdPriorityWeight"]; } set { this["cvdPriorityWeight"] = value; } }

            [ConfigurationProperty("osWeight", DefaultValue = "-10000")]
            public string OsWeight { get { return (String)this["osWeight"]; } set { this["osWeight"] = value; } }

            [ConfigurationProperty("machineVerWeight", DefaultValue = "-1000")]
            public string MachineVerWeight { get { return (String)this["machineVerWeight"]; } set { this["machineVerWeight"] = value; } }

            [ConfigurationProperty("completionRatioWeight", DefaultValue = "100")]
            public string CompletionRatioWeight { get { return (String)this["completionRatioWeight"]; } set { this["completionRatioWeight"] = value; } }

            [ConfigurationProperty("uploadRateWeight", DefaultValue = "200")]
            public string UploadRateWeight { get { return (String)this["uploadRateWeight"]; } set { this["uploadRateWeight"] = value; } }

            [ConfigurationProperty("shortDisconnectWeight", DefaultValue = "-3")]
            public string ShortDisconnectWeight { get { return (String)this["shortDisconnectWeight"]; } set { this["shortDisconnectWeight"] = value; } }

            [ConfigurationProperty("shortDisconnectDelta", DefaultValue = "5")]
            public string ShortDisconnectDelta { get { return (String)this["shortDisconnectDelta"]; } set { this["shortDisconnectDelta"] = value; } }

            [ConfigurationProperty("daysBack", DefaultValue = "7")]
            public string DaysBack { get { return (String)this["daysBack"]; } set { this["daysBack"] = value; } }

            [ConfigurationProperty("lastUploadWeight", DefaultValue = "1000")]
            public string LastUploadWeight { get { return (String)this["lastUploadWeight"]; } set { this["lastUploadWeight"] = value; } }
        }

        /// <summary>
        /// Target number CVD that we want to ave in upload.
        /// if we have less CVD in uploading we will resume new CVD to be uploaded
        /// </summary>
        private static int TargetCvdsUploading = 300;

        /// <summary>
        /// Maximum number of CVD that we want to upload
        /// if we have more CVD in upload we will suspend lest important upload CVD's
        /// </summary>
        private static int MaxCvdsUploading = 400;

        /// <summary>
        /// switch for setting since how point in time we want to resume devices.
        /// if the device did not upload for long time it than will be given more poiority.
        /// </summary>
        private static DateTime MaxLastUploadTime = DateTime.MinValue;
        

        /// <summary>
        /// In que for all fucntion to be called that need to connect to server.
        /// </summary>
        private CESchedulerParams ceSchedulerParams;

        /// <summary>
        /// List of connected cvd that are in uploading
        /// </summary>
        List<ManagementCvdInfo> connectedUploadCvds;

        /// <summary>
        /// List of connected CVD that are suspended
        /// </summary>
        private List<ManagementCvdInfo> connectedSuspendedcvds;

        /// <summary>
        /// dictionary that map volume id to true or false if we already calculate to resume and suspned CVD for that volume
        /// </summary>
        private Dictionary<int, bool> volumeCalculated;

        /// <summary>
        /// how many devices were connected for each volume in the moment we started upload
        /// </summary>
        private Dictionary<int, int> volumeCurrentlyUpload;

        /// <summary>
        /// max rate of CVD that is connected , used in order to resume or suspend CVD
        /// </summary>
        private static long MaxRate = 0;


        /// <summary>
        /// weight table that contain specific weigh for CVD
        /// </summary>
        public static Dictionary<PvdId, int> weightTable = null;

        /// <summary>
        /// command line argument. on true we will not resume or suspend devices.
        /// </summary>
        private static bool RunDry = false;

        /// <summary>
        /// is true when we calc the upload CVD per volume 
        /// </summary>
        private static bool CalcIsForVolume = false;

        /// <summary>
        /// is true when we calc the upload CVD per server
        /// </summary>
        private static bool CalcIsForServer = false;

        /// <summary>
        /// The configuration instance for the whole operations
        /// </summary>
        public static CeSchedulereConfig config;


        /// <summary>
        /// This factory holds the configuration to open
        /// </summary>
        private Configuration appConfig;
        private static string ServerAddress;
        private static string DbAddress;
        private static string PriorityFile;
        public CEScheduler()
        {
            InitConfigFile();
        }

        public void InitConfigFile()
        {
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap {ExeConfigFilename = ConfigFileName};

            
            // The config file is resolved from the process working directory.
            appConfig = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            var configSection = appConfig.GetSection("CEScheduler");

            // When the section is missing or has the wrong type, a section with all defaults is
            // written back to the file and used. Later runs then read those saved values.
            if (configSection == null)
            {
                WriteDefaultConfig();
                return;
            }
            // Cast to our model
            CEScheduler.config = configSection as CeSchedulereConfig;

            // If no luck casting ...oh well...nothing we can do about it
            if (CEScheduler.config == null)
            {
                WriteDefaultConfig();
                return;
            }
        }

        public CEScheduler(CESchedulerParams ceSchedulerParams)
        {
            // appConfig is always null at this point in a new instance, so this always loads the
            // config.
            if (appConfig == null)
            {
                InitConfigFile();
            }

            SetParams(ceSchedulerParams);
        }

        public void SetParams(CESchedulerParams ceSchedulerParams)
        {
            this.ceSchedulerParams = ceSchedulerParams;
            // Empty dictionaries replace null ones, so AddCvdPriority can call ContainsKey without
            // null checks.
            if (ceSchedulerParams.weightTableParam == null)
            {
                this.ceSchedulerParams.weightTableParam = new Dictionary<PvdId, int>();
            }
            
            if (ceSchedulerParams.shortDisconnectWeight == null)
            {
                this.ceSchedulerParams.shortDisconnectWeight = new Dictionary<PvdId, int>();
            }
        }

        private void WriteDefaultConfig()
        {
            config = new CeSchedulereConfig();
            appConfig.Sections.Add("CEScheduler", config);
            config.SectionInformation.ForceSave = true;
            appConfig.Save(ConfigurationSaveMode.Full);
        }

        

        /// <summary>
        /// Make sure that the parameters are sane.
        /// </summary>
        private static void ParamsSanity()
        {
            if (ServerAddress == null)
            {
                throw new SyntaxException("Missing parameter");
            }

            
            if (DbAddress == null)
            {
                throw new SyntaxException("Missing parameter");
            }


            // Target must not be above max, otherwise the midpoint would fall outside the band.
            if (MaxCvdsUploading < TargetCvdsUploading)
            {
                throw new SyntaxException("MaxCvdsUploading(" + MaxCvdsUploading + ") is larger than TargetCvdsUploading(" + TargetCvdsUploading + ")");
            }

            if (!String.IsNullOrEmpty(PriorityFile) && !File.Exists(PriorityFile))
            {
                throw new SyntaxException("Input CSV file doesn't exist.");
            }

            // Volume and server modes share the same per-group dictionaries, so only one can be on
            // at a time.
            if (CalcIsForServer && CalcIsForVolume)
            {
                throw new SyntaxException(String.Format("You can't set calc for server flag and calc for volume flag on the same command"));
            }
        }

        private static string RemoveFirstArgument(List<string> argsList)
        {
            if (argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }

            var res = argsList[0];
            argsList.RemoveAt(0);

            return res;
        }

        private static void ParseArguments(List<string> argsList)
        {
            // This reads argsList[1] before checking the count, so a trailing flag with no value
            // throws ArgumentOutOfRangeException instead of SyntaxException and skips the usage
            // message.
            Logger.InfoFormat("Argument {0} = {1}", argsList[0], argsList[1]);
            string argName = RemoveFirstArgument(argsList);
            // Names are matched without regard to case, so -DbAddress and -dbaddress are the same.
            // Each value must follow its flag directly.
            switch (ToolsEntryPoint.FixScpecialCharacters(argName.ToLowerInvariant()))
            {
                case "-serveraddress":
                    ServerAddress = RemoveFirstArgument(argsList);
                    break;
                case "-targetcvdsuploading":
                    // Convert throws FormatException on text that is not a number. That lands in
                    // Main's general handler, not the syntax handler.
                    TargetCvdsUploading = Convert.ToInt32(RemoveFirstArgument(argsList));
                    break;
                case "-maxcvdsuploading":
                    MaxCvdsUploading = Convert.ToInt32(RemoveFirstArgument(argsList));
                    break;
                case "-priorityfile":
                    PriorityFile = RemoveFirstArgument(argsList);
                    break;
                case "-dbaddress":
                    DbAddress = RemoveFirstArgument(argsList);
                    break;
                case "-dryrun":
                    RunDry = Convert.ToBoolean(RemoveFirstArgument(argsList));
                    break;
                case "-calcforvolume":
                    CalcIsForVolume = Convert.ToBoolean(RemoveFirstArgument(argsList));
                    break;
                case "-calcforserver":
                    CalcIsForServer = Convert.ToBoolean(RemoveFirstArgument(argsList));
                    break;
                    

                default:
                    throw new SyntaxException(String.Format("Unexpected parameter: {0}", argName));
            }
        }

        /// <summary>
        /// Calculate the weight of a Cvd device in order to resume or suspned it.
        /// Algorithem -> 
        ///   1) OS generation weight.
        ///  2) how far the current operation has progressed.
        ///   3) what is the upload rate ( currently uploading with higher rate than the other devices weight will be highern
        ///   4) how old is the last upload time.
        ///   5) CVD priority weight ( hight priority will give highern scroe)
        ///   6) short disconnect weight.
        /// </summary>
        /// <param name="x">the cvd device</param>
        /// <returns>the calculated weight, 0 if the device is null</returns>
        private static long GetCvdWeight(CvdInfoWithWeight x)
        {
            long weightSum = 0;

            // The weights are stored as strings and parsed on each call, so a value that is not an
            // integer throws here during sorting.
            long osWeight = int.Parse(config.OsWeight);
            long cvdPriorityWeight = int.Parse(config.CvdPriorityWeight);
            long machineVerWeight = int.Parse(config.MachineVerWeight);
            long compRatioWeight = int.Parse(config.CompletionRatioWeight);
            long uploadRateWeight = int.Parse(config.UploadRateWeight);
            long shortDisconnectWeight = int.Parse(config.ShortDisconnectWeight);
            long lastUploadWeight = int.Parse(config.LastUploadWeight);

            // A null device weighs 0.
            if (x == null)
            {
                return weightSum;
            }


            // The OS bonus applies only to version codes in the inclusive range from Win8_1 to
            // Win8_1x64, so it depends on how those enum values are ordered.
            if (x.cvdInfo.OsVersion >= (short)OSVersion.Win8_1 &&  x.cvdInfo.OsVersion <=(short)OSVersion.Win8_1x64)
            {
                weightSum += osWeight;
            }

            if(x.cvdInfo.MachineVersion != null && x.cvdInfo.MachineVersion > ImageVersion.DefaultVersion)
            {
                weightSum += machineVerWeight;
            }

            // OperationProgress is taken as a percentage 0 to 100. Example: weight 100 at 45% adds
            // 45.
            weightSum += (long)(compRatioWeight * ((double)x.cvdInfo.OperationProgress / 100));
            if(MaxRate > 0)
            {
                // The rate is scaled against the fastest device in the current list, so it adds
                // between 0 and uploadRateWeight. Example: weight 200, rate 50 with max 200 adds
                // 50. It is skipped when MaxRate is 0, which avoids dividing by zero.
                weightSum += (long)(uploadRateWeight * ((double)x.cvdInfo.NetRate / MaxRate));
            }
            
            if(lastUploadWeight!= 0)
                weightSum += (long)(lastUploadWeight * NormelizeLastUploadTime(x.cvdInfo.LastUploadTime));

            // This is the priority from the CSV file, 0 when the device is not listed. It is
            // multiplied by cvdPriorityWeight, so priority 3 at the default 100 adds 300.
            weightSum += cvdPriorityWeight * x.cvdPriority;
            weightSum += shortDisconnectWeight * x.shortDisconnectPriority;

            x.calculatedWeightResult = weightSum;

            return weightSum;

        }
        private static double NormelizeLastUploadTime(DateTime lastuploadTime)
        {
            if (lastuploadTime == DateTime.MinValue)
                return 1;

            var daysDiff = lastuploadTime - DateTime.UtcNow;

            // Both differences are negative or zero, so the ratio is positive: days since this
            // upload divided by days since the oldest upload in the list. Example: 3 days ago with
            // the oldest 6 days ago gives 0.5. When the oldest upload is less than a day old, the
            // divisor is 0 and the result is 0. When no device has a
            // real upload time, MaxLastUploadTime stays at MaxValue.
            var maxDaysDiff = (MaxLastUploadTime - DateTime.UtcNow).Days;
            if (maxDaysDiff == 0)
                return 0;
            return (double)daysDiff.Days / maxDaysDiff;
        }

        private static int CompareCvdInfo(CvdInfoWithWeight x, CvdInfoWithWeight y)
        {
            // The weight is recomputed on every comparison, so a sort of n items parses the config
            // about n log n times. The result depends on MaxRate and MaxLastUploadTime, so those
            // must be set for the current list before sorting.
            long xWeight = GetCvdWeight(x);
            long yWeight = GetCvdWeight(y);

            return xWeight.CompareTo(yWeight);
        }
        private static int CompareCvdVolume(ManagementCvdInfo x, ManagementCvdInfo y)
        {
            var xId = x.VolumeId;
            var yId = y.VolumeId;

            return xId.CompareTo(yId);
        }

        /// <summary>
        /// Compare 2 CvdInfoWithServer first. Greater server Id will be higher index when sorting
        /// Will be used to calculate server that will be handeled when calc for server flag is on
        /// return 1 if X is greater (serverId)
        /// return 0 if are equal
        /// return -1 if Y id greater
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private static int CompareCvdServer(CvdInfoWithServer x, CvdInfoWithServer y)
        {
            var xId = x.serverId;
            var yId = y.serverId;

            return xId.CompareTo(yId);
        }

        /// <summary>
        /// Find the maximum upload rate from all the cvd that are connected.
        /// </summary>
        /// <param name="cvdList">The CVD to use in order to find the max</param>
        private static void SetMaxCvdRate(IEnumerable<ManagementCvdInfo> cvdList)
        {
            // Want to make sure that we won't get an exception if we have and empty list so we will add 0 value .
            long[] zeroValue = {0};

            IEnumerable<long> res = cvdList.Select(managementCvdInfo => managementCvdInfo.NetRate);
            MaxRate = res.Concat(zeroValue).Max();
        }

        private static void SetMaxLastUploadTime(IEnumerable<ManagementCvdInfo> cvdList)
        {
            // Despite its name, MaxLastUploadTime ends up as the earliest real upload time.
            // MinValue entries are skipped, and MaxValue remains if every entry is MinValue or the
            // list is empty.
            DateTime maxVal = DateTime.MaxValue;

            foreach(var cvdIndo in cvdList)
            {
                if(cvdIndo.LastUploadTime < maxVal && cvdIndo.LastUploadTime != DateTime.MinValue)
                {
                    maxVal = cvdIndo.LastUploadTime;
                }
            }

            MaxLastUploadTime = maxVal;

        }

        /// <summary>
        /// Application usage description.?
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine("Usage: {0} [parameters]", typeof(CEScheduler).Name);
            Console.WriteLine("  -serveraddress <server>\tThe address of Mirage Management server");
            Console.WriteLine("  -DbAddress <DbAddress\\Instance>\tDataBase server address");
            Console.WriteLine("  -targetCvdsUploading <TargetUpload>\tThe minimum cvd's that we want to upload");
            Console.WriteLine("  -maxCvdsUploading <MaxUpload>\tThe maximum cvd's that we want to upload");
            Console.WriteLine("[-PriorityFile] <Priotiyfile>]\tcsv file for pripority setting to specific CVD");
            Console.WriteLine("[-DryRun <dryrun>]\tcsv if true than will not resume or suspend the cvd's");
            Console.WriteLine("[-CalcForVolume <calcVolume>]\tcsv if true than will calculate the targetCvdsUploading,maxCvdsUploading for Volume and not system");
            Console.WriteLine("[-CalcForServer <calcServer>]\tcsv if true than will calculate the targetCvdsUploading,maxCvdsUploading for Server and not system");
            
            Console.WriteLine("\n  Example : CEScheduler -serveraddress 10.20.30.40 -DBAddress 10.20.30.40\\sqlexpress -targetCvdsUploading 0 -maxCvdsUploading 0 -PriorityFile PriorityFile.csv -dryrun true -CalcForVolume false -CalcForServer false");
        }

        public static void Main(string[] args)
        {
            try
            {

                CEScheduler inst = new CEScheduler();
                inst.SetParams(GetCeSchedulerParams(args));

                inst.Go();
            }
            catch (SyntaxException ex)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("Syntax error: " + ex.Message);
                Console.Error.WriteLine();
                Usage();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Caught exception: {0}", ex);
                Console.Error.WriteLine("Inner exception: {0}", ex.InnerException);            
            }
        }

        private static CESchedulerParams GetCeSchedulerParams(string[] args)
        {
            Logger.Info("******************************************Start CEScheduler ****************************************************************");
            
            List<string> remainingArguments = args.ToList();

            while (remainingArguments.Count > 0)
            {
                ParseArguments(remainingArguments);
            }


            ParamsSanity();

            Dictionary<PvdId,int> weightTable = ReadCsvPriorityFile();
            Dictionary<PvdId, int> shortDisconnectPercent = GetShortDisconectPercent();

            return new CESchedulerParams()
            {
                api = new AdminApiAdapter(ServerAddress),
                targetCvdsUploading = TargetCvdsUploading,
                maxCvdsUploading = MaxCvdsUploading,
                weightTableParam = weightTable,
                shortDisconnectWeight = shortDisconnectPercent,
                calcForVolume = CalcIsForVolume,
                calcForServer = CalcIsForServer
            };

        }

        /// <summary>
        /// Build the short disconnect percentage for each CVD.
        /// </summary>
        private static Dictionary<PvdId, int> GetShortDisconectPercent()
        {
            Logger.Info("Before call to sql");
            List<string[]> sqlRes = new List<string[]>();
            Logger.Info("after call to sql");
            Dictionary<PvdId, int> resList = new Dictionary<PvdId, int>();
            // sqlRes is always empty, so this always returns an empty map and every device's
            // short-disconnect value is 0.
            foreach (var line in sqlRes)
            {
                Logger.TraceFormat("Sql Res  CVDId = {0} SubTransactionVal = {1}", line[0], line[1]);
                try
                {
                    resList.Add(new PvdId(long.Parse(line[0])), (int)float.Parse(line[1]));
                }
                catch (Exception)
                {
                }

            }

            Logger.Info("after add short disconnect data to dictionary");

            return resList;
        }
        private static Dictionary<PvdId,int> ReadCsvPriorityFile()
        {
            Dictionary<PvdId, int> resList = new Dictionary<PvdId, int>();

            if (String.IsNullOrEmpty(PriorityFile))
            {
                return resList;
            }

            using (StreamReader sr = new StreamReader(PriorityFile))
            {
                while (!sr.EndOfStream)
                {
                    String line = sr.ReadLine();
                    // Lines that start with # are comments. A line without exactly
                    // inputNumOfFields fields is ignored without a message.
                    if (!line.StartsWith("#"))
                    {
                        ParseInputLine(line, resList);
                    }
                }
            }

            return resList;
        }

        private static void ParseInputLine(string line, Dictionary<PvdId, int> dictionaryParam)
        {

            var lineItems = Utils.ParseCsvLineItems(line);
            if (lineItems.Count == inputNumOfFields)
            {
                int cvdid = 0;
                if (!int.TryParse(lineItems[0], out cvdid))
                {
                    Logger.WarnFormat("Parse CSV file argument for PVD is not integer line = {0}", line);
                    return;
                }

                int priorityVal = 0;
                if (!int.TryParse(lineItems[1], out priorityVal))
                {
                    Logger.WarnFormat("Parse CSV file argument for Prio is not integer line = {0}", line);
                    return;
                }

                try
                {
                    // When a device id appears twice in the file, the first value is kept and the
                    // duplicate is logged.
                    dictionaryParam.Add(new PvdId(cvdid), priorityVal);
                }
                catch (Exception e)
                {
                    Logger.InfoFormat("Problem in Adding cvd {0} to priority file", cvdid);
                    Logger.InfoFormat("Caught exception: {0}", e);
                    Logger.InfoFormat("Inner exception: {0}", e.InnerException);
                }
                Logger.DebugFormat("Added new piority value CVDID = {0} Priority = {1}", cvdid, priorityVal);
            }
        }

        /// <summary>
        /// Add to list of CvdInfo specific weight that we have read from CSV file
        /// </summary>
        /// <param name="cvdList">Cvd info list</param>
        private List<CvdInfoWithWeight> AddCvdPriority(List<ManagementCvdInfo> cvdList)
        {
            List<CvdInfoWithWeight> resList = new List<CvdInfoWithWeight>();
            foreach (ManagementCvdInfo cvdInfo in cvdList)
            {
                // Auto-suspended devices are left out entirely, so this tool never resumes or
                // suspends them.
                if (ContainerModeUtils.IsAutoSuspended((ContainerMode)cvdInfo.ContainerState)) {
                    Logger.InfoFormat("CVD {0} with device {1} is currently auto suspend and can't be resumed/suspend", cvdInfo.PvdId, cvdInfo.ContainerId);
                    continue;
                }

                int ? param = null;
                if (ceSchedulerParams.weightTableParam.ContainsKey(cvdInfo.PvdId))
                {
                    param = ceSchedulerParams.weightTableParam[cvdInfo.PvdId];
                }
                int shortDisconnectPriority = 0;
                if (ceSchedulerParams.shortDisconnectWeight.ContainsKey(cvdInfo.PvdId))
                {
                    shortDisconnectPriority = ceSchedulerParams.shortDisconnectWeight[cvdInfo.PvdId];

                }

                // A priority of exactly 0 in the CSV excludes the device from both suspend and
                // resume. A device not in the file gets priority 0 but is still included.
                if(param != null && param == 0)
                {
                    continue;
                }


                CvdInfoWithWeight tmp = new CvdInfoWithWeight { cvdInfo = cvdInfo, cvdPriority = (param == null) ? 0 : (int)param, shortDisconnectPriority = shortDisconnectPriority };
                resList.Add(tmp);
            }

            

            return resList;
        }


        /// <summary>
        /// Main function that should be called from the outside.
        /// </summary>
        public void Go()
        {
            Logger.Info("Starting CESchduler session");

            long osWeight = int.Parse(config.OsWeight);
            long cvdPriorityWeightParam = int.Parse(config.CvdPriorityWeight);
            long machineVerWeight = int.Parse(config.MachineVerWeight);
            long compRatioWeight = int.Parse(config.CompletionRatioWeight);
            long uploadRateWeight = int.Parse(config.UploadRateWeight);
            long shortDisconnectWeight = int.Parse(config.ShortDisconnectWeight);
            long lastUploadWeight = int.Parse(config.LastUploadWeight);

            Logger.InfoFormat("Weight params: OsWeight = {0} CvdPriorityWeight = {1} MachineVer = {2} ComplitionRatio = {3} UploadRate = {4} ShortDisconnect = {5} LastUpload = {6}  ", osWeight, cvdPriorityWeightParam, machineVerWeight, compRatioWeight, uploadRateWeight, shortDisconnectWeight, lastUploadWeight);

            connectedUploadCvds = ceSchedulerParams.api.GetAllConnectedUploadingCvds();
            Logger.InfoFormat("Num of uploading CVD before start {0}", connectedUploadCvds.Count);
            if (ceSchedulerParams.calcForVolume)
            {
                volumeCalculated = new Dictionary<int, bool>();
                volumeCurrentlyUpload = new Dictionary<int, int>();
                Logger.InfoFormat("Will calc CVD suspend resume for volume");
                //sorting CVD list by VolumeId's
                connectedUploadCvds.Sort(CompareCvdVolume);
                // calculating all uploading CVD sorted by VolumeID's
                List<ManagementCvdInfo> connectedUploadCvdRemain = new List<ManagementCvdInfo>(connectedUploadCvds);

                while (connectedUploadCvdRemain.Count > 0)
                {
                    // connectedUploadCvds is reused to hold only the current volume's devices.
                    // SuspendCvds reads that field, and after the loop it holds only the last
                    // volume's group.
                    connectedUploadCvds.Clear();
                    int curVolId = connectedUploadCvdRemain[0].VolumeId;
                    var volume = connectedUploadCvdRemain[0].Volume;
                    Logger.InfoFormat("Now calculating resume suspend for volume {0}", volume);
                    // This grouping relies on the list being sorted by VolumeId just above.
                    // Without the sort, one volume would be split into several groups and Add
                    // would throw on the repeated key.
                    while (connectedUploadCvdRemain.Count > 0 && connectedUploadCvdRemain[0].VolumeId == curVolId)
                    {
                        connectedUploadCvds.Add(connectedUploadCvdRemain[0]);
                        connectedUploadCvdRemain.RemoveAt(0);
                    }
                    Logger.InfoFormat("Found {0} devides in Volume {1}", connectedUploadCvds.Count(), volume);
                    // The count is recorded for every volume before any suspension. Resume later
                    // compares against this count, not the count left after suspending.
                    volumeCurrentlyUpload.Add(curVolId, connectedUploadCvds.Count);

                    if (connectedUploadCvds.Count > ceSchedulerParams.maxCvdsUploading)
                    {
                        Logger.InfoFormat("Suspending devices in Volume {1}", connectedUploadCvds.Count(), volume);
                        SuspendCvds();
                        // A volume that had suspensions is marked, so ResumeCvds skips it and a
                        // single run never both suspends and resumes on the same volume.
                        volumeCalculated.Add(curVolId, true);
                    }

                }
                //Will start to resume CVD
                ResumeCvds();
            }
            else if (ceSchedulerParams.calcForServer)
            {
                volumeCalculated = new Dictionary<int, bool>();
                volumeCurrentlyUpload = new Dictionary<int, int>();
                Logger.InfoFormat("Will calc CVD suspend  for server");


                //get CVD with serverId
                var cvdsWithServerId = ceSchedulerParams.api.AddCvdServerId(connectedUploadCvds);
                cvdsWithServerId.Sort(CompareCvdServer);
                List<CvdInfoWithServer> connectedCvdForServerRemain = new List<CvdInfoWithServer>(cvdsWithServerId);
                while (connectedCvdForServerRemain.Count > 0)
                {
                    connectedUploadCvds.Clear();
                    int curServer = connectedCvdForServerRemain[0].serverId;
                    Logger.InfoFormat("Now calculating  suspend for server {0}", curServer);
                    while (connectedCvdForServerRemain.Count > 0 && connectedCvdForServerRemain[0].serverId == curServer)
                    {
                        connectedUploadCvds.Add(connectedCvdForServerRemain[0].cvdInfo);
                        connectedCvdForServerRemain.RemoveAt(0);
                    }
                    Logger.InfoFormat("Found {0} devides in Server {1}", connectedUploadCvds.Count(), curServer);
                    // Server ids go into the same dictionaries as volume ids. This works because
                    // only one of the two modes can run, which ParamsSanity checks.
                    volumeCurrentlyUpload.Add(curServer, connectedUploadCvds.Count);

                    if (connectedUploadCvds.Count > ceSchedulerParams.maxCvdsUploading)
                    {
                        Logger.InfoFormat("Suspending devices in Server {1}", connectedUploadCvds.Count(), curServer);
                        SuspendCvds();
                        volumeCalculated.Add(curServer, true);
                    }

                }
                //Will start to resume CVD
                ResumeCvds();
            }
            else // system wide calc
            {
                SuspendorResumeDevcies();

                
            }    

            
            
            Logger.Info("End CESchduler session");
        }
        private void SuspendorResumeDevcies()
        {
            // Suspending returns right away. Since target is never above max, both branches can
            // never be needed in the same run.
            if (connectedUploadCvds.Count > ceSchedulerParams.maxCvdsUploading)
            {
                SuspendCvds();
                return;
            }
            // A count anywhere from target up to max leaves everything as it is.
            if (connectedUploadCvds.Count < ceSchedulerParams.targetCvdsUploading)
            {
                ResumeCvds();
            }
        }


        private void PrintCVDList(List<CvdInfoWithWeight> cvd)
        {
            Logger.InfoFormat("Print CVD list. Count =  {0}", cvd.Count);
            foreach (CvdInfoWithWeight item in cvd)
            {

                Logger.DebugFormat("CVDId =  {0}   DeviceID  = {1} OSVer = {2} MachineVersion = {3} OperationProgress = {4} NetRate = {5} Prioriy = {6} ShortDisconnect = {7} NoUpload (0-1) = {8} CalcWeight = {9}",
                    item.cvdInfo.PvdId, item.cvdInfo.ContainerId, ((OSVersion)item.cvdInfo.OsVersion).ToString(), item.cvdInfo.MachineVersion, item.cvdInfo.OperationProgress,
                    item.cvdInfo.NetRate, item.cvdPriority, item.shortDisconnectPriority, NormelizeLastUploadTime(item.cvdInfo.LastUploadTime), item.calculatedWeightResult);


            }
        }

        /// <summary>
        /// Resume CVD tuning.
        /// 
        /// Reset the maximum rate , get the list of all the currently suspended cvd,
        /// and start the resume process which will have an iteration. 
        /// </summary>
        private void ResumeCvds()
        {

            connectedSuspendedcvds = ceSchedulerParams.api.GetAllConnectedUploadingSuspendedCvds();
            if (ceSchedulerParams.calcForVolume)
            {
                Logger.InfoFormat("Will calc CVD  resume for volume");
                //sorting CVD list by VolumeId's
                connectedSuspendedcvds.Sort(CompareCvdVolume);

                // calculating all uploading CVD sorted by VolumeID's
                List<ManagementCvdInfo> connectedSuspendedRemain = new List<ManagementCvdInfo>(connectedSuspendedcvds);

                while (connectedSuspendedRemain.Count > 0)
                {
                    // connectedSuspendedcvds is narrowed to one group in turn, because
                    // StartResumeDevicesForCurrentList reads the field and not a parameter.
                    connectedSuspendedcvds.Clear();
                    int curVolId = connectedSuspendedRemain[0].VolumeId;
                    var volume = connectedSuspendedRemain[0].Volume;
                    Logger.InfoFormat("Now calculating resume for volume {0}", volume);
                    while (connectedSuspendedRemain.Count > 0 && connectedSuspendedRemain[0].VolumeId == curVolId)
                    {
                        connectedSuspendedcvds.Add(connectedSuspendedRemain[0]);
                        connectedSuspendedRemain.RemoveAt(0);
                    }

                    if (volumeCalculated.ContainsKey(curVolId) && volumeCalculated[curVolId])
                    {
                        Logger.InfoFormat("Volume {0} we already suspend devices we will not resume any CVD ", volume);
                    }
                    else
                    {

                        Logger.InfoFormat("Found {0} devides in Volume {1} for resuming devices", connectedSuspendedcvds.Count(), volume);
                        StartResumeDevicesForCurrentList(curVolId);
                        // Marks the group as handled. Each group appears only once in the sorted
                        // list, so Add does not hit a duplicate key.
                        volumeCalculated.Add(curVolId, true);
                    }


                }

            }
            else if (ceSchedulerParams.calcForServer)
            {
                Logger.InfoFormat("Will calc CVD  resume for server");


                //get CVD with serverId
                var cvdsWithServerId = ceSchedulerParams.api.AddCvdServerId(connectedSuspendedcvds);
                cvdsWithServerId.Sort(CompareCvdServer);
                List<CvdInfoWithServer> connectedCvdForServerRemain = new List<CvdInfoWithServer>(cvdsWithServerId);
                while (connectedCvdForServerRemain.Count > 0)
                {
                    connectedSuspendedcvds.Clear();
                    int curServer = connectedCvdForServerRemain[0].serverId;
                    Logger.InfoFormat("Now calculating resume for server {0}", curServer);
                    while (connectedCvdForServerRemain.Count > 0 && connectedCvdForServerRemain[0].serverId == curServer)
                    {
                        connectedSuspendedcvds.Add(connectedCvdForServerRemain[0].cvdInfo);
                        connectedCvdForServerRemain.RemoveAt(0);
                    }

                    if (volumeCalculated.ContainsKey(curServer) && volumeCalculated[curServer])
                    {
                        Logger.InfoFormat("Server {0} we already suspend devices we will not resume any CVD ", curServer);
                    }
                    else
                    {

                        Logger.InfoFormat("Found {0} devides in Server {1} for resuming devices", connectedSuspendedcvds.Count(), curServer);
                        StartResumeDevicesForCurrentList(curServer);
                        volumeCalculated.Add(curServer, true);
                    }


                }
            }else // system wide calc
            {
                StartResumeDevicesForCurrentList();
            }   


        }

        private void StartResumeDevicesForCurrentList(int curVolume = 0)
        {
            Logger.InfoFormat("Start resume CVD. Suspended count {0}", connectedSuspendedcvds.Count);
            SetMaxCvdRate(connectedSuspendedcvds);
            SetMaxLastUploadTime(connectedSuspendedcvds);
            Logger.InfoFormat("CVD suspended list before sort. Max rate = {0}", MaxRate);
            List<CvdInfoWithWeight> listOfCvdToBeSort = AddCvdPriority(connectedSuspendedcvds);
            PrintCVDList(listOfCvdToBeSort);

            //CompareCvdInfo will return 0 if it's same (the cvd are equal)
            //it will return 1 if x have bigger priority
            //it will return -1 if y have bigger priority
            listOfCvdToBeSort.Sort(CompareCvdInfo);
            //changing the order of the list . from here we will start resuming piority CVD
            listOfCvdToBeSort.Reverse();

            Logger.Info("CVD suspended list after (need to resume will be at start) sort.");
            PrintCVDList(listOfCvdToBeSort);

            List<ContainerId> containerList = new List<ContainerId>();
            List<PvdId> containerPvd = new List<PvdId>();
            // The midpoint of target and max is the level both resume and suspend aim for, so a
            // run lands between the two bounds rather than at either edge. Example: target 300,
            // max 400 gives 350; integer division drops the half, so target 3 and max 4 give 3.
            int cvdTarget = (ceSchedulerParams.targetCvdsUploading + ceSchedulerParams.maxCvdsUploading) / 2;
            // For system-wide runs this is the count from Go. For volume and server runs it is
            // replaced below by the count recorded for that group when Go started.
            int cvdUploading = connectedUploadCvds.Count;
            if (ceSchedulerParams.calcForVolume || ceSchedulerParams.calcForServer)
            {
                if (volumeCurrentlyUpload.ContainsKey(curVolume))
                {
                    cvdUploading = volumeCurrentlyUpload[curVolume];
                }
                else
                {
                    cvdUploading = 0;
                }

                // A group already at or above target gets no resumes. A group with no recorded
                // count gets 0, so suspended devices on a volume or server with nothing uploading
                // are always considered.
                if (cvdUploading >= ceSchedulerParams.targetCvdsUploading)
                {
                    Logger.InfoFormat("Cur uploading = {0} Is heigher then minimum target {1} will not resume", cvdUploading, ceSchedulerParams.targetCvdsUploading);
                    return;
                }

            }
            // Resumes up to the midpoint, not just up to target. Example: 250 uploading with
            // target 300 and max 400 gives 350 - 250 = 100 candidates. The loop below also stops
            // at the list length, so fewer are resumed when fewer are suspended.
            int resumeItems = cvdTarget - cvdUploading;
            Logger.InfoFormat("Num items to resume = {0}", resumeItems);
            if (ceSchedulerParams.calcForVolume)
            {
                Logger.InfoFormat("Resume items for volume {0}", curVolume);
            }
            if (ceSchedulerParams.calcForServer)
            {
                Logger.InfoFormat("Resume items for server {0}", curVolume);
            }
            // As in suspend, a skipped auto-suspended entry still counts toward resumeItems.
            for (int i = 0; i < resumeItems && i < listOfCvdToBeSort.Count; i++)
            {

                if (ContainerModeUtils.IsAutoSuspended((ContainerMode)listOfCvdToBeSort[i].cvdInfo.ContainerState))
                {
                    Logger.InfoFormat("CVD {0} with device {1} is currently auto suspend and can't be resume", listOfCvdToBeSort[i].cvdInfo.PvdId, listOfCvdToBeSort[i].cvdInfo.ContainerId);
                    continue;
                }

                containerList.Add(listOfCvdToBeSort[i].cvdInfo.ContainerId);
                containerPvd.Add(listOfCvdToBeSort[i].cvdInfo.PvdId);
            }


            StringBuilder sb = new StringBuilder();
            foreach (ContainerId item in containerList)
            {
                sb.Append(item.Id + ", ");
            }
            Logger.InfoFormat("List of devices to resume = {0}", sb);

            sb = new StringBuilder();
            foreach (PvdId item in containerPvd)
            {
                sb.Append(item.Id + ", ");
            }
            Logger.InfoFormat("List of CVD ID to resume = {0}", sb);
            if (RunDry == false)
            {
                try
                {
                    // When a dry run is off, failures are only logged, so the run still finishes
                    // and the exit does not signal an error.
                    ceSchedulerParams.api.ResumeDevices(containerList, listOfCvdToBeSort);
                }
                catch (Exception e)
                {
                    Logger.InfoFormat("Problem in resuming device api call {0}", containerList.ToString());
                    Logger.InfoFormat("Caught exception: {0}", e);
                    Logger.InfoFormat("Inner exception: {0}", e.InnerException);
                }
            }

        }

        /// <summary>
        /// Suspend tunning . 
        /// 
        /// CVD list is suspending CVD is sorted by weight calculation , the CVD that need to be suspended 
        /// are at the begining of the list
        /// 
        /// </summary>
        private void SuspendCvds()
        {
            Logger.InfoFormat("Start Suspend CVD. Suspended count {0}", connectedUploadCvds.Count);

            SetMaxCvdRate(connectedUploadCvds);
            SetMaxLastUploadTime(connectedUploadCvds);

            List<CvdInfoWithWeight> listOfCvdToBeSort = AddCvdPriority(connectedUploadCvds);

            Logger.InfoFormat("CVD Resumed list before sort. Max rate = {0}", MaxRate);
            PrintCVDList(listOfCvdToBeSort);

            //CompareCvdInfo will return 0 if it's same (the cvd are equal)
            //it will return 1 if x have bigger priority
            //it will return -1 if y have bigger priority
            listOfCvdToBeSort.Sort(CompareCvdInfo);

            Logger.Info("CVD resumed list after (need to suspend will be at start) sort.");
            PrintCVDList(listOfCvdToBeSort);


            List<ContainerId> containerList = new List<ContainerId>();
            List<PvdId> containerPvd = new List<PvdId>();
            int cvdTarget = (ceSchedulerParams.targetCvdsUploading + ceSchedulerParams.maxCvdsUploading) / 2;
            // Suspends enough to bring the count down to the midpoint, not just below max.
            // Example: 420 uploading with target 300 and max 400 gives 420 - 350 = 70 candidates.
            int deltaCvd = connectedUploadCvds.Count - cvdTarget;
            Logger.InfoFormat("Num items to suspend = {0}", deltaCvd);

            // Auto-suspended entries still use up a slot in the count, so fewer than deltaCvd
            // devices may be suspended. AddCvdPriority already drops them, so this check only
            // matters if the state changed between the two calls.
            for (int i = 0; i < deltaCvd && i < listOfCvdToBeSort.Count; i++)
            {
                if (ContainerModeUtils.IsAutoSuspended((ContainerMode)listOfCvdToBeSort[i].cvdInfo.ContainerState))
                {
                    Logger.InfoFormat("CVD {0} with device {1} is currently auto suspend and can't be suspend", listOfCvdToBeSort[i].cvdInfo.PvdId, listOfCvdToBeSort[i].cvdInfo.ContainerId);
                    continue;
                }
                containerList.Add(listOfCvdToBeSort[i].cvdInfo.ContainerId);
                containerPvd.Add(listOfCvdToBeSort[i].cvdInfo.PvdId);

            }
            StringBuilder sb = new StringBuilder();
            foreach (ContainerId item in containerList)
            {
                sb.Append(item.Id + ", ");
            }
            Logger.InfoFormat("List of devices to suspend = {0}", sb);

            sb = new StringBuilder();
            foreach (PvdId item in containerPvd)
            {
                sb.Append(item.Id + ", ");
            }
            Logger.InfoFormat("List of CVD ID to suspend = {0}", sb);

            if (RunDry == false)
            {
                try
                {
                    ceSchedulerParams.api.SuspendDevices(containerList, listOfCvdToBeSort);
                }
                catch (Exception e)
                {
                    Logger.InfoFormat("Problem in suspending device api call {0}", containerList.ToString());
                    Logger.InfoFormat("Caught exception: {0}", e);
                    Logger.InfoFormat("Inner exception: {0}", e.InnerException);
                }
            }


        }

        /// <summary>
        /// Container for the management cvdInfo and its assigned weight
        /// </summary>
        public class CvdInfoWithWeight
        {
            public ManagementCvdInfo cvdInfo;
            public int cvdPriority;
            public int shortDisconnectPriority;
            /// <summary>
            /// This holds the weight from the last comparison. It is for logging only and is set
            /// only after a sort or weight call.
            /// </summary>
            public long calculatedWeightResult;

        }

        /// <summary>
        /// Pairs a device with its server id so devices can be sorted and grouped per server.
        /// </summary>
        public class CvdInfoWithServer
        {
            public ManagementCvdInfo cvdInfo;
            public int serverId;
        }

    }


}
