using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ISysReportWindow        
    /// </summary>
    public interface ISysReportWindow : ISimpleFieldWindow, IManagementWindow
    {
        /// <summary>
        /// Gets the containerids for wich we want to generate a report.
        /// </summary>
        IList<ContainerId> ContainerIds
        {
            // Get-only list of containers collected by the window for the report.
            get;
        }

        /// <summary>
        /// Gets the SysreportType.
        /// </summary>
        SysreportType Type
        {
            get;
        }

        /// <summary>
        /// Gets the destination type of the report.
        /// </summary>
        SysreportDestinationType DestinationType
        {
            // Which destination the user chose; the RemoteAddress, Username and Password values
            // below apply only for one of these destinations.
            get;
        }

        /// <summary>
        /// Gets the remote address that should be used if the provided destination type is Hyena.
        /// </summary>
        string RemoteAddress
        {
            get;
        }

        /// <summary>
        /// Gets the username that should be used when connecting to the Hyena if the destination type is set to Hyena.
        /// </summary>
        string Username
        {
            get;
        }

        /// <summary>
        /// Gets the password that should be used when connecting to the Hyena if the destination type is set to Hyena.
        /// </summary>
        string Password
        {
            // Read-only from the presenter's side; this contract never sets it.
            get;
        }
    }

}
