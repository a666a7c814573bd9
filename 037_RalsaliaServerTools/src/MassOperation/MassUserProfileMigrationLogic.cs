/*
 * Runs a bulk user-profile migration: each CSV row names a source CVD, a pending target device and
 * an optional new machine name, and each usable row becomes a request to assign that pending
 * device to the existing CVD. InvokeOperations drives the stages in order: parse and syntax-check
 * the CSV into operation records, fetch all pending devices and the CVD info for each source name,
 * then abort or run each operation, write a result CSV and print totals. Problems found while
 * parsing or looking up CVDs set both the row's blocking flag and the shared parameters.blocking
 * flag, which stops every migration. Failures during a single migration are caught per row and
 * only counted.
 */
using System.ServiceModel;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.MassOperation
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Filter;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Management.Server;
    using Ralsalia.Server.Common.Management.Server.Server;
    using System.Linq;

    /// <summary>
    /// Holds per-run state: the parsed operations, name lookups compared case-insensitively, and
    /// success and failure counters. Nothing here is reset, so a second InvokeOperations call on
    /// the same instance would keep the first run's rows and counters.
    /// </summary>
    public class MassUserProfileMigrationLogic : IMassOperation
    {
        /// <summary>
        /// Column positions in each input row; inputNumOfFields (8) matches the number of columns
        /// listed here.
        /// </summary>
        public enum CsvFormat
        { MachineName = 0, PendingMachineName = 1, NewMachineName = 2, Domain = 3, OU = 4, PolicyID = 5, PolicyVersion = 6, Volume = 7 }

        /// <summary>
        /// Characters that cmd.exe treats specially; CheckCommandArgument rejects a machine name or
        /// volume containing any of them, because both are placed unquoted on the cmd.exe command
        /// line.
        /// </summary>
        private static readonly char[] CommandMetaCharacters = new char[] { '&', '|', '<', '>', '^', '"', '%', '!', '(', ')', '\r', '\n' };

        private MassOperationParameters parameters;
        private IAdminApi adminApi;

        private List<MassUserProfileMigrationOperation> operationList = new List<MassUserProfileMigrationOperation>();
        /// <summary>
        /// Pending devices grouped by machine name, filled from every page of the pending-container
        /// query; a name with more or fewer than one entry cannot be migrated.
        /// </summary>
        private Dictionary<string, List<ContainerInfo>> machineNameToContainers = new Dictionary<string, List<ContainerInfo>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Source CVD name to its operation, used to attach CVD info and to read it back in GetPvd;
        /// a repeated name keeps the later row, but a repeat is already blocking.
        /// </summary>
        private Dictionary<string, MassUserProfileMigrationOperation> cvds = new Dictionary<string, MassUserProfileMigrationOperation>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, MassUserProfileMigrationOperation> devices = new Dictionary<string, MassUserProfileMigrationOperation>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These three sets record names seen so far while parsing and serve only duplicate
        /// detection.
        /// </summary>
        private HashSet<string> targetMachineNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> cvdsInCsv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> newCvdNamesInCsv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private CollectionId collectionId;

        /// <summary>
        /// Incremented by SafeMigrate; rows skipped because the run aborted count in neither.
        /// </summary>
        private int successfulTasks;
        private int failedTasks;
        private TextWriter outStream;
        private TextWriter errorStream;

        /// <summary>
        /// Nothing in this class changes it, so every verbose message is written to the output
        /// stream.
        /// </summary>
        private bool verboseLevelOutput = true;

        public MassUserProfileMigrationLogic()
        { }

        /// <summary>
        /// The stages must run in this order: parsing creates the operations, the device and CVD
        /// queries fill the lookups and blocking flags that Migrate checks, and the result CSV is
        /// written inside Invoke before the connection is closed. The return value is 0 whatever
        /// the outcome; results are reported only through the output stream and the CSV.
        /// </summary>
        public int InvokeOperations(IAdminApi adminApi, MassOperationParameters parameters, TextWriter outStream, TextWriter errorStream)
        {
            this.adminApi = adminApi;
            this.parameters = parameters;
            this.outStream = outStream;
            this.errorStream = errorStream;

            ParseInputCsv();
            GetDevicesAndCvds();
            Invoke();
            SafeCloseConnection();
            PrintSumMessage();

            return 0;
        }

        private void PrintSumMessage()
        {
            outStream.WriteLine("Done: {0} migration operations were invoked successfully, {1} failed.", successfulTasks, failedTasks);
            outStream.WriteLine("For more details see {0}", parameters.outputCsvPath);
        }

        /// <summary>
        /// Writes one result row in the same column order as the header in WriteResults. Fields are
        /// written as they are, so only text that passed through NormalizeForCsv is sure to be free
        /// of commas and line breaks. A null taskInfo, as in validate mode or after a failure,
        /// prints as No task.
        /// </summary>
        private void WriteResult(MassUserProfileMigrationOperation massUserProfileMigrationOperation, TextWriter textWriter)
        {
            textWriter.WriteLine(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                  massUserProfileMigrationOperation.sourceCvdName,
                                  massUserProfileMigrationOperation.pendingTargetName,
                                  massUserProfileMigrationOperation.newCvdName,
                                  massUserProfileMigrationOperation.domain,
                                  massUserProfileMigrationOperation.ou,
                                  massUserProfileMigrationOperation.validation,
                                  massUserProfileMigrationOperation.blocking,
                                  massUserProfileMigrationOperation.taskInfo == null ? "No task" : massUserProfileMigrationOperation.taskInfo.TaskId + "",
                                  massUserProfileMigrationOperation.note));
        }

        private void ParseInputCsv()
        {
            outStream.WriteLine(OutputMessagesConstants.PARSING_INPUT_CSV_FILE_FORMAT, parameters.inputCsvPath);

            List<string> inputUserProfileMigrationCsv = Utils.GetInputCsvLines(parameters.inputCsvPath);

            foreach (var line in inputUserProfileMigrationCsv)
            {
                ParseInputLine(line);
            }

            outStream.WriteLine(OutputMessagesConstants.RECORDS_COUNTER_FORMAT, operationList.Count);
        }

        private void ParseInputLine(string line)
        {
            List<string> lineItems = Utils.ParseCsvLineItems(line);

            // A row with the wrong number of fields is only warned about: it creates no operation
            // and does not block the run.
            if (lineItems.Count == MassUserProfileMigrationOperation.inputNumOfFields)
            {
                MassUserProfileMigrationOperation operation = GetOperation(lineItems);
                operationList.Add(operation); //map source cvd name to its operation (device name is sought at later stage)
                devices[operation.pendingTargetName] = operation;
                cvds[operation.sourceCvdName] = operation;
            }
            else
            {
                outStream.WriteLine("Warning: CSV was malformed in line {0}. Expected columns: {1} ; Line columns: {2}. Skipping.", line, MassUserProfileMigrationOperation.inputNumOfFields, lineItems.Count);
            }
        }

        /// <summary>
        /// Domain and OU come from the row, with the run's default domain and OU and the source
        /// machine name passed to the helpers as well. Blocking and validation start null and are
        /// filled only by the syntax checks.
        /// </summary>
        private MassUserProfileMigrationOperation GetOperation(List<string> csvLine)
        {
            MassUserProfileMigrationOperation operation = new MassUserProfileMigrationOperation()
            {
                blocking = null,
                validation = null,
                sourceCvdName = csvLine[(int)CsvFormat.MachineName],
                pendingTargetName = csvLine[(int)CsvFormat.PendingMachineName],
                newCvdName = csvLine[(int)CsvFormat.NewMachineName],

                domain = MassOperation.GetDomainName(csvLine[(int)CsvFormat.Domain], parameters.domainJoinDomain, csvLine[(int)CsvFormat.MachineName]),
                ou = Utils.CreateOUString(MassOperation.GetOuName(csvLine[(int)CsvFormat.OU], parameters.domainJoinOU, csvLine[(int)CsvFormat.MachineName]))
            };
            RunSyntaxValidataions(operation);
            return operation;
        }

        /// <summary>
        /// A SyntaxException from either check marks both this row and the whole run as blocking.
        /// The message, with commas and line breaks removed, is appended to validation; null plus
        /// text yields just the text.
        /// </summary>
        private void RunSyntaxValidataions(MassUserProfileMigrationOperation operation)
        {
            try
            {
                CheckForCsvDuplicates(operation);
                Utils.CheckNewMachineName(operation.newCvdName);
            }
            catch (SyntaxException e)
            {
                parameters.blocking = true;
                operation.blocking = true;
                operation.validation += Utils.NormalizeForCsv(e.Message);
            }
        }

        /// <summary>
        /// Each name is recorded right after its own check, so the order matters: if the source
        /// name repeats, the exception leaves this row's new name and target unrecorded. Example:
        /// with rows (A,P1,N1) and (A,P2,N2), the second row is flagged, and a later row (B,P2,N3)
        /// is then not flagged for P2.
        /// </summary>
        private void CheckForCsvDuplicates(MassUserProfileMigrationOperation operation)
        {
            writeVerboseInformation(string.Concat("Checking Duplications for source cvd " + operation.sourceCvdName));
            if (cvdsInCsv.Contains(operation.sourceCvdName))
            {
                throw new SyntaxException(string.Format("Source CVD {0} appears multiple times in CSV.", operation.sourceCvdName));
            }

            cvdsInCsv.Add(operation.sourceCvdName);

            writeVerboseInformation("Checking Duplications for target cvd " + operation.newCvdName);
            // An empty new name is exempt from the repeat check, so several rows may leave it
            // blank; it is still added to the set.
            if (!string.IsNullOrEmpty(operation.newCvdName) && newCvdNamesInCsv.Contains(operation.newCvdName))
            {
                throw new SyntaxException(string.Format("New CVD name {0} appears multiple times in CSV.", operation.newCvdName));
            }

            newCvdNamesInCsv.Add(operation.newCvdName);

            writeVerboseInformation("Checking Duplications for target device " + operation.pendingTargetName);
            if (targetMachineNames.Contains(operation.pendingTargetName))
            {
                throw new SyntaxException(string.Format("Target device name {0} appears multiple times in CSV.", operation.pendingTargetName));
            }

            targetMachineNames.Add(operation.pendingTargetName);
        }

        private void writeVerboseInformation (string verboseInformation)
        {
            if (verboseLevelOutput)
            {
                outStream.WriteLine(verboseInformation);
            }
        }

        /// <summary>
        /// Pages through all pending containers. After each page the index advances, and the loop
        /// stops once it is past the page count of the latest reply; if the index starts at 1 and
        /// the server reports 3 pages, pages 1, 2 and 3 are fetched.
        /// </summary>
        private void AddAllDevices()
        {
            PageProperties props = new PageProperties();
            outStream.WriteLine("Querying pending devices...");
            QueryPage<ContainerInfo> resultPage;
            do
            {
                resultPage = adminApi.NextContainers(ContainerType.Pending, props);
                IList<ContainerInfo> newContainers = resultPage.Elements;
                foreach (ContainerInfo containerInfo in newContainers)
                {
                    AddContainer(containerInfo);
                }

                ++props.PageIndex;
            } while (props.PageIndex <= resultPage.PageCount);
        }

        /// <summary>
        /// Looks up each distinct source name once. A SyntaxException marks that row and the run as
        /// blocking, while any other exception propagates out of InvokeOperations.
        /// </summary>
        private void AddCvdInfoToOperations()
        {
            outStream.WriteLine("Querying CVDs...");
            foreach (string cvdName in cvds.Keys)
            {
                try
                {
                    cvds[cvdName].cvdInfo = MassOperation.adminApiUtils.GetCvdInfo(cvdName);
                }
                catch (SyntaxException e)
                {
                    parameters.blocking = true;
                    cvds[cvdName].blocking = true;
                    cvds[cvdName].validation += e.Message;
                }
            }
        }

        private void GetDevicesAndCvds()
        {
            AddAllDevices();
            AddCvdInfoToOperations();
        }

        /// <summary>
        /// Lists are kept per name because several pending devices can share a machine name;
        /// FindMatchingContainer later rejects that case.
        /// </summary>
        private void AddContainer(ContainerInfo containerInfo)
        {
            string machineName = containerInfo.MachineName;
            if (!(machineNameToContainers.ContainsKey(machineName)))
            {
                machineNameToContainers[machineName] = new List<ContainerInfo>();
            }

            machineNameToContainers[machineName].Add(containerInfo);
        }

        /// <summary>
        /// The collection is resolved before migrating because AddCvdToCollection needs it for each
        /// row. The result file is written even when Migrate aborts, so every parsed row still
        /// appears with its validation text.
        /// </summary>
        private void Invoke()
        {
            outStream.WriteLine("Invoking operations...");
            collectionId = MassOperation.GetCollectionId(parameters.newCollectionName, parameters.newCollectionDescription);

            Migrate();

            using (StreamWriter outputFile = new StreamWriter(parameters.outputCsvPath))
            {
                WriteResults(outputFile);
            }
        }

        private void WriteResults(TextWriter textWriter)
        {
            textWriter.WriteLine("Source CVD Name, Target (Pending) Machine Name, New Machine Name, Domain, OU, Validation Details, Blocking, TaskId, Notes");
            foreach (MassUserProfileMigrationOperation o in operationList)
            {
                WriteResult(o, textWriter);
            }
        }

        /// <summary>
        /// Gate for the whole run: any blocking row stops all rows. Otherwise rows run one by one
        /// in CSV order, each wrapped by SafeMigrate, so one failure does not stop the rest.
        /// </summary>
        private void Migrate()
        {
            if (parameters.blocking)
            {
                outStream.WriteLine("At least one blocking validation, aborting the migration");
                return;
            }

            if (!(parameters.shouldIgnoreWarnings))
            {
                // Unless warnings are ignored, a row whose blocking flag is false, as opposed to
                // true or null, also stops the run.
                if (operationList.Exists(op => op.blocking == false))
                {
                    outStream.WriteLine("At least one warning validation, aborting the migration");
                    return;
                }
            }

            outStream.WriteLine("Invoking migration operations...");
            foreach (MassUserProfileMigrationOperation operation in operationList)
            {
                SafeMigrate(operation);
            }
        }

        /// <summary>
        /// Any exception from the row's steps is caught here. The message, with commas and line
        /// breaks removed, goes to standard error and is put in front of the row's note, and the
        /// failure counter rises. A row that reaches the end counts as successful, including in
        /// validate mode, where no task is returned.
        /// </summary>
        private void SafeMigrate(MassUserProfileMigrationOperation operation)
        {
            try
            {
                operation.taskInfo = Migrate(operation);
                ++successfulTasks;
            }
            catch (Exception e)
            {
                var error = string.Format(" Failed to migrate {0}, exception: {1}", operation.sourceCvdName, NormalizeForCsv(GetError(e)));
                Console.Error.WriteLine(error);
                operation.note = string.Format("{0}. {1}", error, operation.note);
                ++failedTasks;
            }
        }

        /// <summary>
        /// Fault exceptions from the management server carry their detail in the fault code, so
        /// they are described through that helper; other exceptions use their message.
        /// </summary>
        private static string GetError(Exception e)
        {
            return (e is FaultException<ManagementServerFaultCode>) ? ManagementServerFaultCode.GetExceptionDescription(e) : e.Message;
        }

        /// <summary>
        /// Each step depends on the one before it. FindMatchingContainer sets selectedDeviceInfo,
        /// which validation, the command and the assign call all read, and validation sets
        /// allowDecrypted for the assign call. A throw at any step ends the row before the later
        /// steps run.
        /// </summary>
        private TaskInfo Migrate(MassUserProfileMigrationOperation operation)
        {
            FindMatchingContainer(operation);
            ManagementCvdInfo pvd = GetPvd(operation);
            DomainInfo domainInfo = BuildDomainInfo(operation);
            ValidateDeviceAndCvdItems(operation, pvd, domainInfo);
            // The command runs, and the CVD is added to the collection and its comment updated,
            // before the final assign call; in validate mode these steps are skipped.
            if (!parameters.validate)
            {
                RunCommandForMigration(operation.selectedDeviceInfo, pvd);
                AddCvdToCollection(pvd.PvdId);
                UpdateComment(pvd.PvdId, operation);
            }
            return ValidateAndMigrate(operation, pvd, domainInfo);
        }

        /// <summary>
        /// Does nothing when no pre-operation command is configured. Otherwise it runs the command
        /// through cmd.exe with the target machine name and the CVD volume, and waits with no time
        /// limit. A non-zero exit code throws, so the CVD is then neither added to the collection
        /// nor assigned.
        /// </summary>
        private void RunCommandForMigration(ContainerInfo container, ManagementCvdInfo cvd)
        {
            writeVerboseInformation("Preparing command for migration");
            if (parameters.preOperationCommand == null)
            {
                return;
            }

            CheckCommandArgument(container.MachineName);
            CheckCommandArgument(cvd.Volume == null ? null : cvd.Volume.ToString());

            string app = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\cmd.exe";
            // For command prep.cmd and machine PC01, the arguments are /c "prep.cmd" PC01 followed
            // by the volume text, which is empty when the volume is null.
            var args = string.Format(@"/c ""{0}"" {1} {2}", parameters.preOperationCommand, container.MachineName, cvd.Volume);
            writeVerboseInformation("Runing command for migration");
            Process p = Process.Start(app, args);

            p.WaitForExit();
            writeVerboseInformation("Migration command finished with code: " + p.ExitCode);

            if (p.ExitCode != 0)
            {
                throw new Exception(string.Format("Failed to execute '{0}', args '{1}', exit code {2}", app, args, p.ExitCode));
            }
        }

        private static void CheckCommandArgument(string value)
        {
            if (value != null && value.IndexOfAny(CommandMetaCharacters) >= 0)
            {
                throw new Exception(string.Format("Unsafe characters in command argument '{0}'", value));
            }
        }

        /// <summary>
        /// Collects MAC address values from the device characteristics, skipping values that start
        /// with an asterisk, stripping colons and dropping repeats. For example, 00:11:22:33:44:55
        /// becomes 001122334455, and several addresses are joined with semicolons. N/A is returned
        /// when there is no device or no characteristics.
        /// </summary>
        private string GetMacString(ContainerInfo container)
        {
            if (container == null)
            {
                return "N/A";
            }

            ContainerCharacteristics admChar = adminApi.GetContainerCharacteristics(container.ContainerId);
            if (admChar.SingleCharacteristic == null)
            {
                return "N/A";
            }

            HashSet<string> macAddresses = new HashSet<string>();

            List<SingleCharacteristic> characteristics = new List<SingleCharacteristic>(admChar.SingleCharacteristic);

            foreach (SingleCharacteristic singleChar in characteristics)
            {
                if (singleChar.Name.EndsWith(".MACAddress") && !singleChar.Value.StartsWith("*"))
                {
                    macAddresses.Add(singleChar.Value.Replace(":", ""));
                }
            }

            return string.Join(";", macAddresses.ToArray());
        }

        /// <summary>
        /// Any failure reading the BIOS value from the characteristics returns NA; a failure
        /// fetching the characteristics themselves is not caught here.
        /// </summary>
        private string GetSerialNumberString(ContainerInfo container)
        {
            if (container == null)
            {
                return "N/A";
            }

            ContainerCharacteristics admChar = adminApi.GetContainerCharacteristics(container.ContainerId);

            try
            {
                return ContainerCharacteristicsUtils.GetBiosFrom(admChar);
            }
            catch (Exception)
            {
                return "NA";
            }
        }

        /// <summary>
        /// In validate mode no assignment happens and null is returned, which is recorded as No
        /// task. Otherwise the pending device is assigned to the source CVD with the same empty
        /// list for both policy-list arguments, unicast-only forced, the domain info (null when no
        /// new name is given) and the decryption flag set by validation.
        /// </summary>
        private TaskInfo ValidateAndMigrate(MassUserProfileMigrationOperation operation, ManagementCvdInfo cvd, DomainInfo domainInfo)
        {
            IList<ImageIdentifier> emptyPolciyList = new List<ImageIdentifier>();

            writeVerboseInformation("parameters.validate = " + parameters.validate);
            if (parameters.validate)
            {
                return null;
            }

            writeVerboseInformation("Running AssignContainerToAnExistingCvd");
            return adminApi.AssignContainerToAnExistingCvd(
                    operation.selectedDeviceInfo.ContainerId,
                    cvd.PvdId,
                    null,
                    emptyPolciyList,
                    emptyPolciyList,
                    domainInfo,
                    /*forceUnicastOnly*/ true,
                    operation.allowDecrypted);
        }

        /// <summary>
        /// Any failure is wrapped in a new exception whose text has commas and line breaks removed,
        /// so it can go into the CSV note through SafeMigrate.
        /// </summary>
        private void AddCvdToCollection(PvdId pvdId)
        {
            writeVerboseInformation("Adding cvdid " + pvdId.Id + " to cvds collection");
            try
            {
                adminApi.AddCvdsToCollection(collectionId, new List<PvdId> { pvdId });
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to add CVD to collection: {0}", NormalizeForCsv(e.Message)));
            }
        }

        /// <summary>
        /// Removes commas, line feeds and carriage returns instead of quoting them; a,b followed by
        /// a line break and c becomes abc.
        /// </summary>
        private string NormalizeForCsv(string message)
        {
            message = message.Replace(",", "");
            message = message.Replace("\n", "");
            return message.Replace("\r", "");
        }

        /// <summary>
        /// Appends the target's serial number and MAC list to the row's note and sends that text as
        /// the CVD comment. A note longer than 150 characters is cut to its first 149 before
        /// sending, while the full note stays on the row and goes to the result CSV; a note of
        /// exactly 150 characters is sent whole.
        /// </summary>
        private void UpdateComment(PvdId pvdId, MassUserProfileMigrationOperation operation)
        {
            writeVerboseInformation("Updating comment for cvdid " + pvdId.Id);
            try
            {
                operation.note = string.Format("{0}; target serial#: {1}; target MACs: [{2}]", operation.note, GetSerialNumberString(operation.selectedDeviceInfo), GetMacString(operation.selectedDeviceInfo));
                var commentLength = operation.note.Length;
                var commentToPut = (commentLength > 150) ? operation.note.Substring(0, 149) : operation.note;
                adminApi.UpdateCvdComment(pvdId, commentToPut);
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to update comment for CVD: {0}", NormalizeForCsv(e.Message)));
            }
        }

        /// <summary>
        /// Asks the server to validate assigning this device to the CVD. allowDecrypted becomes
        /// true when any reported problem has one of the two encryption-changed codes, and it is
        /// passed on to the assign call. If the assignment or drive result is invalid, the combined
        /// text replaces the row's validation. It throws only when warnings are not ignored;
        /// otherwise the row goes on.
        /// </summary>
        private void ValidateDeviceAndCvdItems(MassUserProfileMigrationOperation operation, ManagementCvdInfo cvd, DomainInfo domainInfo)
        {
            writeVerboseInformation("calling ValidateBiLessRebaseUOnly for  " + operation.selectedDeviceInfo);
            AssignmentAndDriveCompatibilityValidationResult result = adminApi.ValidateBiLessRebaseUOnly(
                    operation.selectedDeviceInfo.ContainerId,
                    cvd.PvdId,
                    domainInfo
            );

            writeVerboseInformation("Setting allow decrypted value");
            operation.allowDecrypted = result.AssignmentCompatibilityValidationResult.ValidationProblems.Count(
                x => x.Code == ValidationProblemCode.BePolicyFileKeyValueEncryptionChanged ||
                     x.Code == ValidationProblemCode.BePolicyKeyValueEncryptionChanged) > 0;

            writeVerboseInformation("Checking: AssignmentCompatibilityValidationResult = " + result.AssignmentCompatibilityValidationResult.IsValid() + " , DriveCompatibilityValidationResult = " + result.DriveCompatibilityValidationResult.Valid);
            if (!result.AssignmentCompatibilityValidationResult.IsValid() ||
                !result.DriveCompatibilityValidationResult.Valid)
            {
                String message = "Validations failed: ";
                if (!result.AssignmentCompatibilityValidationResult.IsValid())
                {
                    message = string.Format("{0} {1}", message, result.AssignmentCompatibilityValidationResult);
                }

                if (!result.DriveCompatibilityValidationResult.Valid)
                {
                    message = string.Format("{0}  {1}", message, result.DriveCompatibilityValidationResult);
                }

                operation.validation = message;
                if (!parameters.shouldIgnoreWarnings)
                {
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Requires exactly one pending device with the target name. The chosen device is removed
        /// from its list afterwards, so a second lookup of the same name would find none.
        /// </summary>
        private void FindMatchingContainer(MassUserProfileMigrationOperation operation)
        {
            writeVerboseInformation("Checking for pending devive named  " + operation.pendingTargetName);
            if (!(machineNameToContainers.ContainsKey(operation.pendingTargetName)))
            {
                var msg = String.Format("No pending device with the name {0} is available.", operation.pendingTargetName);
                throw new Exception(msg);
            }

            IList<ContainerInfo> machineMatchingContainers = (machineNameToContainers[operation.pendingTargetName]);
            writeVerboseInformation("Matching containers count = " + machineMatchingContainers.Count);
            if (machineMatchingContainers.Count != 1)
            {
                throw new Exception(String.Format("Invalid number of devices with name {0}. Expected: {1} . Actual: {2}.",
                               operation.pendingTargetName, 1, machineMatchingContainers.Count));
            }

            writeVerboseInformation("Setting selected device info to:  " + machineMatchingContainers[0]);
            operation.selectedDeviceInfo = machineMatchingContainers[0];
            writeVerboseInformation("Deleting device " + machineMatchingContainers[0].MachineName + " from matching devices list");
            machineMatchingContainers.RemoveAt(0);
        }

        /// <summary>
        /// The info is stored on, and read back from, the operation the name map holds for this
        /// source name, which for a repeated name is the last such row.
        /// </summary>
        private ManagementCvdInfo GetPvd(MassUserProfileMigrationOperation operation)
        {
            writeVerboseInformation("Getting cvd info for cvd " + operation.sourceCvdName);
            return cvds[operation.sourceCvdName].cvdInfo;
        }

        /// <summary>
        /// A blank new name means no rename or domain-join data, so null is returned and passed to
        /// both validation and the assign call. Otherwise the domain join uses the run's
        /// credentials, marks the machine as a domain member and sends null for an empty OU.
        /// </summary>
        private DomainInfo BuildDomainInfo(MassUserProfileMigrationOperation operation)
        {
            writeVerboseInformation("Building domain info for new cvd  " + operation.newCvdName);
            if (string.IsNullOrEmpty(operation.newCvdName))
            {
                return null;
            }

            return new DomainInfo
            {
                MachineName = operation.newCvdName,
                DomainName = operation.domain,
                User = parameters.domainJoinUsername,
                Password = parameters.domainJoinPassword,
                OU = string.IsNullOrEmpty(operation.ou) ? null : operation.ou,
                DomainMember = true,
            };
        }

        /// <summary>
        /// Closing goes through the concrete proxy type. Any exception, including a failed cast, is
        /// swallowed, and the field is cleared either way, so a second call does nothing.
        /// </summary>
        private void SafeCloseConnection()
        {
            if (adminApi != null)
            {
                try
                {
                    ((AdminApiProxy)adminApi).Close();
                }
                catch { }
                adminApi = null;
            }
        }
    }

    /// <summary>
    /// One CSV row and everything learned about it during the run; it is both the unit of work and
    /// the source of its result row.
    /// </summary>
    public class MassUserProfileMigrationOperation
    {
        public string sourceCvdName;
        public string pendingTargetName;
        public string newCvdName;
        public string domain;
        public string ou;
        public string note;
        /// <summary>
        /// Null until a check fails, then true for a blocking problem; validation holds the
        /// accumulated problem text.
        /// </summary>
        public bool? blocking;
        public bool allowDecrypted;
        public string validation;

        /// <summary>
        /// Null in validate mode or when the row failed; it prints as No task.
        /// </summary>
        public TaskInfo taskInfo;
        public ManagementCvdInfo cvdInfo;
        public ContainerInfo selectedDeviceInfo;

        /// <summary>
        /// Rows whose field count differs from this are skipped during parsing.
        /// </summary>
        public static int inputNumOfFields = 8;
    }
}
