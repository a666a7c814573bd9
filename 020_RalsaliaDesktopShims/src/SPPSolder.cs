/*
 * Rewrites the volume names stored in the multi-string values under Microsoft\Windows
 * NT\CurrentVersion\SPP\Clients of a loaded software hive. Solder is the only entry point: it
 * builds a one-shot instance and runs Go, which opens the key with full access and disposes it
 * afterwards. Each entry of each multi-string value is translated against the loaded system hive.
 * An entry that fails to translate is kept as it was.
 */
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class SPPSolder
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(SPPSolder));

        private string loadedSoftwareHive;
        private string loadedSystemHive;

        public static void Solder(string loadedSoftwareHive, string loadedSystemHiveControlSet)
        {
            new SPPSolder(loadedSoftwareHive, loadedSystemHiveControlSet).Go();
        }

        private SPPSolder(string loadedSoftwareHive, string loadedSystemHiveControlSet)
        {
            this.loadedSoftwareHive = loadedSoftwareHive;
            // The system hive root is the parent of the control-set path that is passed in, which
            // is the form TranslateVolumeName is given later.
            this.loadedSystemHive = PathUtils.DirName(loadedSystemHiveControlSet);
        }

        private void Go()
        {
            using (INativeKey sppKey = OpenSppKey())
            {
                Solder(sppKey);
            }
        }

        private void Solder(INativeKey sppKey)
        {
            // A missing SPP key leaves the hive unchanged.
            if (sppKey == null)
            {
                return;
            }

            for (int i = 0; i < sppKey.NumValues; i++)
            {
                SolderValue(sppKey, sppKey.GetValue(i));
            }
        }

        private void SolderValue(INativeKey sppKey, NativeRegistryValue value)
        {
            // Values of any type other than multi-string are left untouched.
            if (value.type != (uint)RegistryValueKind.MultiString)
            {
                return;
            }

            var records = NativeRegistryValue.AsMultiString(value);
            if (records == null || records.Length == 0)
            {
                return;
            }

            records = FixVolumes(records);
            // The value is written back under its own name even if no entry changed; FixVolumes
            // edits the array in place and returns the same array.
            sppKey.SetValue(NativeRegistryValue.FromMultiString(value.name, records));
        }

        private string[] FixVolumes(string[] records)
        {
            for (int i = 0; i < records.Length; i++)
            {
                records[i] = FixVolume(records[i]);
            }
            return records;
        }

        private string FixVolume(string volume)
        {
            var translated = T.Self.TranslateVolumeName(loadedSystemHive, "system", volume);
            if (translated == null)
            {
                logger.WarnFormat("Failed translating {0}", volume);
                // On failure the original text is returned, so one bad entry never blanks or drops
                // a record.
                return volume;
            }

            logger.InfoFormat("Translated {0} to {1}", volume, translated);
            return translated;
        }

        private INativeKey OpenSppKey()
        {
            string sppPath = PathUtils.FullPath(loadedSoftwareHive, "Microsoft\\Windows NT\\CurrentVersion\\SPP\\Clients");
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, sppPath, Win32Defs.RegSAM.AllAccess);
        }
    }
}
