using System;
using System.IO;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net
{
    /// <summary>
    /// Keeps the gateway token in a file of the agent's work file system, so a restarted agent
    /// logs on with it; the account stays in memory.
    /// </summary>
    public class AuthenTokenStore : DefaultAuthenTokenStore
    {
        public const string TokenFile = "gateway.token";

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AuthenTokenStore));

        private readonly IFileSystem fileSystem;

        public AuthenTokenStore(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public override byte[] Token
        {
            get
            {
                var properties = new FileProperties { path = TokenFile, type = FileType.PlainData };
                try
                {
                    if (!fileSystem.Exists(properties))
                    {
                        return null;
                    }
                    using (IFileStream stream = fileSystem.OpenFile(properties, FileMode.Open, FileAccess.Read))
                    {
                        var token = new byte[stream.Length];
                        int read = stream.Read(token, 0, token.Length);
                        return read == token.Length ? token : null;
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.ReThrowExceptionIfFatal(e);
                    logger.Warn("Unable to read the gateway token", e);
                    return null;
                }
            }
            set
            {
                var properties = new FileProperties { path = TokenFile, type = FileType.PlainData };
                if (value == null)
                {
                    fileSystem.DeleteFile(properties);
                    return;
                }
                using (IFileStream stream = fileSystem.OpenFile(properties, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(value, 0, value.Length);
                }
            }
        }
    }
}
