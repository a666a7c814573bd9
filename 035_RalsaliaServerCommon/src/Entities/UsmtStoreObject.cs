using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A USMT (user state migration tool) version kept in the store: its version, the version of
    /// its binaries, where its files are, and the operating systems it supports as a
    /// ';'-separated list.
    /// </summary>
    public class UsmtStoreObject
    {
        private int id;
        private string version;
        private string binariesVersion;
        private string path;
        private string osVersions;

        public virtual int Id
        {
            get { return id; }
            set { id = value; }
        }

        public virtual string Version
        {
            get { return version; }
            set { version = value; }
        }

        public virtual string BinariesVersion
        {
            get { return binariesVersion; }
            set { binariesVersion = value; }
        }

        public virtual string Path
        {
            get { return path; }
            set { path = value; }
        }

        public virtual string OsVersions
        {
            get { return osVersions; }
            set { osVersions = value; }
        }

        /// <summary>
        /// Stores the OSes as their names, each followed by ';' (e.g. "XP;Win7;").
        /// </summary>
        public virtual void SetSupportedOsVersions(IEnumerable<OSVersion> oses)
        {
            osVersions = oses == null ? null : string.Concat(oses.Select(os => os + ";"));
        }

        public override string ToString()
        {
            return string.Format("[usmt={0},binaries={1},path={2},os={3}]", version, binariesVersion, path, osVersions);
        }
    }
}
