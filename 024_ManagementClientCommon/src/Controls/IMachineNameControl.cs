/*
 * Naming and domain-join form. The presenter fills in names, descriptions and option arrays for
 * domains and OUs. It then reads back the name mode, the workgroup or domain, the OU and the
 * credentials.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface IMachineNameControl
    {
        bool ShowNamingOptions { set; }

        string Explanation { set; }

        string CvdName { get; set; }

        string KeepCvdDescription { get; set; }

        string DeviceName  { get; set; }

        string UseDeviceDescription { get; set; }

        string NewName { get; set; }

        /// <summary>
        /// KeepName, SetName and UseDeviceName are separate booleans, so nothing in this interface
        /// keeps just one of them true.
        /// </summary>
        bool KeepName { get; set; }

        bool SetName { get; set; }

        bool ShowErrorMessage { set; }

        bool UseDeviceName { get; set; }

        bool DomainMember { get; set; }

        string Workgroup { get; set; }

        string Domain { get; set; }

        string[] DomainOptions { get; set; }

        string Ou { get; set; }

        string[] OuOptions { get; set; }

        string User { get; set; }

        string Password { get; set; }

        string InitialDomain { get; set; }

        event Action ValidateControlButtons;

        bool DomainGroupEnabled { get; set; }

        void SetProvisioningMultiplicity(bool single);
    }
}
