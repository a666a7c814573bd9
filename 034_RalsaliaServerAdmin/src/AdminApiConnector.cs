/*
 * Wraps a remote management proxy built from a host string, and adds helpers that read a file
 * through a NasFileSystem and pass either the raw bytes or an XML-deserialized object to that
 * proxy. The constructor creates the proxy at once, so every public call uses serverCfg directly.
 * All file reads share one IO thread pool owned by the instance. Shutdown must come last, since it
 * nulls serverCfg and stops the pool that the file helpers rely on.
 */
namespace Ralsalia.Server.Admin
{
    using System;
    using Ralsalia.Management.Common;
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using System.IO;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.DataStructures;

    /// <summary>
    /// Provides manageent interface wrapper
    /// </summary>
    public class AdminApiConnector
    {
        protected readonly string remoteHost;
        /// <summary>
        /// Created once per instance at field initialization, shared by every NasFileSystem built
        /// in the read helpers, and stopped only in Shutdown.
        /// </summary>
        protected readonly IIoThreadPool threadPool = IoThreadPool.CreateThreadPool();

        /// <summary>
        /// Service handle
        /// </summary>
        protected IAdminApi serverCfg;

        /// <summary>
        /// Initializes a new instance of the AdminApiConnector class.
        /// </summary>
        /// <param name="remoteHost"></param>
        public AdminApiConnector(string remoteHost)
        {
            this.remoteHost = remoteHost;
            // On first use serverCfg is still null, so the close step inside ResetConnection does
            // nothing and only the new proxy is created.
            this.ResetConnection();
        }

        public void Shutdown()
        {
            // The connection is closed before the pool is stopped and waited on.
            this.SafeCloseConnection();
            this.threadPool.ShutdownAndWaitForCompletion();
        }

        protected void ResetConnection()
        {
            // Closing first means a repeated reset does not leave the previous proxy open when the
            // field is overwritten.
            this.SafeCloseConnection();
            this.serverCfg = new AdminApiProxy(NetUtils.ConstructMgmtAddress(this.remoteHost));
        }

        protected void SafeCloseConnection()
        {
            if (null != this.serverCfg)
            {
                // Close failures are swallowed so that reset and shutdown still go on; the field
                // is nulled either way.
                try
                {
                    ((AdminApiProxy)this.serverCfg).Close();
                }
                catch (Exception)
                {
                    // Ignore
                }
                this.serverCfg = null;
            }
        }

        public byte[] GetObjectBuffer(string path)
        {
            // Returns null, after printing a message, when the file cannot be opened; every caller
            // treats null as "do nothing" and returns null or nothing itself.
            var fs = new NasFileSystem(this.threadPool);

            // get file content
            byte[] body;
            using (var file = fs.OpenFileRead(new FileProperties { path = path, @type = FileType.PlainData }))
            {
                if (null == file)
                {
                    Console.WriteLine("Unable to open file: {0}", path);
                    return null;
                }

                // The length is cast to int, so the file must be under 2 GB to fit in a single
                // array. Read is called until the array is filled.
                body = ArrayAllocator<byte>.Allocate((int)file.Length);
                // ReadFully returns the count actually read, so getting 100 of 120 expected bytes
                // throws EndOfStreamException rather than returning a partial buffer.
                if (file.ReadFully(body, body.Length) < body.Length)
                {
                    throw new EndOfStreamException();
                }
                file.Close();
            }

            return body;
        }

        public void SetFactoryPolicy(string path)
        {
            // A missing file makes this a silent no-op apart from the message GetObjectBuffer
            // printed.
            var buf = this.GetObjectBuffer(path);

            if (null != buf)
            {
                var fileReader = new StreamReader(new MemoryStream(buf));
                var policyObj = XmlUtils.XmlDeserializeObject<DesktopPolicy>(fileReader);
                this.serverCfg.SetFactoryPolicy(policyObj);
            }
        }

