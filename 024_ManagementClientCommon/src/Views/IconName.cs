/*
 * Defines the icon name strings used by views, such as server states and navigation nodes, as
 * constants. When the type initializes, it also builds iconNames, a list of all of them, through
 * reflection. Adding a new public string constant to the class is enough to include it in the
 * list.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Management.ClientCommon.Views
{
    public class IconName
    {
        public const string ServerOk = "server_active";
        public const string ServerDown = "server_disabled";
        public const string ServerConnectionError = "server_warning";
        public const string ServerComunicating = "server";
        
        public const string BIs = "base_images";
        public const string CommonTasks = "common_tasks";
        public const string Cvds = "cvds";
        public const string ProblematicCvds = "problematic_cvds";
        public const string Dashboard = "dashboard";
        public const string Device = "device";
        public const string PendingDevices = "device_inventory_pending";
        public const string RejectedDevices = "device_inventory_rejected";
        public const string Logs = "logs";
        public const string Policies = "policies";
        public const string ReferenceCvds = "reference_cvds";
        public const string SystemControl = "system_control";
        public const string Tasks = "tasks";
        public const string UsesrAndRoles = "users_and_roles";
        public const string Root = "root";
        public const string GettingStarted = "getting_started";
        public const string DynamicCvds = "dynamic_cvds";
        public const string Configuration="configuration";
        public const string Reports = "reports";
        public const string Archive = "archive";
        public const string BarchReflector = "proxies";
        public const string Servers = "servers";
        public const string Volumes = "volumes";
        public const string Profiles = "profiles";
        public const string Assignments = "layer_ass";
        public const string DriverLibrary = "drivers_lib";
        public const string AppLayers = "app_layer";
        public const string Folders = "folders";
        public const string Gateways = "gateways";

        public static readonly IList<string> iconNames;

        static IconName()
        {
            var icons = new List<string>();
            // GetFields without flags returns public static and public instance fields; iconNames
            // itself is skipped because its type is IList<string>, not string.
            var fields = typeof(IconName).GetFields();
            foreach (var field in fields)
            {
                if (field.IsPublic && field.FieldType == typeof(string))
                {
                    // GetRawConstantValue works only on const fields; a public static string field
                    // that is not const would make it throw InvalidOperationException here.
                    var icon = (string)(field.GetRawConstantValue());
                    icons.Add(icon);
                }
            }
            // The list order follows the order in which reflection returns the fields, which is
            // not guaranteed to match declaration order.
            iconNames = icons;
        }
    }
} 
