/*
 * Maps base-image guids to file openers, with key 0 reserved for the machine area. The constructor
 * copies the supplied dictionary, so later changes to the caller's map do not affect lookups. Get
 * throws ArgumentException for any guid that has no entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.DataTransfer
{
    public class FileOpenerIndex : IFileOpenerIndex
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FileOpenerIndex));

        private readonly IDictionary<int, IFileOpener> fileOpeners;

        public FileOpenerIndex(IFileOpener machineArea, IDictionary<int, IFileOpener> baseImages)
        {
            if (baseImages != null)
            {
                fileOpeners = new Dictionary<int, IFileOpener>(baseImages);

                DumpBaseImages(baseImages);
            }
            else
            {
                fileOpeners = new Dictionary<int, IFileOpener>();
                logger.TraceFormat("Creating empty FileOpenerIndex");
            }

            // Written after the copy, so a base image passed under key 0 is replaced by the
            // machine area.
            fileOpeners[0] = machineArea;
        }

        public IFileOpener Get(int guid)
        {
            IFileOpener fileOpener;
            if (fileOpeners.TryGetValue(guid, out fileOpener))
            {
                return fileOpener;
            }
            throw new ArgumentException("Unable to find FileOpener for BI guid " + guid);
        }

        private static void DumpBaseImages(IDictionary<int, IFileOpener> dictionary)
        {
            var sb = new StringBuilder("Creating FileOpenerIndex with BI guids: ");
            foreach (var loc in dictionary.Keys)
            {
                sb.Append(loc).Append(' ');
            }
            // The caller must have filled the keys into a single trace line, for example "Creating
            // FileOpenerIndex with BI guids: 3 7 ".
            logger.TraceFormat("{0}", sb);
        }
    }
}
