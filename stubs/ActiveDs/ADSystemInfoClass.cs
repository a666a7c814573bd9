// Stand-in for ActiveDs.ADSystemInfoClass (ADSI COM interop, Windows only): UserName and ComputerName are read from
// the system's ADSystemInfo COM object by late binding. Where that object does not exist (a machine
// without ADSI, or not Windows) the read throws, as the real object does off a domain.
using System;
using System.Reflection;

namespace ActiveDs
{
    public class ADSystemInfoClass
    {
        /// <summary>
        /// The distinguished name of the logged-on user.
        /// </summary>
        public string UserName
        {
            get { return Read("UserName"); }
        }

        /// <summary>
        /// The distinguished name of this computer.
        /// </summary>
        public string ComputerName
        {
            get { return Read("ComputerName"); }
        }

        private static string Read(string property)
        {
            Type type = Type.GetTypeFromProgID("ADSystemInfo", true);
            object systemInfo = Activator.CreateInstance(type);
            return (string)type.InvokeMember(property, BindingFlags.GetProperty, null, systemInfo, null);
        }
    }
}
