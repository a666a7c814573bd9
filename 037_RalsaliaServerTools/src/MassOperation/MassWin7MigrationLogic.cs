using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.MassWin7Migration;

namespace Ralsalia.Server.Tools.MassOperation
{
    /// <summary>
    /// Migrates the Windows OS of each CVD listed in the input CSV to the base layer (and app layers)
    /// of its row: CVDs that get the same layers are validated and migrated as one batch, and one
    /// result row per CSV row is written to the output CSV.
    /// </summary>
    public class MassWin7MigrationLogic : IMassOperation
    {
        public enum csvFormat
        {
            MachineName = 0,
            NewMachineName,
            BaseLayerId,
            BaseLayerVersion,
            Domain,
            OU,
            AppLayers
        }

        private readonly List<MassWin7MigrationOperation> operationList = new List<MassWin7MigrationOperation>();
        private readonly HashSet<string> newMachineNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<ImageIdentifier> bis = new HashSet<ImageIdentifier>();
        private readonly BatchHandler batchHandler = new BatchHandler();
        private MassOperationParameters parameters;
        private IAdminApi adminApi;
        private TextWriter outStream;

        public int InvokeOperations(IAdminApi adminApi, MassOperationParameters parameters, TextWriter outStream, TextWriter errorStream)
        {
            this.adminApi = adminApi;
            this.parameters = parameters;
            this.outStream = outStream;
            ParseInputCsv();
            AddCvdsInfoToOperations();
            AddAllBis();
            Invoke();
            PrintSumMessage();
            return 0;
        }

        private void ParseInputCsv()
        {
            outStream.WriteLine(OutputMessagesConstants.PARSING_INPUT_CSV_FILE_FORMAT, parameters.inputCsvPath);
            foreach (string line in Utils.GetInputCsvLines(parameters.inputCsvPath))
            {
                List<string> items = Utils.ParseCsvLineItems(line);
                if (items.Count != MassWin7MigrationOperation.inputNumOfFields)
                {
                    outStream.WriteLine("Warning: CSV was malformed in line {0}. Expected columns: {1} ; Line columns: {2}. Skipping.", line, MassWin7MigrationOperation.inputNumOfFields, items.Count);
                    continue;
                }
                operationList.Add(GetOperation(items));
            }
            outStream.WriteLine(OutputMessagesConstants.RECORDS_COUNTER_FORMAT, operationList.Count);
        }

        private MassWin7MigrationOperation GetOperation(List<string> csvLine)
        {
            var operation = new MassWin7MigrationOperation
            {
                name = csvLine[(int)csvFormat.MachineName],
                newMachineName = csvLine[(int)csvFormat.NewMachineName],
                imageIdentifier = Utils.ParseImageIdentifier(csvLine[(int)csvFormat.BaseLayerId], csvLine[(int)csvFormat.BaseLayerVersion]),
                appLayers = ParseAppLayers(csvLine[(int)csvFormat.AppLayers])
            };
            operation.domain = MassOperation.GetDomainName(csvLine[(int)csvFormat.Domain], parameters.domainJoinDomain, operation.name);
            operation.ou = Utils.CreateOUString(MassOperation.GetOuName(csvLine[(int)csvFormat.OU], parameters.domainJoinOU, operation.name));
            try
            {
                Utils.CheckForNameDuplicates(operation.name, operation.newMachineName, operationList.Select(op => op.name).ToList(), newMachineNames);
                Utils.CheckNewMachineName(operation.newMachineName);
            }
            catch (SyntaxException se)
            {
                parameters.blocking = true;
                operation.blocking = true;
                operation.validation += Utils.NormalizeForCsv(se.Message);
            }
            return operation;
        }

        /// <summary>
        /// "1 1.0; 2 2.1;" gives two app layers; an empty cell gives null, so the server keeps the
        /// app layers it has for the CVD.
        /// </summary>
        private static HashSet<ImageIdentifier> ParseAppLayers(string appLayers)
        {
            string[] layers = appLayers.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(layer => layer.Trim()).Where(layer => layer.Length > 0).ToArray();
            if (layers.Length == 0)
            {
                return null;
            }
            var result = new HashSet<ImageIdentifier>();
            foreach (string layer in layers)
            {
                string[] parts = layer.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    throw new SyntaxException(String.Format("Failed to parse app layer '{0}' (expected: <ID> <Version>)", layer));
                }
                result.Add(Utils.ParseImageIdentifier(parts[0], parts[1]));
            }
            return result;
        }

        private void AddCvdsInfoToOperations()
        {
            outStream.WriteLine("Querying CVDs...");
            foreach (MassWin7MigrationOperation operation in operationList)
            {
                try
                {
                    operation.cvdInfo = MassOperation.adminApiUtils.GetCvdInfo(operation.name);
                }
                catch (SyntaxException e)
                {
                    parameters.blocking = true;
                    operation.blocking = true;
                    operation.validation += e.Message;
                }
            }
        }

