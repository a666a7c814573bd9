/*
 * Turns a device class GUID string into a class name and a display name. Both are read from the
 * class's registry key under HKEY_LOCAL_MACHINE, and a built-in table of system-defined class
 * names is the fallback when the registry gives no display name. Registry failures are reduced to
 * null results, so callers get nulls instead of exceptions. Failures other than QuitEventException
 * are also logged as warnings.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DeviceClassGuidTranslator
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(DeviceClassGuidTranslator));

        /// <summary>
        /// Keys are braced class GUIDs. The OrdinalIgnoreCase comparer lets a lookup match
        /// regardless of letter case, both in the keys and in the guid argument. The table is
        /// public, static and mutable, so it is shared by every caller.
        /// </summary>
        public static Dictionary<string, string> SystemDefinedClasses =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "{25DBCE51-6C8F-4A72-8A6D-B54C2B4FC835}", "Mobile devices" },
            { "{36FC9E60-C465-11CF-8056-444553540000}", "Universal Serial Bus controllers" },
            { "{43675D81-502A-4A82-9F84-B75F418C5DEA}", "Media Center Extender" },
            { "{4658EE7E-F050-11D1-B6BD-00C04FA372A7}", "IEEE 1394 and SCSI printers" },
            { "{48721B56-6795-11D2-B1A8-0080C72E74A2}", "IEEE 1284.4 devices" },
            { "{49CE6AC8-6F86-11D2-B1E5-0080C72E74A2}", "IEEE 1284.4 compatible printer" },
            { "{4D36E965-E325-11CE-BFC1-08002BE10318}", "DVD/CD-ROM drives" },
            { "{4D36E966-E325-11CE-BFC1-08002BE10318}", "Computer" },
            { "{4D36E967-E325-11CE-BFC1-08002BE10318}", "Disk drives" },
            { "{4D36E968-E325-11CE-BFC1-08002BE10318}", "Display adapters" },
            { "{4D36E969-E325-11CE-BFC1-08002BE10318}", "Floppy drive controllers" },
            { "{4D36E96A-E325-11CE-BFC1-08002BE10318}", "IDE ATA/ATAPI controllers" },
            { "{4D36E96B-E325-11CE-BFC1-08002BE10318}", "Keyboards" },
            { "{4D36E96C-E325-11CE-BFC1-08002BE10318}", "Sound, video and game controllers" },
            { "{4D36E96D-E325-11CE-BFC1-08002BE10318}", "Modems" },
            { "{4D36E96E-E325-11CE-BFC1-08002BE10318}", "Monitors" },
            { "{4D36E96F-E325-11CE-BFC1-08002BE10318}", "Mice and other pointing devices" },
            { "{4D36E970-E325-11CE-BFC1-08002BE10318}", "Memory technology driver" },
            { "{4D36E971-E325-11CE-BFC1-08002BE10318}", "Multifunction adapters" },
            { "{4D36E972-E325-11CE-BFC1-08002bE10318}", "Network adapters" },
            { "{4D36E973-E325-11CE-BFC1-08002BE10318}", "Network Client" },
            { "{4D36E974-E325-11CE-BFC1-08002BE10318}", "Network Service" },
            { "{4D36E975-E325-11CE-BFC1-08002BE10318}", "Network Protocol" },
            { "{4D36E977-E325-11CE-BFC1-08002BE10318}", "PCMCIA adapters" },
            { "{4D36E978-E325-11CE-BFC1-08002BE10318}", "Ports (COM & LPT)" },
            { "{4D36E979-E325-11CE-BFC1-08002BE10318}", "Printers" },
            { "{4D36E97B-E325-11CE-BFC1-08002BE10318}", "Storage controllers" },
            { "{4D36E97D-E325-11CE-BFC1-08002BE10318}", "System devices" },
            { "{4D36E97E-E325-11CE-BFC1-08002BE10318}", "Other devices" },
            { "{4D36E980-E325-11CE-BFC1-08002BE10318}", "Floppy disk drives" },
            { "{50127DC3-0F36-415E-A6CC-4CB3BE910B65}", "Processors" },
            { "{50906CB8-BA12-11D1-BF5D-0000F805F530}", "Multi-port serial adapters" },
            { "{5099944A-F6B9-4057-A056-8C550228544C}", "Memory devices" },
            { "{50DD5230-BA8A-11D1-BF5D-0000F805F530}", "Smart card readers" },
            { "{5175D334-C371-4806-B3BA-71FD53C9258D}", "Sensors" },
            { "{533C5B84-EC70-11D2-9505-00C04F79DEAF}", "Storage volume shadow copies" },
            { "{53D29EF7-377C-4D14-864B-EB3A85769359}", "Biometric Devices" },
            { "{6BDD1FC1-810F-11D0-BEC7-08002BE2092F}", "IEEE 1394 Bus host controllers" },
            { "{6BDD1FC5-810F-11D0-BEC7-08002BE2092F}", "Infrared devices" },
            { "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}", "Imaging devices" },
            { "{6D807884-7D21-11CF-801C-08002BE10318}", "Tape drives" },
            { "{71A27CDD-812A-11D0-BEC7-08002BE2092F}", "Storage Volumes" },
            { "{72631E54-78A4-11D0-BCF7-00AA00B7B32A}", "Batteries" },
            { "{745A17A0-74D3-11D0-B6FE-00A0C90F57DA}", "Human Interface Devices" },
            { "{7EBEFBC0-3200-11D2-B4C2-00A0C9697D07}", "61883 Device Class" },
            { "{8ECC055D-047F-11D1-A537-0000F8753ED1}", "Non-Plug and Play Drivers" },
            { "{990A2BD7-E738-46C7-B26F-1CF8FB9F1391}", "Smart cards" },
            { "{997B5D8D-C442-4F2E-BAF3-9C8E671E9E21}", "Windows SideShow" },
            { "{A0A588A4-C46F-4B37-B7EA-C82FE89870C6}", "SD host adapters" },
            { "{BC103702-DD72-406F-9B28-95C868337B59}", "Transfer Cable Devices" },
            { "{C06FF265-AE09-48F0-812C-16753D7CBA83}", "AVC Devices" },
            { "{CE5939AE-EBDE-11D0-B181-0000F8753EC4}", "Medium Changer devices" },
            { "{D48179BE-EC20-11D1-B6B8-00C04FA372A7}", "SBP2 IEEE 1394 Devices" },
            { "{D61CA365-5AF4-4486-998B-9DB4734C6CA3}", "Microsoft Common Controller For Windows Class" },
            { "{D94EE5D8-D189-4994-83D2-F68D7D41B0E6}", "Security Devices" },
            { "{DB4F6DDD-9C0E-45E4-9597-78DBBAD0F412}", "Smart Card Filter" },
            { "{E0CBF06C-CD8B-4647-BB8A-263B43F0F974}", "Bluetooth Radios" },
            { "{EEC5AD98-8080-425F-922A-DABF3DE3F69A}", "Portable Devices" }
        };

        /// <summary>
        /// Both outputs start null and stay null when the guid is null or the key cannot be opened.
        /// Otherwise className comes from the key's "Class" value and displayClassName from its
        /// default value, and the table is consulted only when that default value is null. For
        /// example, a listed guid whose key has a Class value but no default value yields the Class
        /// value plus the table's name.
        /// </summary>
        public static void Translate(string guid, out string className, out string displayClassName)
        {
            className = null;
            displayClassName = null;

            if (guid == null)
            {
                return;
            }

            // The guid becomes a child segment of the Class key path, so it must match the
            // registry subkey's name.
            var geometryKeyPath = PathUtils.FullPath(@"SYSTEM\CurrentControlSet\Control\Class", guid);

            // The key is disposed once both values are read, before the table fallback runs.
            using (var geometryKey = SafeOpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, geometryKeyPath, Win32Defs.RegSAM.Read))
            {
                if (geometryKey == null)
                {
                    return;
                }

                className = SafeGetValue(geometryKey, "Class");
                // An empty value name reads the key's default value.
                displayClassName = SafeGetValue(geometryKey, "");
            }

            // A display name found in the registry wins over the table entry.
            if (displayClassName != null)
            {
                return;
            }

            // Both ContainsKey and the indexer use the case-insensitive comparer. A guid absent
            // from the table leaves displayClassName null.
            if (SystemDefinedClasses.ContainsKey(guid))
            {
                displayClassName = SystemDefinedClasses[guid];
            }
        }

        /// <summary>
        /// Returns the opened key or null; a null result makes Translate return with both outputs
        /// null.
        /// </summary>
        private static INativeKey SafeOpenNativeKey(IntPtr root, string path, Win32Defs.RegSAM desiredAccess)
        {
            try
            {
                return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read);
            }
            catch (System.Exception e)
            {
                // A QuitEventException is not logged, but it still yields the same null as any
                // other failure.
                if (!(e is QuitEventException))
                {
                    logger.WarnFormat("Failed to open key path {0}. error: {1}", path, e);
                }
                return null;
            }
        }

        /// <summary>
        /// Any exception from reading or converting the value yields null. That way a failure on
        /// one value does not stop Translate from reading the other.
        /// </summary>
        private static string SafeGetValue(INativeKey key, string valueName)
        {
            try
            {
                return NativeRegistryValue.AsString(key.GetValue(valueName));
            }
            catch (System.Exception e)
            {
                if (!(e is QuitEventException))
                {
                    logger.WarnFormat("Failed to translate path {0} value {1}. error: {2}", key.SafeObjectName(), valueName, e);
                }
                return null;
            }
        }
    }
}
