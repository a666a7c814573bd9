/*
 * Reads a Windows INF driver file through SetupAPI wrappers and returns an InfInfo summary: class
 * GUID and name, boot-critical flag, driver date and version, provider, catalogs, and hardware IDs
 * grouped by platform. Parse opens an InfFile inside a using block, so the handle is closed even
 * if a read throws, and every read happens while it is open. Missing sections or keys come back as
 * null or empty lists instead of exceptions. The static ParsePlatform helpers turn INF platform
 * decorations such as ntamd64.6.1 into readable names.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils
{
public class InfParser : IInfParser
{

    public Ralsalia.Common.SerializedObjects.InfInfo Parse(String path)
    {
        var info = new Ralsalia.Common.SerializedObjects.InfInfo();
        using (var infFile = new InfFile(path))
        {
            // Field 1 of the Version/ClassGUID line, or null when the key is absent; with null,
            // GetClassName cannot fall back to a GUID lookup.
            info.ClassGUID = infFile.GetStringField("Version", "ClassGUID", 1);
            info.BootCritical = IsBootCritical(info.ClassGUID);
            // Marked as specified on every parse, including when the GUID was missing.
            info.BootCriticalSpecified = true;
            info.ClassName = infFile.GetClassName(info.ClassGUID);
            // DriverVer holds the date in field 1 and the version in field 2, so the same line is
            // read twice.
            info.DateString = infFile.GetStringField("Version", "DriverVer", 1);
            // A missing or malformed date becomes DateTime.MinValue, while DateString keeps the
            // raw text or null.
            info.Date = ParseDate(info.DateString);
            info.Version = infFile.GetStringField("Version", "DriverVer", 2);
            info.Provider = infFile.GetStringField("Version", "Provider", 1);
            // Keys are platform labels and values are the hardware IDs collected for that
            // platform; see GetPnpIds.
            var platformsDict = infFile.GetPnpIds();
            info.Platforms = new List<String>(platformsDict.Keys).ToArray();
            // The case-insensitive union across all platforms, so an ID listed under both x86 and
            // amd64 appears once and loses its platform here.
            info.PnpIds = FlattenValues(platformsDict).ToArray();
            info.Catalogs = infFile.GetCatalogs();
        }
        return info;
    }

    /// <summary>
    /// Merges every list into one OrdinalIgnoreCase set, so IDs differing only in case collapse to
    /// one; the result follows HashSet order, not INF order.
    /// </summary>
    private List<string> FlattenValues(Dictionary<string, List<string>> dict)
    {
        var distinctSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var key in dict.Keys)
        {
            distinctSet.UnionWith(dict[key]);
        }
        return new List<string>(distinctSet);
    }

    static DateTime ParseDate(String date)
    {
        try {
            // Exact MM/dd/yyyy with the invariant culture: a month or day written without a
            // leading zero fails, as does any other separator.
            return DateTime.ParseExact(
                date,
                "MM/dd/yyyy",
                System.Globalization.CultureInfo.InvariantCulture
            );
        } catch(FormatException) { 
        } catch(ArgumentNullException) {
        }

        // Null input (ArgumentNullException) and unparseable text both end here; any other
        // exception propagates.
        return DateTime.MinValue;
    }

    static bool IsBootCritical(string classGuid)
    {
        // The set is rebuilt on every call and ignores case, so upper- and lower-case spellings of
        // a GUID both match.
        var guids = new HashSet<string>(SetupApi.bootCriticalClassGuids, StringComparer.OrdinalIgnoreCase);
        return guids.Contains(classGuid);
    }

    /// <summary>
    /// Concatenates the lists in order and keeps duplicates, unlike FlattenValues.
    /// </summary>
    static List<string> FlattenLists(IEnumerable<List<string>> lists)
    {
        var retval = new List<string>();
        foreach(var l in lists)
        {
            retval.AddRange(l);
        }
        return retval;
    }

    /// <summary>
    /// Owns one SetupAPI INF handle for its lifetime; every query goes through infHandle, so no
    /// method may be called after Dispose.
    /// </summary>
    class InfFile : IDisposable
    {
        private readonly IntPtr infHandle;
        /// <summary>
        /// Created only by GetPnpIds; AddPnPIds writes into it and must not run before GetPnpIds
        /// has created it.
        /// </summary>
        Dictionary<string, List<string>> allPnpIds;
        readonly ISetupApi setupApi = T.Self.CreateSetupApi();

        public InfFile(String path)
        {
            var customLocale = IntPtr.Zero;
            uint errorLine;
            // Opened as a Win4-style INF with no custom locale; the reported error line is
            // discarded.
            infHandle = setupApi.OpenInfFile(
                path, customLocale,
                SetupApi.INF_STYLE_WIN4, out errorLine
            );
        }

        public void Dispose()
        {
            setupApi.CloseInfFile(infHandle);
        }


        public String GetClassName(String classGuid)
        {
            var name = GetStringField("Version", "Class", 1);
            // Falls back to the GUID-to-name lookup only when Version has no Class entry and a
            // GUID is known.
            if (name == null && classGuid != null)
            {
                return setupApi.ClassNameFromGuid(classGuid);
            }
            return name;
        }

        public String GetStringField(String section, String key, uint fieldIndex)
        {
            try
            {
                // A missing section or key surfaces as Win32Exception and is mapped to null, as is
                // any failure reading the field.
                var context = setupApi.FindFirstLine(infHandle, section, key);
                return setupApi.GetStringField(ref context, fieldIndex);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return null;
            }
        }

        public List<List<String>> GetRawPlatformLines()
        {
            // Each Manufacturer line's fields from index 1 on: the models section name followed by
            // its platform decorations.
            return SafeGetAllFields("Manufacturer", 1);
        }

        public Dictionary<string, List<string>> GetPnpIds()
        {
            var rawPlatformLines = GetRawPlatformLines();
            // Recreated on each call, so repeated calls do not accumulate IDs.
            allPnpIds = new Dictionary<string, List<string>>();
            foreach (var platformline in rawPlatformLines)
            {
                var model = platformline[0];
                // The undecorated models section is tried as well, with its own name passed as the
                // platform text.
                AddPnPIds(model, model);
                for (int i = 1; i < platformline.Count; ++i)
                {
                    // Example: a line whose fields are Models and NTamd64 yields sections Models
                    // and Models.NTamd64, the second checked against platform text NTamd64.
                    var platformWithExtension = String.Format("{0}.{1}", model, platformline[i]);
                    AddPnPIds(platformWithExtension, platformline[i]);
                }
            }
            return allPnpIds;
        }

        public void AddPnPIds(String model, String afterDot)
        {
            // Sections whose text T.Self.ParsePlatform turns into null contribute nothing.
            var platform = T.Self.ParsePlatform(afterDot);
            if (platform == null)
            {
                return; // Not a valid platform
            }
            // Model lines give an install section in field 1 and hardware IDs from field 2, so
            // reading from index 2 keeps only the IDs; a missing section gives an empty list.
            var pnpIds = InfParser.FlattenLists(SafeGetAllFields(model, 2));
            if (pnpIds.Count == 0)
            {
                return;
            }
            // Several sections can map to the same platform label; their IDs are appended,
            // duplicates included.
            if (!allPnpIds.ContainsKey(platform))
            {
                allPnpIds[platform] = new List<string>();
            }
            allPnpIds[platform].AddRange(pnpIds);
        }

        public String[] GetCatalogs()
        {
            var retval = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each catalog key is looked up in Version; absent keys are skipped and names equal
            // when ignoring case are kept once.
            foreach(var catKey in SetupApi.CatalogKeyNames)
            {
                var catName = GetStringField("Version", catKey, 1);
                if (catName != null)
                {
                    retval.Add(catName);
                }
            }
            return new List<string>(retval).ToArray();
        }

        /// <summary>
        /// A Win32Exception anywhere in the walk, such as a missing section, becomes an empty list,
        /// discarding lines already read.
        /// </summary>
        private List<List<String>> SafeGetAllFields(String section, uint firstIndex)
        {
            try
            {
                return GetAllFields(section, firstIndex);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return new List<List<String>>();
            }
        }

        private List<List<String>> GetAllFields(String section, uint firstIndex)
        {
            String value = null;
            var retval = new List<List<String>>();
            // A null key makes FindFirstLine return the section's first line; when the section has
            // none, the exception path in SafeGetAllFields takes over.
            INFCONTEXT context = setupApi.FindFirstLine(infHandle, section, value);
            // FindNextLine advances the same context and returns false after the last line, ending
            // the loop.
            do
            {
                retval.Add(GetAllFields(ref context, firstIndex));

            } while (setupApi.FindNextLine(ref context, out context));
            return retval;
        }

        private List<String> GetAllFields(ref INFCONTEXT context, uint firstIndex)
        {
            var retval = new List<String>();
            var numFields = setupApi.GetFieldCount(ref context);
            // Field indices are 1-based and include numFields; when firstIndex exceeds the count,
            // the line yields an empty list.
            for (var index = firstIndex; index <= numFields; ++index)
            {
                retval.Add(setupApi.GetStringField(ref context, index));
            }
            return retval;
        }
    }

    /// <summary>
    /// Example: ntamd64.6.1 splits into ntamd64 and 6.1, giving amd64 and Windows 7, so the result
    /// is Windows 7 (amd64).
    /// </summary>
    public static String ParsePlatform(String platform)
    {
        if (String.IsNullOrEmpty(platform))
        {
            return null;
        }

        var platformSplit = SplitFirstDot(platform);
        var architecture = ParseArchitecture(platformSplit[0]);
        if (architecture == null)
        {
            // Any unrecognised architecture prefix is reported as x86, whatever the OS part says.
            return "x86";
        }
        var osName = ParseOsName(platformSplit[1]);
        if (osName == null)
        {
            // No usable OS part, as in plain ntx86 or ntx86.0, yields just the architecture.
            return architecture;
        }
        return String.Format("{0} ({1})", osName, architecture);
    }

    static String[] SplitFirstDot(String s)
    {
        // Only the first dot separates: nt.5.1 gives nt and 5.1, and text without a dot gives
        // itself and an empty string.
        var sSplit = s.Split('.');
        if (sSplit.Length == 1)
        {
            return new[] {sSplit[0], ""};
        }
        else
        {
            return new[] {sSplit[0], s.Substring(sSplit[0].Length + 1)};
        }
    }

    static String ParseArchitecture(String arch)
    {
        // Case-insensitive; nt and ntx86 both mean x86.
        switch (arch.ToLowerInvariant())
        {
            case "nt":
            case "ntx86":
                return "x86";
            case "ntamd64":
                return "amd64";
            default:
                return null;
        }
    }


    static String ParseOsName(String os)
    {
        if (String.IsNullOrEmpty(os))
        {
            return null;
        }

        // Missing parts count as 0, so 6.1 becomes 6.1.0 and maps to Windows 7, while 6.1.2 maps
        // to Windows Server 2008 R2.
        var osSplit = os.Split('.');
        var major = ParseInt(osSplit, 0);
        var minor = ParseInt(osSplit, 1);
        var build = ParseInt(osSplit, 2);

        var osString = String.Format("{0}.{1}.{2}", major, minor, build);
        // A major version of 0 is treated as no OS.
        if (osString.StartsWith("0."))
        {
            return null; // Not a real os
        }

        if (osString.StartsWith("5.0."))
        {
            return "Windows 2000";
        }

        if (osString.StartsWith("5.1."))
        {
            return "Windows XP";
        }

        if (osString.StartsWith("5.2."))
        {
            return "Windows Server 2003";
        }

        if (osString == "6.0.0" || osString == "6.0.1")
        {
            return "Windows Vista";
        }

        if (osString == "6.0.2" || osString == "6.0.3")
        {
            return "Windows Server 2008";
        }

        if (osString == "6.1.0" || osString == "6.1.1")
        {
            return "Windows 7";
        }

        if (osString == "6.1.2" || osString == "6.1.3")
        {
            return "Windows Server 2008 R2";
        }


        if (osString == "6.2.0" || osString == "6.2.1")
        {
            return "Windows 8";
        }

        if (osString == "6.2.2" || osString == "6.2.3")
        {
            return "Windows Server 2012";
        }

        if (osString == "6.3.0" || osString == "6.3.1")
        {
            return "Windows 8.1";
        }

        // An unrecognised version such as 10.0 is returned as its raw text.
        return os;
    }

    /// <summary>
    /// Missing or empty parts read as 0, a 0x prefix is parsed as hex so 0x1 gives 1, and other
    /// non-numeric text throws FormatException.
    /// </summary>
    static int ParseInt(String[] dotSplit, int index)
    {
        if (index >= dotSplit.Length)
        {
            return 0;
        }
        if (dotSplit[index] == "")
        {
            return 0;
        }
        if (dotSplit[index].StartsWith("0x"))
        {
            return int.Parse(dotSplit[index].Substring(2), System.Globalization.NumberStyles.HexNumber);
        }
        return Int32.Parse(dotSplit[index]);
    }
}
}
