/*
 * Maps numeric codes to localized text by using each code as a key into one resource table: server
 * event minor or major codes, desktop messages, VSS messages or audit events. Lookups use the
 * current UI culture and return null when no entry exists.
 */
using System;
using System.Resources;

namespace Ralsalia.Common.Resources
{
    public static class EventCode
    {
        public static String GetLongDescription(long code)
        {
            return ServerEventMinorCodes.ResourceManager.GetString(code.ToString());
        }

        public static String GetShortDescription(long code)
        {
            return ServerEventMajorCodes.ResourceManager.GetString(code.ToString());
        }
        
        public static String GetDesktopMessage(long code)
        {
            return DesktopMessages.ResourceManager.GetString(code.ToString());
        }
        
        public static String GetVssMessage(long code) 
        {
            // VSS keys are lowercase hex with a 0x prefix, so 255 gives "0xff", unlike the decimal
            // keys of the other tables.
            String vssCodeKey = "0x" + code.ToString("X").ToLower();
            return VssMessages.ResourceManager.GetString(vssCodeKey);
        }
        
        public static String GetRelaxingVssMessage() 
        {
            return VssMessages.ResourceManager.GetString("RelaxingVssMessage");
        }

        public static String GetAuditEventMessage(long code)
        {
            return AuditEventCodes.ResourceManager.GetString(code.ToString());
        }
    }
}
