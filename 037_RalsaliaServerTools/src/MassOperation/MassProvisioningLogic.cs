/*
 * Reads provisioning rows from an input CSV, checks them against the server, optionally provisions
 * each device and writes a result CSV. InvokeOperations runs a fixed sequence. It parses rows into
 * MassProvisionOperation records, looks up each device, loads all base images and policies page by
 * page, validates, provisions unless only validating, and prints a summary. Each record gathers
 * validation text and a nullable blocking flag as it moves through these stages. The shared
 * parameters.blocking flag is set when syntax checks or device lookup fail, and it stops
 * provisioning for every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using System.Diagnostics;
using System.IO;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.MassWin7Migration;

namespace Ralsalia.Server.Tools.MassOperation
{
    /// <summary>
    /// Holds one CSV row and its progress. A null blocking value means no check has flagged the
    /// row, and a null validation means no message has been added yet. taskInfo is set only when
    /// the provisioning call returns.
    /// </summary>
    public class MassProvisionOperation
    {
        /// <summary>
        /// Volume is the last column at index 8, so every row must have exactly 9 columns.
        /// </summary>
        public static int inputNumOfFields = (int)MassProvisioningLogic.csvFormat.Volume + 1;

        public string name;
        public string newMachineName;
        public string domain;
        public string ou;
        public PolicyIdentifier policy;
        public int volume;
        public bool? blocking;
        public string validation;
        public ContainerInfo deviceInfo;
        public ImageIdentifier imageIdentifier;
        public TaskInfo taskInfo;
    }
    public class MassProvisioningLogic : IMassOperation
    {
        /// <summary>
        /// Column positions in an input row. The members run 0 to 8 one after another, so the
        /// explicit Volume = 8 agrees with the implicit numbering.
        /// </summary>
        public enum csvFormat
        {
            MachineName = 0,
            NewMachineName,
            BaseLayerId,
            BaseLayerVersion,
            Domain,
            OU,
            PolicyId,
            PolicyVersion,
            Volume = 8
        }

         /// <summary>
         /// Rows are kept in file order, and WriteResults writes them in that same order.
         /// </summary>
         private IList<MassProvisionOperation> operationList = new List<MassProvisionOperation>();
         /// <summary>
         /// Keyed by machine name, ignoring case. When a row is checked, its keys are the names of
         /// the earlier rows, which the duplicate check uses. AddDevicesInfoToOperations walks this
         /// dictionary to attach device info.
         /// </summary>
         private Dictionary<String, MassProvisionOperation> devices = new Dictionary<String, MassProvisionOperation>(StringComparer.OrdinalIgnoreCase);
         /// <summary>
         /// AddAllBis fills this set, and ValidateProvisioning checks membership using
         /// ImageIdentifier equality.
         /// </summary>
         private HashSet<ImageIdentifier> bis = new HashSet<ImageIdentifier>();
         /// <summary>
         /// This set is passed to Utils.CheckForNameDuplicates, and nothing else in this class adds
         /// to it.
         /// </summary>
         private HashSet<string> newMachineNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         /// <summary>
         /// Passed as the block list on every DeviceProvisioning call. Nothing in this class adds
         /// to it, so it stays empty.
         /// </summary>
         private IList<ContainerId> blockList = new List<ContainerId>();
         private MassOperationParameters parameters;
         /// <summary>
         /// AddAllPolicies fills this list, and ContainsPolicy searches it one item at a time.
         /// </summary>
         private IList<PolicyIdentifier> policies = new List<PolicyIdentifier>();
         IAdminApi adminApi;
         TextWriter outStream;
         TextWriter errorStream;
         CollectionId collectionId;

        public MassProvisioningLogic()
        {
        }

        /// <summary>
        /// Always returns 0, so results reach the caller only through the console and the output
        /// CSV. Device info must be fetched before Invoke, because ValidateProvisioning skips rows
        /// without it. The BI and policy lists must also be loaded before Invoke. Exceptions from
        /// the steps before Invoke are not caught here, and in that case no output CSV is written.
        /// </summary>
        public int InvokeOperations(IAdminApi adminApi, MassOperationParameters parameters, TextWriter outStream, TextWriter errorStream)
        {
            this.adminApi = adminApi;
            this.parameters = parameters;
            this.outStream = outStream;
            this.errorStream = errorStream;
            ParseInputCsv();
            AddDevicesInfoToOperations();
            AddAllBis();
            AddAllPolicies();
            Invoke();
            PrintSumMessage();
            return 0;
        }

        /// <summary>
        /// The loop body runs at least once. After each page the index is incremented and compared
        /// with the PageCount reported by that page, so the count is re-read on every pass.
        /// </summary>
        private void AddAllPolicies()
        {
            PageProperties pageProperties = new PageProperties();
            outStream.WriteLine("Querying Policis...");
            QueryPage<PolicyInfo> queryPage;
            do
            {
                queryPage = adminApi.NextPolicies(pageProperties);
                foreach (PolicyInfo info in queryPage.Elements)
                {
                    policies.Add(info.PolicyIdentifier);
                }
                pageProperties.PageIndex++;
            } while (pageProperties.PageIndex <= queryPage.PageCount);
        }

        /// <summary>
        /// A row with blocking set to true wins over both other messages, whether or not
        /// validate-only mode is on.
        /// </summary>
        private void PrintSumMessage()
        {
            bool anyBlocking = operationList.Any(op => op.blocking == true);
            if (anyBlocking)
            {
                outStream.WriteLine("Error: at least one blocking validation. Operation aborted.");
            }
            else if (parameters.validate)
            {
                outStream.WriteLine("Done: {0} validation issues found", operationList.Count(op => op.validation != null));
            }
            else
            {
                // Every row without a task counts as failed, including rows that were skipped. For
                // example, 10 rows with 7 tasks prints "7 devices provisioned, 3 failed."
                int successCount = operationList.Count(op => op.taskInfo != null);
                int failureCount = operationList.Count - successCount;
                outStream.WriteLine("Done: {0} devices provisioned, {1} failed.", successCount, failureCount);
            }
            outStream.WriteLine("For more details see {0}", parameters.outputCsvPath);
        }

        private void ParseInputCsv()
        {
            outStream.WriteLine(OutputMessagesConstants.PARSING_INPUT_CSV_FILE_FORMAT, parameters.inputCsvPath);
            List<string> lines = Utils.GetInputCsvLines(parameters.inputCsvPath);
            foreach (var line in lines)
            {
                ParseInputLine(line);
            }
            outStream.WriteLine(OutputMessagesConstants.RECORDS_COUNTER_FORMAT, operationList.Count);
        }

        /// <summary>
        /// A row with the wrong column count only gets a warning and is skipped, so it never
        /// appears in the output CSV.
        /// </summary>
        private void ParseInputLine(string line)
        {
            List<string> splittedData = Utils.ParseCsvLineItems(line);
            if (splittedData.Count == MassProvisionOperation.inputNumOfFields)
            {
                MassProvisionOperation op = GetOperation(splittedData);
                operationList.Add(op);
                // The row is added to devices only after GetOperation, so the duplicate check
                // inside it sees earlier rows only.
                devices[op.name] = op;
                return;
            }
            outStream.WriteLine(String.Format("Warning: CSV was malformed in line {0}. Expected columns: {1} ; Line columns: {2}. Skipping.", line, MassProvisionOperation.inputNumOfFields, splittedData.Count));
        }

        /// <summary>
        /// Exceptions thrown by the Utils parsing helpers are not caught here, so they leave
        /// ParseInputCsv and InvokeOperations.
        /// </summary>
        private MassProvisionOperation GetOperation(List<string> csvLine)
        {
            MassProvisionOperation massProvisionOperation = new MassProvisionOperation()
            {
                blocking = null,
                validation = null,
                taskInfo = null
            };

            massProvisionOperation.name = csvLine[(int)csvFormat.MachineName];
            massProvisionOperation.newMachineName = csvLine[(int)csvFormat.NewMachineName];
            massProvisionOperation.imageIdentifier = Utils.ParseImageIdentifier(csvLine[(int)csvFormat.BaseLayerId], csvLine[(int)csvFormat.BaseLayerVersion]);
            // The CSV domain column is combined with -domainJoinDomain. The result can be null,
            // and ValidateParams then marks the row blocking.
            massProvisionOperation.domain = MassOperation.GetDomainName(csvLine[(int)csvFormat.Domain], parameters.domainJoinDomain, massProvisionOperation.name);
            massProvisionOperation.ou = Utils.CreateOUString(MassOperation.GetOuName(csvLine[(int)csvFormat.OU], parameters.domainJoinOU, massProvisionOperation.name));
            massProvisionOperation.policy = Utils.ParsePolicyId(csvLine[(int)csvFormat.PolicyId], csvLine[(int)csvFormat.PolicyVersion]);
            massProvisionOperation.volume = Utils.GetVolume(csvLine[(int)csvFormat.Volume]);

            // Both checks append to validation with +=, so their messages are joined in the order
            // found, with no separator added here.
            RunSyntaxValidataions(massProvisionOperation);
            ValidateParams(massProvisionOperation);
            return massProvisionOperation;
        }

        /// <summary>
        /// This method and device lookup are the only places that set the run-wide
        /// parameters.blocking. ValidateParams flags only the row.
        /// </summary>
        private void RunSyntaxValidataions(MassProvisionOperation operation)
        {
            try
            {
                Utils.CheckForNameDuplicates(operation.name, operation.newMachineName, devices.Keys.ToList(), newMachineNames);
                Utils.CheckNewMachineName(operation.newMachineName);
            }
            catch (SyntaxException se)
            {
                parameters.blocking = true;
                operation.blocking = true;
                operation.validation += Utils.NormalizeForCsv(se.Message);
            }
        }

        private void ValidateParams(MassProvisionOperation operation)
        {
            // A volume of -1 is treated as automatic (see UpdateVolumeIfAutomatic) and skips the
            // existence check.
            if (operation.volume != -1 && !MassOperation.IsVolumeExist(operation.volume))
            {
                operation.validation += String.Format("Volume ID {0} doesn't exist.", operation.volume);
                operation.blocking = true;
            }
            if (operation.domain == null)
            {
                operation.validation += String.Format("Domain is not defined.");
                operation.blocking = true;
            }
        }

        private void AddDevicesInfoToOperations()
        {
            outStream.WriteLine("Querying Devices...");
            // Assigning a field on each stored value does not change the dictionary, so
            // enumerating its keys here is allowed. Only a SyntaxException is caught. Any other
            // exception leaves InvokeOperations.
            foreach (var name in devices.Keys)
            {
                try
                {
                    devices[name].deviceInfo = MassOperation.adminApiUtils.GetDeviceInfo(name);
                }
                catch (SyntaxException e)
                {
                    parameters.blocking = true;
                    devices[name].blocking = true;
                    devices[name].validation += e.Message;
                }
            }
        }

        private void AddAllBis()
        {
            PageProperties pageProperties = new PageProperties();
            outStream.WriteLine("Querying BIs...");
            QueryPage<BaseImageInfo> queryPage;
            do
            {
                queryPage = adminApi.NextBIs(pageProperties);
                foreach (BaseImageInfo info in queryPage.Elements)
                {
                    bis.Add(info.BiIdentifier);
                }
                pageProperties.PageIndex++;
            } while (pageProperties.PageIndex <= queryPage.PageCount);
        }

        /// <summary>
        /// Exceptions from validation or provisioning are printed, not rethrown. The finally block
        /// writes whatever state the rows reached to outputCsvPath, and StreamWriter replaces any
        /// existing file there.
        /// </summary>
        private void Invoke()
        {
            outStream.WriteLine("Invoking operations...");
            try
            {
                ValidateProvisioning();
                if (!parameters.validate)
                {
                    Provision();
                }
            }
            catch (Exception e)
            {
                outStream.WriteLine("Caught exception: {0}", e);
            }
            finally
            {
                using (TextWriter textWriter = new StreamWriter(parameters.outputCsvPath))
                {
                    WriteResults(textWriter);
                }
            }
        }

        private void WriteResults(TextWriter textWriter)
        {
            // The header has 12 columns, matching placeholders {0} to {11} in WriteResult. Values
            // are written without quoting.
            textWriter.WriteLine("Machine Name, New Machine Name, BI ID, BI Version, Domain, OU, Policy ID, Policy Version, Volume, Validation Details, Blocking, Task ID");
            foreach (MassProvisionOperation massProvisionOperation in operationList)
            {
                WriteResult(massProvisionOperation, textWriter);
            }
        }

        private void WriteResult(MassProvisionOperation massProvisionOperation, TextWriter textWriter)
        {
            // String.Format prints null fields such as domain, validation or a null blocking value
            // as empty cells, and a true blocking value as "True".
            textWriter.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}",
                massProvisionOperation.name,
                massProvisionOperation.newMachineName,
                massProvisionOperation.imageIdentifier.ID,
                massProvisionOperation.imageIdentifier.Version,
                massProvisionOperation.domain,
                massProvisionOperation.ou,
                massProvisionOperation.policy.ID,
                massProvisionOperation.policy.Version,
                Utils.VolumeIdToString(massProvisionOperation.volume),
                massProvisionOperation.validation,
                massProvisionOperation.blocking,
                Utils.GetTaskId(massProvisionOperation.taskInfo));
        }

        /// <summary>
        /// There are two gates. The run-wide blocking flag aborts, and so does any row with
        /// validation text unless -ignoreWarnings is set. For example, a row with a missing domain
        /// is blocked only at row level, yet it still stops the run here through its text. With
        /// warnings ignored, that row is skipped below while the others go on.
        /// </summary>
        private void Provision()
        {
            if (parameters.blocking)
            {
                outStream.WriteLine("At least one blocking validation, aborting the provisioning");
                return;
            }
            if (!parameters.shouldIgnoreWarnings)
            {
                if (operationList.Any(op => op.validation != null))
                {
                    outStream.WriteLine("At least one warning validation, aborting the provisioning");
                    return;
                }
            }
            
            foreach (MassProvisionOperation massProvisionOperation in operationList)
            {
                if (massProvisionOperation.blocking == true)
                {
                    continue;
                }
                // The steps run in order: pre-operation command, then provisioning, then volume
                // refresh. A failure in any step marks the row blocking and moves on to the next
                // row.
                try
                {
                    RunCommand(massProvisionOperation.name);
                    Provision(massProvisionOperation);
                    UpdateVolumeIfAutomatic(massProvisionOperation);
                }
                catch (Exception e)
                {
                    massProvisionOperation.validation += Utils.NormalizeForCsv(String.Format("Caught Exception: {0}", e));
                    massProvisionOperation.blocking = true;
                }
            }    
            AddAllCvdsToCollection();     
        }

        /// <summary>
        /// For a volume of -1, this re-reads the container after provisioning to get its PvdId,
        /// then takes the volume of the first returned CVD. The output CSV then shows the actual
        /// volume and not -1.
        /// </summary>
        private void UpdateVolumeIfAutomatic(MassProvisionOperation massProvisionOperation)
        {
            if (massProvisionOperation.volume != -1)
            {
                return;
            }

            massProvisionOperation.deviceInfo = adminApi.GetContainerInfo(massProvisionOperation.deviceInfo.ContainerId);
            IList<ManagementCvdInfo> infos = adminApi.GetPvds(new List<PvdId> (){ massProvisionOperation.deviceInfo.PvdId });
            massProvisionOperation.volume = infos[0].VolumeId;
        }

        private void AddAllCvdsToCollection()
        {
            // Runs once after the row loop. Every collected PvdId goes into one collection, chosen
            // from the -collectionName and -collectionDescription values.
            collectionId = MassOperation.GetCollectionId(parameters.newCollectionName, parameters.newCollectionDescription);
            IList<PvdId> provisionedCvds = GetProvisionedCvds();
            adminApi.AddCvdsToCollection(collectionId, provisionedCvds);
        }

        /// <summary>
        /// Re-reads container info for each row that is not blocking and has a container, so PvdId
        /// reflects the state after provisioning. It then returns the PvdId of every row whose
        /// deviceInfo holds one.
        /// </summary>
        private IList<PvdId> GetProvisionedCvds()
        {
            foreach (MassProvisionOperation operation in operationList)
            {
                if (operation.blocking == true || operation.deviceInfo.ContainerId == null)
                {
                    continue;
                }

                operation.deviceInfo = adminApi.GetContainerInfo(operation.deviceInfo.ContainerId);
            }
            return operationList.Where(provisioningOp => provisioningOp.deviceInfo.PvdId != null)
                .Select(provisioningOp => provisioningOp.deviceInfo.PvdId)
                .ToList();
        }

        /// <summary>
        /// Makes one provisioning call per device, using the row's image, policy, domain info and
        /// volume. A volume of -1 is passed through unchanged.
        /// </summary>
        private void Provision(MassProvisionOperation op)
        {
            op.taskInfo = adminApi.DeviceProvisioning(new List<ContainerId> { op.deviceInfo.ContainerId }, blockList, op.imageIdentifier, op.policy, BuildDomainInfo(op), op.volume, false);
        }

        /// <summary>
        /// A SyntaxException marks only its own row. Any other exception leaves this loop and is
        /// caught in Invoke, which skips the remaining rows and all provisioning.
        /// </summary>
        private void ValidateProvisioning()
        {
            foreach (MassProvisionOperation op in operationList)
            {
                try
                {
                    ValidateProvisioning(op);
                }
                catch (SyntaxException se)
                {
                    op.validation += Utils.NormalizeForCsv(se.Message);
                    op.blocking = true;
                }
            }   
        }

        private void ValidateProvisioning(MassProvisionOperation massProvisionOperation)
        {
            // A row without deviceInfo had its lookup fail and is already blocking, so no server
            // validation is attempted for it.
            if (massProvisionOperation.deviceInfo == null)
            {
                return;
            }

            if (!bis.Contains(massProvisionOperation.imageIdentifier))
            {
                throw new SyntaxException(String.Format("BI {0} doesn't exist", massProvisionOperation.imageIdentifier));
            }
            // The BI and the policy are checked against the preloaded sets before the server
            // validation call. A missing one throws and becomes a blocking row message.
            if (!ContainsPolicy(policies, massProvisionOperation.policy))
            {
                throw new SyntaxException(String.Format("Policy {0} doesn't exist", massProvisionOperation.policy));
            }
            IList<AssignmentCompatibilityValidationResult> validationResult = adminApi.ValidateDeviceProvisioning(new List<ContainerId> (){massProvisionOperation.deviceInfo.ContainerId}, massProvisionOperation.imageIdentifier, BuildDomainInfo(massProvisionOperation));
            AddValidationFieldsToOp(validationResult, massProvisionOperation);
        }

        /// <summary>
        /// Matches on ID and Version only, not on whole-object equality.
        /// </summary>
        private bool ContainsPolicy(IList<PolicyIdentifier> policies, PolicyIdentifier policy)
        {
            return policies.Any(pol =>
                pol.ID == policy.ID 
                && pol.Version == policy.Version
                );
        }

        private void AddValidationFieldsToOp(IList<AssignmentCompatibilityValidationResult> validationResults, MassProvisionOperation massProvisionOperation)
        {
            foreach (AssignmentCompatibilityValidationResult validationResult in validationResults)
            {
                InsertValidtaionToOp(massProvisionOperation, validationResult);
            }
        }

        /// <summary>
        /// Every result appends its text. Utils.AtleastOneBlocking merges the result with the row's
        /// earlier blocking value.
        /// </summary>
        private void InsertValidtaionToOp(MassProvisionOperation operation, AssignmentCompatibilityValidationResult validation)
        {
            operation.validation += Utils.CreateErrorForCsv(validation);
            operation.blocking = Utils.AtleastOneBlocking(validation, operation.blocking);
        }

        /// <summary>
        /// Runs the configured command through cmd.exe with the machine name as its argument and
        /// waits for it to finish. A non-zero exit code throws, so the row is marked blocking and
        /// is not provisioned. The name is checked for cmd special characters before it goes on the
        /// command line, and a null name skips that check. For example, the command C:\x.bat and
        /// the name pc01 give the arguments /c "C:\x.bat" pc01.
        /// </summary>
        private void RunCommand(string currentName)
        {
            if (parameters.preOperationCommand == null)
            {
                return;
            }

            if (currentName != null && currentName.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '"', '%', '!', '(', ')', '\r', '\n' }) >= 0)
            {
                throw new Exception(String.Format("Invalid characters in machine name '{0}'", currentName));
            }

            string cmdPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\" + "cmd.exe";
            string cmdArgument = String.Format("/c \"{0}\" {1} ", parameters.preOperationCommand, currentName);
            Process process = Process.Start(cmdPath, cmdArgument);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception(String.Format("Failed to execute '{0}', args '{1}', exit code {2}", cmdPath, cmdArgument, process.ExitCode));
            }
        }

        /// <summary>
        /// Returns null when the row has no new machine name, so validation and provisioning then
        /// get no domain info for that row. The credentials come from the run-wide parameters, not
        /// from the row.
        /// </summary>
        private DomainInfo BuildDomainInfo(MassProvisionOperation operation)
        {
            if (String.IsNullOrEmpty(operation.newMachineName))
            {
                return null;
            }
            return new DomainInfo()
            {
                MachineName = operation.newMachineName,
                DomainName = operation.domain,
                User = parameters.domainJoinUsername,
                Password = parameters.domainJoinPassword,
                OU = operation.ou,
                DomainMember = true
            };
        }
    }
}
