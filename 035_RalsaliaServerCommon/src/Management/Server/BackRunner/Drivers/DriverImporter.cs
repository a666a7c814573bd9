using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.BackRunner.Drivers;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.Drivers
{
    /// <summary>
    /// Imports the drivers of the given setup (.inf) files, paths of the global network file
    /// system, into a library folder, as the import-drivers task does (ImportDriverScanner): a
    /// driver the library has is only added to the folder, a new one's folder files are copied to
    /// the service files under the given logical id (a new one for each further source folder).
    /// Returns how many drivers were imported; a setup file that fails is skipped.
    /// </summary>
    public class DriverImporter : IDriverImporter
    {
        private readonly IServerCommonEnvironment environment;
        private readonly IInfSignatureCalc signatureCalc;
        private readonly IInfParser infParser;

        public DriverImporter(IServerCommonEnvironment environment, IInfSignatureCalc signatureCalc, IInfParser infParser)
        {
            this.environment = environment;
            this.signatureCalc = signatureCalc;
            this.infParser = infParser;
        }

        public int Import(IList<string> infPaths, long workTaskId, FolderId folderId, Signature logicalId, DateTime importDate, IQueueStatus queueStatus)
        {
            var state = new ImportDriversSerializedState
                {
                    sourceRoot = string.Empty,
                    folderId = folderId,
                    importTimeStamp = importDate,
                    badInfPaths = new List<string>()
                };
            bool firstFolder = true;
            Func<string, Signature> nextLogicalId = basePath =>
                {
                    state.logicalId = firstFolder ? logicalId : environment.RandomGenerator.NextSignature();
                    state.logicalBasePath = basePath;
                    firstFolder = false;
                    return state.logicalId;
                };
            var scanner = new ImportDriverScanner(environment, environment.GlobalNasFileSystem, signatureCalc,
                                                  new DriverParser(infParser, environment.GlobalNasFileSystem), state, nextLogicalId, workTaskId);
            foreach (string infPath in infPaths)
            {
                scanner.OnScanFile(infPath, null, queueStatus);
            }
            scanner.OnScanEnd();
            return (int)state.numOfImportedInfs;
        }
    }
}