        public BIRulesId AddBIRules(string fileName, string rulesName)
        {
            var buf = this.GetObjectBuffer(fileName);

            if (null != buf)
            {
                var fileReader = new StreamReader(new MemoryStream(buf));
                var policyObj = XmlUtils.XmlDeserializeObject<BiRules>(fileReader);
                // The rules name is passed with an empty string as the third argument.
                return this.serverCfg.AddBiRules(policyObj, rulesName, "");
            }

            return null;
        }

        public void SetDefaultBiRules(BIRulesId id)
        {
            this.serverCfg.SetAsDefaultRules(id);
        }

        public LicenseInfo UpdateLicense(string path)
        {
            var buf = this.GetObjectBuffer(path);

            if (null != buf)
            {
                // The license file goes to the server as raw bytes, not deserialized.
                return this.serverCfg.UpdateLicense(buf);
            }

            return null;
        }

        public LicenseInfo UpdateLicenseSerial(string serial)
        {
            return this.serverCfg.UpdateLicenseSerial(serial);
        }

        public PolicyIdentifier AddPolicy(string path, string name)
        {
            var buf = this.GetObjectBuffer(path);

            if (null != buf)
            {
                var fileReader = new StreamReader(new MemoryStream(buf));
                var desktopPolicy = XmlUtils.XmlDeserializeObject<DesktopPolicy>(fileReader);
                // Goes through AddPolicyObject, so both entry points send null as the third
                // argument.
                return AddPolicyObject(desktopPolicy, name);
            }

            return null;
        }

        /// <summary>
        /// Adds a policy object.
        /// </summary>
        /// <param name="policyObj">The policy object.</param>
        /// <param name="name">The policy file's name.</param>
        /// <returns>The policy id.</returns>
        public PolicyIdentifier AddPolicyObject(DesktopPolicy policyObj, string name)
        {
            return this.serverCfg.AddPolicy(policyObj, name, null);
        }

        public bool AddStaticMinimalSet(string path)
        {
            var fs = new NasFileSystem(this.threadPool);
            // Reads through ReadFromFile (OpenFile with Open and Read access) instead of
            // GetObjectBuffer, so there is no null-return path and the whole content goes to the
            // server as bytes.
            var body = ReadFromFile(fs, path);

            return this.serverCfg.AddStaticMinimalSet(body);
        }

        public bool AddDesktopInstaller(string path)
        {
            var fs = new NasFileSystem(this.threadPool);
            var body = ReadFromFile(fs, path);

            return this.serverCfg.AddDesktopInstaller(body);
        }

        public bool AddCommonFilesList(string path)
        {
            var fs = new NasFileSystem(this.threadPool);
            var body = ReadFromFile(fs, path);

            return this.serverCfg.AddCommonFilesList(body);
        }

        /// <summary>
        /// Gets the pre-configured view policy
        /// </summary>
        /// <returns>
        /// True - A view policy exists
        /// </returns>
        public bool HasBuiltinViewPolicy()
        {
            PageProperties pageProperties = new PageProperties();
            pageProperties.PageSize = 1;
            // Only the count of built-in policies matters, so a page size of 1 is enough and the
            // answer comes from TotalElements rather than the page contents.
            pageProperties.Filter = FilterExpressions.And(new FilterDescription(ElementProperties.POLICY_BUILT_IN, QueryFilterOperator.Eq, true));

            QueryPage<PolicyInfo> result = this.serverCfg.NextPolicies(pageProperties);
            return result.TotalElements > 0;
        }

        private static byte[] ReadFromFile(IFileSystem fs, string path)
        {
            byte[] body;

            using (var file = fs.OpenFile(new FileProperties { path = path, @type = FileType.PlainData }, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // The buffer is sized from the length at open time; Read is called until it is
                // filled.
                body = new byte[file.Length];
                if (file.ReadFully(body, body.Length) < body.Length)
                {
                    throw new EndOfStreamException();
                }
                file.Close();
            }

            return body;
        }
    }
}