        private void AddAllBis()
        {
            outStream.WriteLine("Querying BIs...");
            PageProperties pageProperties = new PageProperties();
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

        private void Invoke()
        {
            outStream.WriteLine("Invoking operations...");
            try
            {
                Validate();
                if (!parameters.validate)
                {
                    Migrate();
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

        /// <summary>
        /// Rows whose CVD was not found carry their blocking message already and join no batch.
        /// </summary>
        private void Validate()
        {
            foreach (MassWin7MigrationOperation operation in operationList.Where(op => op.cvdInfo != null))
            {
                if (operation.imageIdentifier == null || !bis.Contains(operation.imageIdentifier))
                {
                    operation.validation += Utils.NormalizeForCsv(String.Format("BI {0} doesn't exist", operation.imageIdentifier));
                    operation.blocking = true;
                    continue;
                }
                batchHandler.GetBatch(operation.imageIdentifier, operation.appLayers)[operation.cvdInfo.PvdId] = BuildDomainInfo(operation);
            }

            foreach (BaseAndAppIdentifiers layers in batchHandler.GetBaseAndAppIdentifiers())
            {
                IList<AssignmentCompatibilityValidationResult> results = adminApi.ValidateMigration(batchHandler.GetBatch(layers), layers.biIdl, AppLayerList(layers));
                foreach (AssignmentCompatibilityValidationResult result in results)
                {
                    foreach (MassWin7MigrationOperation operation in operationList.Where(op => op.cvdInfo != null && op.cvdInfo.PvdId.Id == result.ElementId))
                    {
                        operation.validation += Utils.CreateErrorForCsv(result);
                        operation.blocking = Utils.AtleastOneBlocking(result, operation.blocking);
                    }
                }
            }
        }

        private void Migrate()
        {
            if (parameters.blocking || operationList.Any(op => op.blocking == true))
            {
                outStream.WriteLine("At least one blocking validation, aborting the migration");
                return;
            }
            if (!parameters.shouldIgnoreWarnings && operationList.Any(op => op.validation != null))
            {
                outStream.WriteLine("At least one warning validation, aborting the migration");
                return;
            }

            foreach (BaseAndAppIdentifiers layers in batchHandler.GetBaseAndAppIdentifiers())
            {
                Dictionary<PvdId, DomainInfo> batch = batchHandler.GetBatch(layers);
                IList<CvdIdDomainInfoPair> pairs = batch.Select(pair => new CvdIdDomainInfoPair { PvdId = pair.Key, DomainInfo = pair.Value }).ToList();
                TaskInfo taskInfo = adminApi.Migrate(pairs, new List<PvdId>(), layers.biIdl, AppLayerList(layers), !parameters.downloadAndApply);
                foreach (MassWin7MigrationOperation operation in operationList.Where(op => op.cvdInfo != null && batch.ContainsKey(op.cvdInfo.PvdId)))
                {
                    operation.taskID = taskInfo.TaskId.Id;
                }
            }

            CollectionId collectionId = MassOperation.GetCollectionId(parameters.newCollectionName, parameters.newCollectionDescription);
            adminApi.AddCvdsToCollection(collectionId, operationList.Where(op => op.taskID != null).Select(op => op.cvdInfo.PvdId).ToList());
        }

        private static IList<ImageIdentifier> AppLayerList(BaseAndAppIdentifiers layers)
        {
            return layers.appIds == null ? null : layers.appIds.ToList();
        }

        private void PrintSumMessage()
        {
            if (operationList.Any(op => op.blocking == true))
            {
                outStream.WriteLine("Error: at least one blocking validation. Operation aborted.");
            }
            else if (parameters.validate)
            {
                outStream.WriteLine("Done: {0} validation issues found", operationList.Count(op => op.validation != null));
            }
            else
            {
                int successCount = operationList.Count(op => op.taskID != null);
                outStream.WriteLine("Done: {0} CVDs migrated, {1} failed.", successCount, operationList.Count - successCount);
            }
            outStream.WriteLine("For more details see {0}", parameters.outputCsvPath);
        }

        private void WriteResults(TextWriter textWriter)
        {
            textWriter.WriteLine("Machine Name, New Machine Name, BI ID, BI Version, Domain, OU, App Layers, Validation Details, Blocking, Task ID");
            foreach (MassWin7MigrationOperation operation in operationList)
            {
                textWriter.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                    operation.name,
                    operation.newMachineName,
                    operation.imageIdentifier == null ? "" : operation.imageIdentifier.ID.ToString(),
                    operation.imageIdentifier == null ? "" : operation.imageIdentifier.Version.ToString(),
                    operation.domain,
                    operation.ou,
                    operation.appLayers == null ? "" : string.Join("; ", operation.appLayers.Select(layer => layer.ID + " " + layer.Version)),
                    operation.validation,
                    operation.blocking,
                    operation.taskID);
            }
        }

        /// <summary>
        /// With no new machine name, no DomainInfo is sent and the CVD keeps its name and domain.
        /// </summary>
        private DomainInfo BuildDomainInfo(MassWin7MigrationOperation operation)
        {
            if (String.IsNullOrEmpty(operation.newMachineName))
            {
                return null;
            }
            return new DomainInfo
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
