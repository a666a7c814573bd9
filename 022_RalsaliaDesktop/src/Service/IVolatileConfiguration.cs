/*
 * Disposable typed key-value store. Bool, Int32 and string values each have a setter and two
 * getters, one of which takes a fallback default, while Int64 has a setter and only a getter that
 * takes a default.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IVolatileConfiguration : IDisposable
    {
        void SetBoolValue(string key, bool value);
        bool GetBoolValue(string key);
        bool GetBoolValue(string key, bool defaultValue);
        void SetInt32Value(string key, int value);
        int GetInt32Value(string key);
        int GetInt32Value(string key, int defaultValue);
        void SetStringValue(string key, string value);
        string GetStringValue(string key);
        string GetStringValue(string key, string defaultValue);
        void DeleteValue(string key);
        void SetInt64Value(string key, long value);
        /// <summary>
        /// There is no Int64 getter without a default, so every Int64 read must supply one.
        /// </summary>
        long GetInt64Value(string key, long defaultValue); 
    }
}
