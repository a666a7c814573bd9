using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils.Tests
{
    /// <summary>
    /// The 010 world, with SetupAPI (a Windows DLL) replaced by a reader of plain INF text.
    /// </summary>
    internal class TestWorld : Real
    {
        public static void Use()
        {
            T.SetWorld(new TestWorld());
        }

        public override ISetupApi CreateSetupApi()
        {
            return new InfTextSetupApi();
        }

        public static RulesDirectory Rule(string path, string filter, bool recursive)
        {
            return new RulesDirectory { path = path, filter = filter, recursive = recursive };
        }

        public static ImageArea Area(RulesDirectory[] include, params RulesDirectory[] exclude)
        {
            return new ImageArea { IncludeList = include, ExcludeList = exclude };
        }

        public static IMacroExpander Macros(params MacroExpansion[] macros)
        {
            return new MacroExpanderLogic(macros.ToList());
        }
    }

    /// <summary>
    /// Sections of "key = field1, field2" lines; a context's Section and Line index into them.
    /// Field 0 is the key, as in SetupAPI, and a miss throws a Win32Exception like SetupApi does.
    /// </summary>
    internal class InfTextSetupApi : ISetupApi
    {
        private readonly List<KeyValuePair<string, List<string[]>>> sections = new List<KeyValuePair<string, List<string[]>>>();

        public IntPtr OpenInfFile(string fileName, IntPtr infClass, uint infStyle, out uint errorLine)
        {
            errorLine = 0;
            foreach (var raw in File.ReadAllLines(fileName))
            {
                var line = raw.Trim();
                if (line.StartsWith("["))
                {
                    sections.Add(new KeyValuePair<string, List<string[]>>(line.Trim('[', ']'), new List<string[]>()));
                }
                else if (line.Length > 0)
                {
                    var eq = line.IndexOf('=');
                    var key = eq < 0 ? "" : line.Substring(0, eq).Trim();
                    var fields = line.Substring(eq + 1).Split(',').Select(f => f.Trim());
                    sections.Last().Value.Add(new[] { key }.Concat(fields).ToArray());
                }
            }
            return new IntPtr(1);
        }

        public void CloseInfFile(IntPtr infHandle)
        {
        }

        public INFCONTEXT FindFirstLine(IntPtr infHandle, string section, string key)
        {
            var s = sections.FindIndex(x => string.Equals(x.Key, section, StringComparison.OrdinalIgnoreCase));
            var l = s < 0 ? -1 : sections[s].Value.FindIndex(x => key == null || string.Equals(x[0], key, StringComparison.OrdinalIgnoreCase));
            if (l < 0)
            {
                throw new Win32Exception(2);
            }
            return new INFCONTEXT { Section = (uint)s, Line = (uint)l };
        }

        public string GetStringField(ref INFCONTEXT infContext, uint fieldIndex)
        {
            var fields = sections[(int)infContext.Section].Value[(int)infContext.Line];
            if (fieldIndex >= fields.Length)
            {
                throw new Win32Exception(13);
            }
            return fields[fieldIndex];
        }

        public string ClassNameFromGuid(string classGuidString)
        {
            return "ClassOf" + classGuidString;
        }

        public uint GetFieldCount(ref INFCONTEXT infContext)
        {
            return (uint)sections[(int)infContext.Section].Value[(int)infContext.Line].Length - 1;
        }

        public bool FindNextLine(ref INFCONTEXT inInfContext, out INFCONTEXT outInfContext)
        {
            outInfContext = inInfContext;
            outInfContext.Line++;
            return outInfContext.Line < sections[(int)inInfContext.Section].Value.Count;
        }

        public void GetInfClass(string infPath, ref SetupApiGUID classGuid, out string className) { throw new NotSupportedException(); }
        public IntPtr CreateDeviceInfoList(ref SetupApiGUID classGuid) { throw new NotSupportedException(); }
        public void CreateDeviceInfo(IntPtr deviceInfoSet, string deviceName, ref SetupApiGUID classGuid, ref SP_DEVINFO_DATA deviceInfoData) { throw new NotSupportedException(); }
        public void SetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, string propertyBuffer) { throw new NotSupportedException(); }
        public void CallClassInstaller(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData) { throw new NotSupportedException(); }
        public void CopyToOemInf(string infPath) { throw new NotSupportedException(); }
        public void UpdateDriverForPlugAndPlayDevices(string hardwareId, string fullInfPath) { throw new NotSupportedException(); }
    }
}
