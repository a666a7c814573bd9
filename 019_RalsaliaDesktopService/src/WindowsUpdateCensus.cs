/*
 * Lists installed Windows updates by running a WMI query on the Win32_QuickFixEngineering class
 * and turning each result object into an AddRemoveProgram entry with fixed publisher and parent
 * key values. If the whole query fails, the quit event is checked and an empty list is returned.
 * If a single object cannot be converted, only that entry is skipped, and the rest of the list is
 * still built.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class WindowsUpdateCensus
    {
        readonly ILogger logger = LogFactory.GetLogger(typeof(WindowsUpdateCensus));

        public List<AddRemoveProgram> WindowsUpdateList()
        {
            try {
                return UnsafeWindowsUpdateList();
            } 
            catch (Exception ex)
            {
                // This is called inside the catch block, so any exception that CheckQuitEvent
                // raises leaves WindowsUpdateList instead of being turned into an empty list.
                T.Self.GetQuitEvent().CheckQuitEvent();
                logger.TraceFormat("Failed to collect WindowsUpdateList: {0}", ex.Message);
                return new List<AddRemoveProgram>();
            }
        }

        private List<AddRemoveProgram> UnsafeWindowsUpdateList()
        {
            var scope = T.Self.CreateManagementScope();
            var query = string.Format("select * from {0}", "Win32_QuickFixEngineering");
            var results = T.Self.ExecuteWMIQuery(scope, query);
            var programs = new List<AddRemoveProgram>();

            foreach (IWMIObject queryObj in results)
            {
                // Each WMI object is disposed at the end of its iteration, whether or not it could
                // be added.
                using (queryObj)
                {
                    SafeAddProgram(programs, queryObj);
                }
            }
            return programs;
        }

        private void SafeAddProgram(List<AddRemoveProgram> programs, IWMIObject wmiObject)
        {
            try {
                programs.Add(GetWindowsUpdate(wmiObject));
            }
            catch (Exception ex) {
                logger.TraceFormat("Failed to add windows update: {0}", ex.Message);
            }
        }

        private AddRemoveProgram GetWindowsUpdate(IWMIObject wmiObject)
        {
            // A property value that is not a string makes the cast throw, and SafeAddProgram then
            // skips the entry. A null value formats as empty text, so Description "Update" and
            // HotFixID "X1" give "Update for Microsoft Windows (X1)".
            var description = (string)wmiObject.GetPropertyValue("Description");
            var hotFixId    = (string)wmiObject.GetPropertyValue("HotFixID");
            var addRemove   = new AddRemoveProgram
            {
                DisplayName       = string.Format("{0} for Microsoft Windows ({1})", description, hotFixId),
                DisplayVersion    = string.Empty,
                InstallLocation   = string.Empty,
                Publisher         = "Microsoft Corporation",
                ParentKeyName     = "Windows",
                SystemComponent   = -1
            };
            return addRemove;
        }
    }
}
