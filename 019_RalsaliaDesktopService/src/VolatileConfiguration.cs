/*
 * Stores and reads typed values in one registry key under HKEY_LOCAL_MACHINE, at the given
 * software prefix plus Ralsalia\Mirage Desktop Service. The key is opened with full access in the
 * constructor and kept until Dispose. Booleans and Int32 values are stored as DWORDs, Int64 values
 * as 8 binary bytes from BitConverter, and strings as string values. Each getter that takes a
 * default returns it when GetValue yields null; the overloads without a default pass the raw
 * result to the NativeRegistryValue conversions.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Wrapper of the Volatile Configuration service can keep in an agile way values in the registry
    /// dinamically and safely changed and watch later by others.
    /// The user must call Dispose at the end if this class instance to release the underneath native keyhandle 
    /// successfully.
    /// </summary>
    public class VolatileConfiguration : IVolatileConfiguration, IDisposable
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolatileConfiguration));

        private INativeKey configKey;
        
        public VolatileConfiguration(string softwarePrefix)
        {
            configKey = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, 
                                           PathUtils.FullPath(softwarePrefix, @"\Ralsalia\Mirage Desktop Service"),
                                           Win32Defs.RegSAM.AllAccess);
        }
        
        public void Dispose()
        {
            // Releases the key handle; no other member may be called afterwards, since every one
            // goes through configKey.
            configKey.Dispose();
        }
        
        public void SetBoolValue(string key, bool value)
        {
             // True is written as 1 and false as 0.
             configKey.SetValue(NativeRegistryValue.FromDword(key, BoolToUInt(value)));
        }
        
        public bool GetBoolValue(string key)
        {
           return UIntToBool(NativeRegistryValue.AsDword(configKey.GetValue(key)));
        }

        public bool GetBoolValue(string key, bool defaultValue)
        {
            NativeRegistryValue value = configKey.GetValue(key);
            if (value == null) {
                logger.TraceFormat("Failed to get Bool value {0} (no such value), returning {1}", key, defaultValue);
                return defaultValue;
            }

            return UIntToBool(NativeRegistryValue.AsDword(value));
        }
        
        public void SetInt32Value(string name, Int32 value)
        {
            // The cast reinterprets the bits in the default unchecked context: -1 is stored as
            // 4294967295, and GetInt32Value casts it back to -1.
            configKey.SetValue(NativeRegistryValue.FromDword(name, (UInt32) value));
        }
        
        public Int32 GetInt32Value(string name)
        {
            return (Int32) NativeRegistryValue.AsDword(configKey.GetValue(name));
        }

        public Int32 GetInt32Value(string name, Int32 defaultValue)
        {
            NativeRegistryValue value = configKey.GetValue(name);
            if (value == null) {
                logger.TraceFormat("Failed to get Int32 value {0} (no such value), returning {1}", name, defaultValue);
                return defaultValue;
            }

            return (Int32) NativeRegistryValue.AsDword(value);
        }

        public void SetInt64Value(string name, long value)
        {
            // BitConverter uses the machine's byte order, and GetInt64Value decodes with the same
            // class, so the round trip holds on one machine.
            Byte[] valueAsBytes = BitConverter.GetBytes(value);
            configKey.SetValue(NativeRegistryValue.FromBinary(name, valueAsBytes));
        }
        
        public Int64 GetInt64Value(string name, long defaultValue)
        {
            NativeRegistryValue value = configKey.GetValue(name);
            if (value == null)
            {
                logger.TraceFormat("Failed to get Int64 value {0} (no such value), returning {1}", name, defaultValue);
                return defaultValue;
            }
            // Reads the first 8 bytes of the raw data without checking the value's type; shorter
            // data, such as a 4-byte DWORD, makes ToInt64 throw.
            return BitConverter.ToInt64(value.data, 0);
        }

        private static bool UIntToBool(UInt32 value)
        {
            // Only exactly 1 reads as true; a stored 2 reads as false.
            if (value == TRUE)
            {
                return true;
            }
            return false;
        }

        private static UInt32 BoolToUInt(bool value)
        {
            return value ? TRUE : FALSE;
        }

        const UInt32 FALSE = 0;
        /// <summary>
        /// TRUE evaluates to 1, the only value UIntToBool accepts as true.
        /// </summary>
        const UInt32 TRUE = FALSE + 1;


        public void SetStringValue(string name, string value)
        {
            configKey.SetValue(NativeRegistryValue.FromString(name, value));
        }
        
        public string GetStringValue(string name)
        {
            return NativeRegistryValue.AsString(configKey.GetValue(name));
        }
        
        public string GetStringValue(string name, string defaultValue)
        {
            NativeRegistryValue value = configKey.GetValue(name);
            if (value == null)
            {
                logger.TraceFormat("Failed to get string value {0} (no such value), returning {1}", name, defaultValue);
                return defaultValue;
            }

            return NativeRegistryValue.AsString(value);
        }

        public void DeleteValue(string name)
        {
            // Removes the named value from the key; later getters with a default then return that
            // default.
            configKey.DeleteValue(name);
        }
    }
}
