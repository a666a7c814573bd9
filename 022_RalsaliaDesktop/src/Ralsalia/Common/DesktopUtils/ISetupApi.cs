using System;
using System.Diagnostics.CodeAnalysis;

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// Provide all the methods for doing device driver installation. Most of the APIs are native methods.
    /// For more details please see http://msdn.microsoft.com/en-us/library/ff544793%28VS.85%29.aspx
    /// </summary>
    public interface ISetupApi
    {
        /// <summary>
        /// The SetupOpenInfFile function opens an .inf file and returns an .inf file handle.
        /// </summary>
        /// <param name="fileName">A pointer to a null-terminated string that contains the name of the .inf file to open.</param>
        /// <param name="infClass">A pointer to a buffer that contains the .inf file class associated with this .inf file. If NULL, the class is unspecified and no verification of the .inf file class is done at open time.</param>
        /// <param name="infStyle">A pointer to a buffer that contains one of the following flags that specifies whether to open a Win32 or Win64 .inf file</param>
        /// <param name="errorLine">A pointer to a buffer that receives the line number in the .inf file where the error was encountered. May be NULL.</param>
        /// <returns>HINF. If the function succeeds, it returns a handle to the .inf file.</returns>
        IntPtr OpenInfFile(String fileName, IntPtr infClass, uint infStyle, out uint errorLine);

        /// <summary>
        /// Every handle from OpenInfFile must be released here.
        /// </summary>
        void CloseInfFile(IntPtr infHandle);

        /// <summary>
        /// SetupFindFirstLine - The SetupFindFirstLine function returns a context structure for the first line in an .inf file section that matches a specified key.
        /// </summary>
        /// <param name="infHandle">The handle returned from SetupOpenInfFile.</param>
        /// <param name="section">A null-terminated string that specifies the .inf file section name</param>
        /// <param name="key">A null-terminated string that specifies the key. If 0, then the first line in the section is used as the specified line.</param>
        /// <returns>An INFCONTEXT structure if the function succeed.</returns>
        INFCONTEXT FindFirstLine(IntPtr infHandle, string section, string key);

        /// <summary>
        /// fieldIndex selects the field on the current INF line. In SetupAPI, index 0 is the line's
        /// key.
        /// </summary>
        String GetStringField(ref INFCONTEXT infContext, uint fieldIndex);

        /// <summary>
        /// SetupDiClassNameFromGuid - The SetupDiClassNameFromGuid function retrieves the class name associated with a class GUID.
        /// </summary>
        /// <param name="classGuidString">The class GUID.</param>
        /// <returns>The class name.</returns>
        string ClassNameFromGuid(string classGuidString);

        /// <summary>
        /// Returns the number of fields on the line the context points at, so GetStringField
        /// indexes can be bounded before reading.
        /// </summary>
        uint GetFieldCount(ref INFCONTEXT infContext);

        /// <summary>
        /// SetupFindNextLine - the SetupFindNextLine function attempts to locate the next line in the .INF file containing the same key as the line specified by the input context structure.
        /// </summary>
        /// <returns>True if the next line was found.</returns>
        bool FindNextLine(ref INFCONTEXT inInfContext, out INFCONTEXT outInfContext);

        /// <summary>
        /// SetupDiGetINFClass - Retrieve the setup class of an INF file.
        /// </summary>
        /// <param name="infPath">The full path of INF file.</param>
        /// <param name="classGuid">The setup class GUID for the devices</param>
        /// <param name="className">The setup class name for the device</param>
        [SuppressMessage("Microsoft.Design", "CA1022:AvoidExcessiveParametersOnStackMethodsRule", Justification = "Excapsulating these input parameters seems pointless.")]
        void GetInfClass(String infPath, ref SetupApiGUID classGuid, out String className);

        /// <summary>
        /// Creates an empty device information set for the class. Its handle is the deviceInfoSet
        /// passed to CreateDeviceInfo and CallClassInstaller.
        /// </summary>
        IntPtr CreateDeviceInfoList(ref SetupApiGUID classGuid);

        /// <summary>
        /// SetupDiCreateDeviceInfo - this function creates a new device information element and adds it as a new member to the specified device information set.
        /// </summary>
        /// <param name="deviceInfoSet">A handle to the device information set</param>
        /// <param name="deviceName">The devcie name</param>
        /// <param name="classGuid">The GUID for the class to which this device instance belongs</param>
        /// <param name="deviceInfoData">A pointer to a SP_DEVINFO_DATA structure</param>
        void CreateDeviceInfo(IntPtr deviceInfoSet, string deviceName, ref SetupApiGUID classGuid, ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Writes a property such as a hardware ID onto the device element. Call it before
        /// CallClassInstaller so the installer can match a driver.
        /// </summary>
        void SetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, string propertyBuffer);

        /// <summary>
        /// SetupDiCallClassInstaller - the SetupDiCallClassInstaller function performs the specified installation function for a specified device information element or set of device information elements
        /// </summary>
        /// <param name="deviceInfoSet">A handle to the device information set</param>
        /// <param name="deviceInfoData">A pointer to a SP_DEVINFO_DATA structure</param>
        void CallClassInstaller(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Install an INF file to the advanced INF location {%WINDIR%}\INF
        /// </summary>
        /// <param name="infPath">The path of inf file</param>
        void CopyToOemInf(String infPath);

        /// <summary>
        /// Install driver on pre-installed Windows Vista and Windows 2008
        /// </summary>
        /// <param name="hardwareId">The hardware ID</param>
        /// <param name="fullInfPath">The full INF file path</param>
        void UpdateDriverForPlugAndPlayDevices(string hardwareId, string fullInfPath);
    }
}
