/*
 * Mass operation that reuses the Win7 migration logic with download-and-apply turned off, and runs
 * only when the suppressXpEmbeddedValidation setting is true; otherwise it reports that it is
 * disabled and returns -1.
 */
using System.IO;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.MassOperation;

namespace Ralsalia.Server.Tools.MassBaseLayerWarmup
{
    public class MassBaseLayerWarmupLogic : IMassOperation
    {
        public int InvokeOperations(IAdminApi adminApi, MassOperationParameters parameters, TextWriter outStream, TextWriter errorStream)
        {
            // bool.Parse accepts only "True" or "False" (case-insensitive) and throws on any other
            // value.
            if (!bool.Parse(adminApi.GetConfigParam("suppressXpEmbeddedValidation")))
            {
                outStream.WriteLine("This tool is disabled.");
                return -1;
            }

            //for new base layers do not download and apply uvols
            parameters.downloadAndApply = false;

            // The caller's parameters object, now carrying downloadAndApply = false, is passed on,
            // and its result becomes this method's result.
            var logic = new MassOperation.MassWin7MigrationLogic();
            return logic.InvokeOperations(adminApi, parameters, outStream, errorStream);
        }
    }
}
