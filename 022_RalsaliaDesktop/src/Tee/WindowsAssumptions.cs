/*
 * Attributes that declare files, directories, registry keys and registry values the code expects
 * Windows to have, and check that they exist. Each verifiable attribute fixes a base path when it
 * is constructed. Verify joins an item name onto that base and throws
 * WindowsAssumptionVerificationException if the target is absent, with DescribeVerification
 * supplying the message. The subclasses only fix the base directory or registry root, and choose
 * between file and directory or between key and value. The WMI and service-name attributes hold no
 * data and run no check.
 */
using System;
using System.IO;
using System.Security;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Microsoft.Win32;

namespace Ralsalia.Desktop.Tee
{
    /// <summary>
    /// Thrown by Verify when an assumed item is missing; its message is the DescribeVerification
    /// line for that item.
    /// </summary>
    public class WindowsAssumptionVerificationException : Exception
    {
        /// <summary>
        /// Left-aligns the kind in a 10-character column before the path; e.g. kind "file" is
        /// padded with six spaces before the path starts.
        /// </summary>
        public const string VerificationFormat = "{0,-10}{1}";
        public WindowsAssumptionVerificationException(String message) : base(message) { }
    }

    /// <summary>
    /// Checks for a file, or a directory when isDir is set, under a fixed base directory.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class FileAssumption : Attribute, IVerifiableWindowsAssumption
    {
        private String suffix;
        private bool isDir;

        public FileAssumption(String baseDir = @"c:\", String suffix = "", bool isDir = false)
        {
            // The field named suffix holds the combined baseDir and suffix, so Verify and
            // DescribeVerification both start from the full base.
            this.suffix = PathUtils.FullPath(baseDir, suffix);
            this.isDir = isDir;
        }

        public void Verify(String item)
        {
            // Verify returns silently when the target exists and throws otherwise.
            String fullPath = PathUtils.FullPath(suffix, item);
            // Directory.Exists is false for a file and File.Exists is false for a directory, so an
            // item of the wrong kind at the path fails the check.
            if (isDir)
            {
                if (!Directory.Exists(fullPath))
                    throw new WindowsAssumptionVerificationException(DescribeVerification(item));
            }
            else
            {
                if (!File.Exists(fullPath))
                    throw new WindowsAssumptionVerificationException(DescribeVerification(item));
            }
        }

        public string DescribeVerification(String item)
        {
            // The path in the description is built with a literal backslash rather than
            // PathUtils.FullPath.
            return String.Format(WindowsAssumptionVerificationException.VerificationFormat, isDir ? "dir" : "file", String.Format(@"{0}\{1}", suffix, item));
        }
    }

    /// <summary>
    /// A directory check under c:\.
    /// </summary>
    public class DirAssumption : FileAssumption
    {
        public DirAssumption(String suffix = "")
            : base(baseDir: @"c:\", suffix: suffix, isDir: true) { }
    }

    /// <summary>
    /// File checks under c:\windows\system32.
    /// </summary>
    public class SystemFileAssumption : FileAssumption
    {
        public SystemFileAssumption(String suffix = "")
            : base(baseDir: @"c:\windows\system32", suffix: suffix) { }
    }

    /// <summary>
    /// Directory checks under c:\windows\system32.
    /// </summary>
    public class SystemDirAssumption : FileAssumption
    {
        public SystemDirAssumption(String suffix = "")
            : base(baseDir: @"c:\windows\system32", suffix: suffix, isDir: true) { }
    }

    /// <summary>
    /// File checks under c:\windows\syswow64.
    /// </summary>
    public class SysWow64FileAssumption : FileAssumption
    {
        public SysWow64FileAssumption(String suffix = "")
            : base(baseDir: @"c:\windows\syswow64", suffix: suffix) { }
    }

    public class WindowsDirAssumption : FileAssumption
    {
        public WindowsDirAssumption(String suffix = "")
            : base(baseDir: @"c:\windows", suffix: suffix, isDir: true) { }
    }

    public class WindowsFileAssumption : FileAssumption
    {
        public WindowsFileAssumption(String suffix = "")
            : base(baseDir: @"c:\windows", suffix: suffix) { }
    }

    /// <summary>
    /// Checks a registry key, or a value when isValueAssumption is set, under a root handle; the
    /// key suffix is stored as given and joined with the item only in Verify.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class RegistryAssumption : Attribute, IVerifiableWindowsAssumption
    {
        private IntPtr baseKey;
        private String keySuffix;
        private bool isValueAssumption;

        public RegistryAssumption(IntPtr baseKey, String keySuffix = "", bool isValueAssumption = false)
        {
            this.baseKey = baseKey;
            this.keySuffix = keySuffix;
            this.isValueAssumption = isValueAssumption;
        }

        public void Verify(String item)
        {
            // In value mode, the joined path is split with PathUtils.DirName into the key to open
            // and with PathUtils.FileName into the value name to read.
            if (isValueAssumption)
            {
                String fullPath = PathUtils.FullPath(keySuffix, item);
                String key = PathUtils.DirName(fullPath);
                String value = PathUtils.FileName(fullPath);
                using (var nativeKey = T.Self.OpenNativeKey(baseKey,
                    key,
                    Win32Defs.RegSAM.Read))
                {
                    // A key that fails to open and a value that is missing both throw; the null
                    // test comes first, so GetValue is never called on a null key, and using
                    // tolerates the null.
                    if (nativeKey == null || nativeKey.GetValue(value) == null)
                        throw new WindowsAssumptionVerificationException(DescribeVerification(item));
                }
            }
            else
            {
                // In key mode, the whole joined path must open with read access.
                String fullKey = PathUtils.FullPath(keySuffix, item);
                using (var nativeKey = T.Self.OpenNativeKey(baseKey,
                    fullKey,
                    Win32Defs.RegSAM.Read))
                {
                    if (nativeKey == null)
                    {
                        throw new WindowsAssumptionVerificationException(DescribeVerification(item));
                    }
                }
            }
        }

        public string DescribeVerification(String item)
        {
            // Labels the check as "value" or "key", following the mode chosen at construction.
            return String.Format(WindowsAssumptionVerificationException.VerificationFormat, isValueAssumption ? "value" : "key", String.Format(@"{0}\{1}", keySuffix, item));
        }
    }

    /// <summary>
    /// Checks keys under HKEY_LOCAL_MACHINE, with an optional suffix.
    /// </summary>
    public class LocalMachineRegistryKeyAssumption : RegistryAssumption
    {
        public LocalMachineRegistryKeyAssumption()
            : base(Win32Defs.HKEY_LOCAL_MACHINE, String.Empty) { }
        public LocalMachineRegistryKeyAssumption(String suffix)
            : base(Win32Defs.HKEY_LOCAL_MACHINE, keySuffix: suffix) { }
    }

    public class LocalMachineRegistryValueAssumption : RegistryAssumption
    {
        public LocalMachineRegistryValueAssumption()
            : base(Win32Defs.HKEY_LOCAL_MACHINE, String.Empty) { }

        public LocalMachineRegistryValueAssumption(String suffix)
            : base(Win32Defs.HKEY_LOCAL_MACHINE, keySuffix: suffix, isValueAssumption: true) { }
    }

    /// <summary>
    /// Checks keys under HKEY_LOCAL_MACHINE\software.
    /// </summary>
    public class SoftwareRegistryKeyAssumption : RegistryAssumption
    {
        public SoftwareRegistryKeyAssumption()
            : base(Win32Defs.HKEY_LOCAL_MACHINE, keySuffix: "software") { }
    }

    public class SoftwareRegistryValueAssumption : RegistryAssumption
    {
        /// <summary>
        /// "software" is joined in front of keySuffix before the base constructor stores it.
        /// </summary>
        public SoftwareRegistryValueAssumption(String keySuffix)
            : base(Win32Defs.HKEY_LOCAL_MACHINE, keySuffix: PathUtils.FullPath("software", keySuffix), isValueAssumption: true) { }
    }

    /// <summary>
    /// Keys under HKEY_LOCAL_MACHINE\system; values use the same root in the next class.
    /// </summary>
    public class SystemRegistryKeyAssumption : RegistryAssumption
    {
        public SystemRegistryKeyAssumption(String keySuffix = "")
            : base(Win32Defs.HKEY_LOCAL_MACHINE, keySuffix: PathUtils.FullPath("system", keySuffix)) { }
    }

    public class SystemRegistryValueAssumption : RegistryAssumption
    {
        public SystemRegistryValueAssumption(String keySuffix = "")
            : base(Win32Defs.HKEY_LOCAL_MACHINE, keySuffix: PathUtils.FullPath("system", keySuffix), isValueAssumption: true) { }
    }

    /// <summary>
    /// A marker with no fields and no Verify method.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class WmiScopeAssumption : Attribute
    {
        public WmiScopeAssumption()
        {
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class WmiClassAssumption : Attribute
    {
        public WmiClassAssumption()
        {
        }

        public WmiClassAssumption(String wmiScope)
        {
        }
    }

    /// <summary>
    /// A marker with no fields and no Verify method.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class ServiceNameAssumption : Attribute
    {
        public ServiceNameAssumption()
        {
        }
    }
}
