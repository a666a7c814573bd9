using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Controls
{
    /// <summary>
    /// Branch Reflector Info class for the Dialogs Bindings.
    /// </summary>
    public class PotentinalBranchReflectorInfo
    {
        /// <summary>
        /// if this potential branch reflector is currently asigned with the cvd
        /// </summary>
        public bool Serving { get; set; }

        /// <summary>
        /// The branchReflector's Machine Name
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Container status of the branchReflector
        /// </summary>
        public ContainerServiceStatusInfo Status { get; set; }

        /// <summary>
        /// Connect time 
        /// </summary>
        public System.DateTime ConnectTime { get; set; }

        /// <summary>
        /// amount of containers actually connected
        /// </summary>
        public int ActuallyConnected { get; set; }

        /// <summary>
        /// amount of containers waiting for connection
        /// </summary>
        public int WaitingClients { get; set; }

        /// <summary>
        /// Max connections by the server
        /// </summary>
        public int MaxConnections { get; set; }

        /// <summary>
        /// extra attributes
        /// </summary>
        public long Attributes { get; set; }

        /// <summary>
        /// additional state
        /// </summary>
        public long State { get; set; }

        /// <summary>
        /// Serving is true only when this candidate's container id equals the id of the reflector
        /// currently assigned.
        /// </summary>
        public PotentinalBranchReflectorInfo(ContainerInfo potentialBranchReflector, ContainerId branchReflectorId )
        {
            Serving = potentialBranchReflector.ContainerId.Equals(branchReflectorId);
            MachineName = potentialBranchReflector.MachineName;
            Status = potentialBranchReflector.Status;
            ConnectTime = potentialBranchReflector.ConnectTime;
            ActuallyConnected = potentialBranchReflector.ActuallyConnected;
            WaitingClients = potentialBranchReflector.WaitingClients;
            MaxConnections = potentialBranchReflector.MaxConnections;
            Attributes = potentialBranchReflector.Attributes;
            State = potentialBranchReflector.State;
        }
    }
}
