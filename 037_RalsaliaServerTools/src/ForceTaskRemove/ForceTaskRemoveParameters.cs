/*
 * Holds the command-line inputs (task id, database server and catalog) alongside the ids that the
 * removal steps look up from the database.
 */
using System.Collections.Generic;


namespace Ralsalia.Server.Tools.ForceTaskRemove
{
    public class ForceTaskRemoveParameters
    {
        public string taskId;
        public string dbServer;
        public string dbCatalog;
        public string workQueueId;
        public System.Collections.Generic.List<string> cvdIds;
        public System.Collections.Generic.List<string> containerIds;
    }
}
