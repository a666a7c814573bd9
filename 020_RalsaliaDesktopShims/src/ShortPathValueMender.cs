/*
 * Rewrites registry values that contain 8.3 short paths so that they hold the expanded long path.
 * MendCom handles a single string or expandable-string value: it finds one short path inside the
 * text, expands it and replaces it. It adds quotes when the key is a shell verb's command key.
 * MendMultiString expands each entry of a multi-string value that is detected as a short path.
 * MendPath strips surrounding quotes and hands the path to the expander.
 */
using System;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class ShortPathValueMender
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ShortPathValueMender));

        public static void MendCom(INativeKey key, string keyPath, string valueName, IShortPathExpander expander)
        {
            // valueType is filled in even when the value is rejected, so PerformMend can write the
            // value back with its original type, keeping an expandable string expandable.
            var value = ExtractStringValue(key, valueName, out uint valueType);
            if (value == null)
            {
                return;
            }

            var shortPathInValue = T.Self.ExtractShortPathFromValue(value);
            if (shortPathInValue == null)
            {
                return;
            }

            // A null result from FixShortPathValue means there is nothing to replace, and the
            // value is left as it was.
            var longPathByLosing = T.Self.FixShortPathValue(shortPathInValue, expander);
            if (longPathByLosing == null)
            {
                return;
            }

            PerformMend(key, keyPath, valueName, valueType, value, shortPathInValue, longPathByLosing);
        }

        public static void MendMultiString(INativeKey key, string valueName, IShortPathExpander expander)
        {
            if (key == null)
            {
                logger.DebugFormat("MendMultiString: Skipping mending because key is null");
                return;
            }

            var value = key.GetValue(valueName);
            if (value == null)
            {
                logger.DebugFormat("MendMultiString: Skipping mending because value is null (valueName={0})", valueName);
                return;
            }

            var originalList = NativeRegistryValue.AsMultiString(value);
            for (int i = 0; i < originalList.Length; i++)
            {
                // Entries that ShortPathDetective does not flag are kept verbatim, as are flagged
                // entries for which FixShortPathValue returns null.
                if (!ShortPathDetective.IsShortPath(originalList[i]))
                {
                    continue;
                }

                var replacement = T.Self.FixShortPathValue(originalList[i], expander);
                if (replacement != null)
                {
                    originalList[i] = replacement;
                }
            }

            // The whole list is written back even when no entry changed.
            key.SetValue(NativeRegistryValue.FromMultiString(valueName, originalList));
        }

        public static string MendPath(string path, IShortPathExpander expander)
        {
            return expander.Expand(Unquote(path));
        }


        private static void PerformMend(INativeKey key, string keyPath, string valueName, uint valueType,
            string value, string shortPathInValue,
            string longPathByLosing)
        {
            // A key path such as "...\txtfile\shell\open\command" gets the long path wrapped in
            // double quotes, presumably so that spaces in it keep the command line intact; other
            // keys get it bare.
            string originalLongPath = IsShellCommand(keyPath) ? Quote(longPathByLosing) : longPathByLosing;
            // string.Replace substitutes every occurrence of the short path in the value, not only
            // the first.
            var newValue = value.Replace(shortPathInValue, originalLongPath);
            logger.TraceFormat("Replacing {0}\\{1} value '{2}' with '{3}'", key.SafeObjectName(), valueName, value, newValue);
            key.SetValue(NativeRegistryValue.FromString(valueName, newValue, valueType));
        }

        private static bool IsShellCommand(string keyPath)
        {
            var pathParts = PathUtils.Split(keyPath);
            if (pathParts.Length < 3)
            {
                return false;
            }

            // The check looks at the third-from-last and last components only, so any verb name
            // may sit between "shell" and "command".
            return string.Equals("shell", pathParts[pathParts.Length - 3], StringComparison.OrdinalIgnoreCase)
                   && string.Equals("command", pathParts[pathParts.Length - 1], StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractStringValue(INativeKey key, string valueName, out uint valueType)
        {
            valueType = 0;
            var valueObject = key.GetValue(valueName);
            if (valueObject == null)
            {
                return null;
            }

            // Any type other than string or expandable string yields null, and MendCom then does
            // nothing.
            valueType = valueObject.type;
            if (valueObject.type != (uint)RegistryValueKind.String
                && valueObject.type != (uint)RegistryValueKind.ExpandString)
            {
                return null;
            }

            return NativeRegistryValue.AsString(valueObject);
        }

        private static string Unquote(string s)
        {
            if (!s.StartsWith("\""))
            {
                return s;
            }

            // A string that starts with a quote loses its first and last characters, so
            // "\"C:\A~1\"" becomes C:\A~1; the closing character is not checked.
            return s.Substring(1, s.Length - 2);
        }

        private static string Quote(string s)
        {
            return string.Format("\"{0}\"", s);
        }
    }
}
