/*
 * Wraps one WMI volume object. It takes a snapshot of the drive letter and the upper-cased file
 * system name, and can format the volume through the WMI Format method. Format always requests
 * NTFS and passes the caller's full, force and short-name flags. It throws on any nonzero return
 * code. Equality and hashing use the two snapshot values, and Dispose releases the wrapped object.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class WmiVolume : IWmiVolume, IDisposable
    {
        private const string FormatMethod = "Format";

        private const string FileSystemProperty = "FileSystem";

        /// <summary>
        /// Owned by this instance; released by Dispose or DisposeVolumes.
        /// </summary>
        private IManagementObject inner;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WmiVolume));

        public char DriveLetter { get; private set; }
        public string FileSystem { get; private set; }

        public WmiVolume(IManagementObject volume)
        {
            FileSystem = ParseFileSystem(volume);
            // Must be a boxed char, or the cast throws InvalidCastException before inner is
            // assigned.
            DriveLetter = (char)volume.GetPropertyValue("DriveLetter");
            inner = volume;
        }

        /// <summary>
        /// A null property stays null; otherwise the value is upper-cased with the current culture,
        /// so "ntfs" and "NTFS" both become "NTFS".
        /// </summary>
        private static string ParseFileSystem(IManagementObject volume)
        {
            var rawFileSystem = volume.GetPropertyValue(FileSystemProperty);
            if (rawFileSystem == null)
            {
                return null;
            }
            return rawFileSystem.ToString().ToUpper();
        }

        /// <summary>
        /// Query the method parameters and set them with the specific values.
        /// </summary>
        /// <param name="isFull">either full or quick format</param>
        public void Format(bool isFull, bool isForce, bool isShortNamesSupported)
        {
            using (IWMIObject formatVolumeInParams = inner.GetMethodParameters(FormatMethod))
            {
                // NTFS is fixed here whatever the volume's current FileSystem is.
                formatVolumeInParams.SetPropertyValue(FileSystemProperty, "NTFS");
                formatVolumeInParams.SetPropertyValue("Full", isFull);
                formatVolumeInParams.SetPropertyValue("Force", isForce);
                formatVolumeInParams.SetPropertyValue("ShortFileNameSupport", isShortNamesSupported);
                uint ret = InvokeFormatMethod(formatVolumeInParams);
                logger.TraceFormat("Format finished with return value: {0}", ret);
                if (ret == 0)
                {
                    return;
                }
                throw new Exception(String.Format("Could not format disk, Error: {0}", ret));
            }
        }

        /// <summary>
        /// The output object starts as null and is disposed in finally only if it was set, so it is
        /// released even when the uint cast throws after InvokeMethod returns.
        /// </summary>
        private uint InvokeFormatMethod(IWMIObject formatVolumeInParams)
        {
            IWMIObject formatVolumeOutParams = null;
            try
            {
                return (uint)inner.InvokeMethod(FormatMethod, formatVolumeInParams, out formatVolumeOutParams);
            }
            finally
            {
                if (formatVolumeOutParams != null)
                {
                    formatVolumeOutParams.Dispose();
                }
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var other = obj as IWmiVolume;
            if (other == null)
            {
                return false;
            }
            // String equality here is ordinal, so two volumes with a null FileSystem and the same
            // letter compare equal.
            return DriveLetter == other.DriveLetter
                && FileSystem == other.FileSystem;
        }

        public override int GetHashCode()
        {
            // A null FileSystem adds 0, which keeps the hash consistent with Equals.
            return DriveLetter.GetHashCode() + (FileSystem == null ? 0 : FileSystem.GetHashCode());
        }

        public void Dispose()
        {
            inner.Dispose();
        }

        /// <summary>
        /// Disposes each volume through an empty using block; null elements are skipped.
        /// </summary>
        public static void DisposeVolumes(IEnumerable<IWmiVolume> volumes)
        {
            foreach (IWmiVolume volume in volumes)
            {
                using (volume)
                {
                }
            }
        }
    }
}
