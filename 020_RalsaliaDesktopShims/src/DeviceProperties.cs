/*
 * Holds three string properties that describe one device: its OEM INF file name, its hardware id
 * and its service name. The type has no behavior of its own.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

using IWshRuntimeLibrary;
namespace Ralsalia.Desktop.Shims
{
#pragma warning disable 0282


public struct DeviceProperties
{
	public string OemInfFilename { get; set; }
	public string HardwareId { get; set; }
	public string ServiceName { get; set; }
}
}
#pragma warning restore 0282
