using System.Collections.Generic;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Reports;

namespace Ralsalia.Server.Tools.MassOperation
{
    public class MassWin7MigrationOperation 
    {
     
        
        public string name;
        public string newMachineName;
        public string domain;
        public string ou;
        public string note;
        public bool? blocking;
        public string validation;
        public ManagementCvdInfo cvdInfo;
        public ImageIdentifier imageIdentifier;
        public int? taskID;

        //user will supply his own set of app layers, if not set we will use the one provided by server.
        public HashSet<ImageIdentifier> appLayers;

        /// <summary>
        /// Expected number of fields per input record for this operation.
        /// </summary>
        public static int inputNumOfFields = 7;

          
    }
}
