/*
 * Runs a bulk migration driven by a CSV file in which each row names a source CVD, a target device
 * model and optional new machine name, base layer, domain, OU and note. InvokeOperations runs four
 * phases in a fixed order: parse and de-duplicate the CSV, load the pending devices grouped by
 * model and the non-archived CVDs, migrate each row, then print a summary. Each row takes one
 * pending device of its model and may run a pre-operation command. It then adds the CVD to a
 * collection, updates its comment and assigns the device, writing one result line to the output
 * CSV. A failing row is recorded and the loop continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.MassOperation
{
    public class MassMigrationLogic : IMassOperation
    {
        /// <summary>
        /// Column order of an input line. Each member's ordinal is used as the index into the
        /// parsed items, so reordering members changes which CSV column feeds which field.
        /// </summary>
        public enum csvFormat
        {
            MachineName,
            MachineModel,
            NewMachineName,
            BaseLayerId,
            BaseLayerVersion,
            Domain,
            OU,
            Note,
        }

        private MassOperationParameters parameters;

        private List<MassMigrationOperation> migrationOperationList = new List<MassMigrationOperation>();
        /// <summary>
        /// Pending devices grouped by model name, ignoring case. FindMatchingContainer removes from
        /// the front of each list, so each device is handed to at most one row.
        /// </summary>
        private Dictionary<string, List<ContainerInfo>> modelToContainers = new Dictionary<string, List<ContainerInfo>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-archived CVDs by name. A name that appears more than once is removed from here and
        /// kept in duplicateCvds instead.
        /// </summary>
        private Dictionary<string, ManagementCvdInfo> cvds = new Dictionary<string, ManagementCvdInfo>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> duplicateCvds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names already seen while parsing, used to reject repeated source CVDs and repeated new
        /// names.
        /// </summary>
        private HashSet<string> cvdsInCsv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> newCvdNamesInCsv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private IAdminApi adminApi;
        private CollectionId collectionId;
        /// <summary>
        /// Counts of rows whose migration completed or threw, reported by PrintSumMessage.
        /// </summary>
        private int successfulTasks = 0;
        private int failedTasks = 0;
        private TextWriter outStream;
        private TextWriter errorStream;

        public MassMigrationLogic()
        {
        }

        /// <summary>
        /// Stores the arguments in fields that every later phase reads. Per-row failures are
        /// counted rather than returned, so the result is 0 whenever the phases finish. A missing
        /// input file or a duplicate CSV entry throws out of ParseInputCsv before any migration
        /// runs.
        /// </summary>
        public int InvokeOperations(IAdminApi adminApi, MassOperationParameters parameters, TextWriter outStream, TextWriter errorStream)
        {
            this.adminApi = adminApi;
            this.parameters = parameters;
            this.outStream = outStream;
            this.errorStream = errorStream;

            ParseInputCsv();

            GetDevicesAndCvds();

            Migrate();

            PrintSumMessage();

            return 0;
        }

        private void PrintSumMessage()
        {
            // The error line depends only on parameters.blocking; otherwise the success and
            // failure counts are printed.
            if (this.parameters.blocking)
            {
                outStream.WriteLine("Error: at least one blocking validation. Operation aborted.");
            }
            else
            {
                outStream.WriteLine("Done: {0} migration operations were invoked successfully, {1} failed.", successfulTasks, failedTasks);
            }
            outStream.WriteLine("For more details see {0}", parameters.outputCsvPath);
        }

        private void ParseInputCsv()
        {
            outStream.WriteLine("Parsing {0}", parameters.inputCsvPath);

            if (!File.Exists(parameters.inputCsvPath))
            {
                throw new SyntaxException("Input CSV file doesn't exist.");
            }

            using (StreamReader sr = new StreamReader(parameters.inputCsvPath))
            {
                while (true)
                {
                    string line = sr.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    // Lines starting with # are comments. A blank line does not start with # and
                    // is passed on to ParseInputLine.
                    if (!line.StartsWith("#"))
                    {   // this not a comment line
                        ParseInputLine(line);
                    }
                }
            }

            outStream.WriteLine("Parsed {0} migration records", migrationOperationList.Count);
        }

        private void ParseInputLine(string line)
        {
            List<string> items = Utils.ParseCsvLineItems(line);

            // Rows with any other column count are reported and skipped without stopping the
            // parse; the warning quotes the line's text.
            if (items.Count == MassMigrationOperation.inputNumOfFields)
            {
                MassMigrationOperation operation = GetOperation(items);
                migrationOperationList.Add(operation);
            }
            else
            {
                outStream.WriteLine(string.Format("Warning: CSV was malformed in line {0}. Expected columns: {1} ; Line columns: {2}. Skipping.", line, MassMigrationOperation.inputNumOfFields, items.Count));
            }
        }

        private MassMigrationOperation GetOperation(List<string> csvLine)
        {
            MassMigrationOperation operation = new MassMigrationOperation();

            operation.sourceCvdName = csvLine[(int)csvFormat.MachineName];
            operation.targetDeviceModel = csvLine[(int)csvFormat.MachineModel];
            operation.newCvdName = csvLine[(int)csvFormat.NewMachineName];
            // The base layer ID and version cells are combined into one ImageIdentifier by
            // Utils.ParseImageIdentifier.
            operation.imageIdentifier = Utils.ParseImageIdentifier(csvLine[(int)csvFormat.BaseLayerId],
                csvLine[(int)csvFormat.BaseLayerVersion]);
            // Domain and OU come from MassOperation helpers given the row's cell, the matching
            // parameter value and the source CVD name. The OU result is then passed through
            // Utils.CreateOUString.
            operation.domain = MassOperation.GetDomainName(csvLine[(int)csvFormat.Domain], parameters.domainJoinDomain, operation.sourceCvdName);
            operation.ou = Utils.CreateOUString(MassOperation.GetOuName(csvLine[(int)csvFormat.OU], 
                    parameters.domainJoinOU, operation.sourceCvdName));
            operation.note = csvLine[(int)csvFormat.Note];
            // Duplicates are checked per row during parsing, so a repeat throws and aborts the
            // whole run before anything is migrated.
            CheckForCsvDuplicates(operation);


            return operation;
        }

        private void CheckForCsvDuplicates(MassMigrationOperation operation)
        {
            if (cvdsInCsv.Contains(operation.sourceCvdName))
            {
                throw new SyntaxException(string.Format("Source CVD {0} appears multiple times in CSV.", operation.sourceCvdName));
            }
            cvdsInCsv.Add(operation.sourceCvdName);

            // The check is skipped for empty new names, so they may repeat. Two rows with a blank
            // NewMachineName both pass, while rows naming PC01 and pc01 fail because the set
            // ignores case.
            if (!string.IsNullOrEmpty(operation.newCvdName) && newCvdNamesInCsv.Contains(operation.newCvdName))
            {
                throw new SyntaxException(string.Format("New CVD name {0} appears multiple times in CSV.", operation.newCvdName));
            }
            newCvdNamesInCsv.Add(operation.newCvdName);
        }

        private void AddAllDevices()
        {
            // Get All devices
            PageProperties pageProperties = new PageProperties();
            outStream.WriteLine("Querying pending devices...");

            string namePrefix = parameters.targetDeviceNamePrefix;
            // A non-blank prefix is trimmed and lowercased, then matched against the trimmed,
            // lowercased machine name. A null or blank prefix keeps every pending device.
            if (parameters.targetDeviceNamePrefix != null && parameters.targetDeviceNamePrefix.Trim().Length > 0)
            {
                namePrefix = parameters.targetDeviceNamePrefix.Trim().ToLower();
            }
            
            QueryPage<ContainerInfo> page;
            do
            {
                page = adminApi.NextContainers(ContainerType.Pending, pageProperties);
                IList<ContainerInfo> elements = page.Elements;
                
                // Filter out containers that don't match the specified prefix
                if (namePrefix != null && namePrefix.Trim().Length > 0)
                {
                    var elementList = page.Elements;
                    elements = elementList.Where(ci => ci.MachineName.Trim().ToLower().StartsWith(namePrefix)).ToList();
                }
                
                foreach (ContainerInfo cont in elements)
                {
                    AddContainer(cont);
                }

                // Paging stops once the incremented index passes the count reported by the last
                // page. If the index starts at 1 and PageCount is 3, pages 1, 2 and 3 are fetched.
                pageProperties.PageIndex++;
            } while (pageProperties.PageIndex <= page.PageCount);
        }

        private void AddAllCvds()
        {
            // Get All CVDs
            PageProperties pageProperties = new PageProperties();
            outStream.WriteLine("Querying CVDs...");
            QueryPage<ManagementCvdInfo> page;
            do
            {
                // The archive filter is added with archivedOnly false, so only CVDs whose archive
                // date is null are loaded.
                page = adminApi.NextPvds(AddArchiveFilter(pageProperties, false));
                foreach (ManagementCvdInfo cvd in page.Elements)
                {
                    SafeAdd(cvds, duplicateCvds, cvd.Name, cvd);
                }

                pageProperties.PageIndex++;
            } while (pageProperties.PageIndex <= page.PageCount);
        }

        private PageProperties AddArchiveFilter(PageProperties pageProperties,
            bool archivedOnly)
        {
            // Any filter already on the page properties becomes one operand of a new And
            // expression, and the archive-date condition is added beside it.
            FilterAndExpression filterExpression = FilterExpressions.And();

            if (pageProperties.Filter != null)
            {
                filterExpression.FilterExpressions.Add(pageProperties.Filter);
            }

            pageProperties.Filter = filterExpression;
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE,
                                                                               (archivedOnly)
                                                                                   ? QueryFilterOperator.Neq
                                                                                   : QueryFilterOperator.Eq, null));
            return pageProperties;
        }

        private void GetDevicesAndCvds()
        {
            AddAllDevices();
            AddAllCvds();
        }

        private void AddContainer(ContainerInfo containerInfo)
        {
            string machineModel = containerInfo.MachineModelName;

            if (!modelToContainers.ContainsKey(machineModel))
            {
                modelToContainers[machineModel] = new List<ContainerInfo>();
            }
            modelToContainers[machineModel].Add(containerInfo);
        }

        /// <summary>
        /// Keeps a key only while it is unique. The first object is stored, a second removes the
        /// entry and moves the key to duplicates, and later ones are ignored. CVDs named A, B, A
        /// leave only B in the map and A in duplicates.
        /// </summary>
        private void SafeAdd<T>(Dictionary<string, T> map, HashSet<string> duplicates, string key, T obj)
        {
            if (duplicates.Contains(key))
            {
                return;
            }

            if (map.ContainsKey(key))
            {
                map.Remove(key);
                duplicates.Add(key);
                return;
            }

            map[key] = obj;
        }

        private void Migrate()
        {
            // The collection ID is obtained once and shared by every row.
            collectionId = MassOperation.GetCollectionId(parameters.newCollectionName, parameters.newCollectionDescription);
            outStream.WriteLine("Invoking migration operations...");

            using (StreamWriter outputStream = new StreamWriter(parameters.outputCsvPath))
            {
                // Nine columns: WriteCurrentOperation writes the first four, and either
                // WriteSuccessFields or WriteErrorFields writes the other five to complete the
                // line.
                outputStream.WriteLine("Source CVD Name, Target Device Model, New Machine Name, BI ID, Target Device Name, Comment, Result, Task ID, Details");

                foreach (MassMigrationOperation operation in migrationOperationList)
                {
                    // Rows run in CSV order, which also decides which pending device each row
                    // receives.
                    SafeMigrate(outputStream, operation);
                }
            }
        }

        void SafeMigrate(StreamWriter outputStream, MassMigrationOperation operation)
        {
            try
            {
                // The input fields are written before the attempt, so the result line keeps them
                // even when migration throws.
                WriteCurrentOperation(outputStream, operation);

                TaskInfo task = Migrate(operation);

                WriteSuccessFields(outputStream, operation, task);

                successfulTasks++;
            }
            catch (Exception e)
            {
                // The failure goes to the console error stream as well as the Details column. It
                // is not rethrown, so the next row still runs.
                Console.Error.WriteLine("Failed to migrate {0}, exception: {1}", operation.sourceCvdName, e);
                WriteErrorFields(outputStream, operation, e);

                failedTasks++;
            }
        }

        private void WriteCurrentOperation(StreamWriter outputStream, MassMigrationOperation operation)
        {
            outputStream.Write(String.Format("{0},{1},{2},{3},",
                                    operation.sourceCvdName,
                                    operation.targetDeviceModel,
                                    operation.newCvdName,
                                    operation.imageIdentifier));
        }

        private void WriteSuccessFields(StreamWriter outputStream, MassMigrationOperation operation, TaskInfo task)
        {
            // The trailing comma leaves Details empty. If UpdateComment was reached, the note
            // already includes the serial and MAC text it added.
            outputStream.WriteLine(String.Format("{0},{1},OK,{2},",
                                                operation.selectedDeviceInfo != null ? operation.selectedDeviceInfo.MachineName : "N/A",
                                                operation.note,
                                                task == null ? "No task" : task.TaskId.ToString()));
        }

        private void WriteErrorFields(StreamWriter outputStream, MassMigrationOperation operation, Exception e)
        {
            outputStream.WriteLine(String.Format("{0},{1},ERROR,N/A,{2}",
                                                operation.selectedDeviceInfo != null ? operation.selectedDeviceInfo.MachineName : "N/A",
                                                operation.note,
                                                NormalizeForCsv(GetError(e))));
        }
        private static string GetError(Exception e)
        {
            if (e is FaultException<ManagementServerFaultCode>)
            {
                // Management fault exceptions are described by ManagementServerFaultCode; other
                // exceptions contribute their message.
                return ManagementServerFaultCode.GetExceptionDescription(e);
            }

            return e.Message;
        }

        private TaskInfo Migrate(MassMigrationOperation operation)
        {
            // The steps run in order, and any exception skips the rest of the row.
            // FindMatchingContainer removes the device from the pool, so a row that fails later
            // still uses up that device.
            ValidateDeviceAndCvdItems(operation);

            FindMatchingContainer(operation);

            ManagementCvdInfo cvd = GetPvd(operation);

            RunCommandForMigration(operation.selectedDeviceInfo, cvd);

            AddCvdToCollection(cvd.PvdId);

            UpdateComment(cvd.PvdId, operation);

            TaskInfo task = ValidateAndReassign(operation, cvd);

            return task;
        }

        private void RunCommandForMigration(ContainerInfo container, ManagementCvdInfo cvd)
        {
            // With no pre-operation command configured this step does nothing.
            if (parameters.preOperationCommand == null)
                return;

            string cmdFile = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\cmd.exe";
            // Runs the command through cmd.exe /c, passing the selected device's machine name and
            // the CVD's volume as two caret-escaped arguments. A non-zero exit code fails the row
            // before the CVD is changed.
            string args = string.Format("/c \"{0}\" {1} {2}", parameters.preOperationCommand,
                EscapeForCmd(container.MachineName), EscapeForCmd(Convert.ToString(cvd.Volume)));
            Process process = Process.Start(cmdFile, args);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception(string.Format("Failed to execute '{0}', args '{1}', exit code {2}", cmdFile, args, process.ExitCode));
            }
        }

        private static string EscapeForCmd(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Double quotes are removed and each of ^ & | < > ( ) gets a caret prefix so cmd reads
            // it literally; A&B(1) becomes A^&B^(1^).
            return Regex.Replace(value.Replace("\"", ""), "[\\^&|<>()]", "^$0");
        }

        string GetMacString(ContainerInfo container)
        {
            if (container == null)
            {
                return "N/A";
            }

            ContainerCharacteristics containerCharacteristics = adminApi.GetContainerCharacteristics(container.ContainerId);

            if (containerCharacteristics.SingleCharacteristic == null)
            {
                return "N/A";
            }

            HashSet<string> interfaceNames = new HashSet<string>();

            List<SingleCharacteristic> singleList = new List<SingleCharacteristic>(containerCharacteristics.SingleCharacteristic);
            foreach (SingleCharacteristic single in singleList)
            {
                // Keeps the values of characteristics whose names end in .MACAddress, skipping
                // values that begin with *. Colons are removed and duplicates dropped, so
                // 00:1A:2B:3C:4D:5E becomes 001A2B3C4D5E, and the results are joined with
                // semicolons.
                if (single.Name.EndsWith(".MACAddress") && !single.Value.StartsWith("*"))
                {
                    interfaceNames.Add(single.Value.Replace(":", ""));
                }
            }

            return String.Join(";", interfaceNames.ToArray());
        }

        string GetSerialNumberString(ContainerInfo container)
        {
            if (container == null)
            {
                return "N/A";
            }

            ContainerCharacteristics containerCharacteristics = adminApi.GetContainerCharacteristics(container.ContainerId);

            // Any exception while reading the BIOS value yields NA instead of failing the comment
            // update.
            try
            {
                return ContainerCharacteristicsUtils.GetBiosFrom(containerCharacteristics);
            }
            catch (Exception)
            {
                return "NA";
            }

           
        }
        
        private TaskInfo ValidateAndReassign(MassMigrationOperation operation, ManagementCvdInfo cvd)
        {
            // The same empty list is passed as both compatibility-image arguments, to
            // ValidateRebase and to the assignment.
            IList<ImageIdentifier> compatibilityImages = new List<ImageIdentifier>();
            DomainInfo domainInfo = BuildDomainInfo(operation);

            AssignmentAndDriveCompatibilityValidationResult result = adminApi.ValidateRebase(
                operation.selectedDeviceInfo.ContainerId, cvd.PvdId, operation.imageIdentifier, compatibilityImages,
                compatibilityImages, domainInfo);
            // True when any validation problem reports unmanaged apps or items that are not
            // managed; the flag is passed to the assignment call.
            bool unmanagedItemsFound = result.AssignmentCompatibilityValidationResult.ValidationProblems.Count(x =>
                x.Code == ValidationProblemCode.UnmanagedAppsFound ||
                x.Code == ValidationProblemCode.NotManagedItems) > 0;

            // validate if need and force the operation if allowed
            bool success = result.AssignmentCompatibilityValidationResult.IsValid();
            // An invalid result stops the row unless shouldIgnoreWarnings is set, in which case
            // the assignment goes ahead despite the problems.
            if (!success && !parameters.shouldIgnoreWarnings)
            {
                throw new Exception(string.Format("Validations failed: {0}",
                                                    result.AssignmentCompatibilityValidationResult));
            }

            return adminApi.AssignContainerToAnExistingCvd(
                operation.selectedDeviceInfo.ContainerId, cvd.PvdId, operation.imageIdentifier, compatibilityImages,
                compatibilityImages, domainInfo, false, unmanagedItemsFound);
        }

        private void AddCvdToCollection(PvdId pvdId)
        {
            IList<PvdId> pvdIdList = new List<PvdId> { pvdId };
            try
            {
                adminApi.AddCvdsToCollection(collectionId, pvdIdList);
            }
            catch (Exception e)
            {
                // The failure is rethrown with a message stripped of commas and line breaks, so it
                // fits in the Details field.
                throw new Exception(string.Format("Failed to add CVD to collection: {0}", NormalizeForCsv(e.Message)));
            }            
        }

        /// <summary>
        /// Removes commas and line breaks so that the content fits into a single csv field.
        /// </summary>
        /// <param name="message">The content to write to a csv file.</param>
        /// <returns>The content to write to a csv file.</returns>
        private string NormalizeForCsv(string message)
        {
            // A message such as a,b followed by a CRLF and c becomes abc.
            message = message.Replace(",", "");
            message = message.Replace("\n", "");
            return message.Replace("\r", "");
        }

        private void UpdateComment(PvdId pvdId, MassMigrationOperation operation)
        {
            try
            {
                // The note on the operation is replaced before the API call, so the extended text
                // reaches the output CSV even if UpdateCvdComment fails.
                operation.note = String.Format("{0}; target serial#: {1}; target MACs: [{2}]", operation.note ?? "N/A", GetSerialNumberString(operation.selectedDeviceInfo), GetMacString(operation.selectedDeviceInfo));
                int stringLength = operation.note.Length;
                // Only notes longer than 150 characters are cut, to their first 149. A
                // 150-character note is written whole, and a 200-character note is sent as 149
                // characters.
                string stringToWrite = stringLength > 150 ? operation.note.Substring(0, 149) : operation.note;
                adminApi.UpdateCvdComment(pvdId, stringToWrite);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to update comment for CVD: {0}", NormalizeForCsv(e.Message)));
            }
        }

        private void ValidateDeviceAndCvdItems(MassMigrationOperation operation)
        {
            // Duplicates are checked first because SafeAdd removed such names from cvds, so the
            // next check would wrongly report them as missing.
            if (duplicateCvds.Contains(operation.sourceCvdName))
            {
                throw new Exception(string.Format("Multiple CVDs are named {0}", operation.sourceCvdName));
            }

            if (!cvds.ContainsKey(operation.sourceCvdName))
            {
                throw new Exception(string.Format("No CVD is named {0}", operation.sourceCvdName));
            }
        }

        private void FindMatchingContainer(MassMigrationOperation operation)
        {
            // The message names the prefix when one is set, since the prefix may have filtered out
            // every device of this model.
            if (!modelToContainers.ContainsKey(operation.targetDeviceModel))
            {
                string msg = string.Format("No pending device of model {0} is available.", operation.targetDeviceModel);
                if (this.parameters.targetDeviceNamePrefix != null && this.parameters.targetDeviceNamePrefix.Trim().Length > 0)
                {
                     msg = string.Format("No pending device, with the the specified prefix ({0}), of model {1} is available.", 
                         this.parameters.targetDeviceNamePrefix, operation.targetDeviceModel);
                }
                throw new Exception(msg);
            }

            List<ContainerInfo> containerInfoList = modelToContainers[operation.targetDeviceModel];
            // A model's list is empty once earlier rows have taken every device of that model.
            if (containerInfoList.Count == 0)
            {
                throw new Exception(string.Format("Out of pending devices of model {0}.", operation.targetDeviceModel));
            }

            operation.selectedDeviceInfo = containerInfoList[0];
            containerInfoList.RemoveAt(0);
        }

        private ManagementCvdInfo GetPvd(MassMigrationOperation operation)
        {
            // The lookup cannot miss here, because ValidateDeviceAndCvdItems has already confirmed
            // that the name is in cvds.
            return cvds[operation.sourceCvdName];
        }

        private DomainInfo BuildDomainInfo(MassMigrationOperation operation)
        {
            // Without a new machine name no domain information is built, so null is passed to
            // validation and to the assignment.
            if (string.IsNullOrEmpty(operation.newCvdName))
            {
                return null;
            }

            DomainInfo domainInfo = new DomainInfo
            {
                MachineName = operation.newCvdName,
                DomainName = operation.domain,
                User = parameters.domainJoinUsername,
                Password = parameters.domainJoinPassword,
                OU = operation.ou,
                DomainMember = true
            };

            return domainInfo;
        }
    }
}
