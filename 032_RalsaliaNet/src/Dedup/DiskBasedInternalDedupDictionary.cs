/*
 * Stores, for each content signature, the manifest paths that share it, in a file on disk, with
 * one file for data signatures and one for metadata signatures. The constructor scans the manifest
 * once to reserve a byte region per signature, chaining the signatures in the order they are first
 * seen. It then lays the regions out back to back and creates both files. The Add methods write
 * paths into their signature's region, and Compress flushes the files and drops entries that
 * report a single occurrence. The GetNext methods then hand the stored paths back one at a time,
 * and Clean closes and deletes both files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Dedup
{
    public class DiskBasedInternalDedupDictionary : IInternalDedupDictionary
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (DiskBasedInternalDedupDictionary));

        /// <summary>
        /// The reservation table is built in the constructor, which leaves compact elements in it
        /// keyed by signature. Compress sets it to null.
        /// </summary>
        private IDictionary<Signature, IInternalDedupInfoElement> manifestDuplicateData;
        /// <summary>
        /// This is the head signature and tail element of the allocation chain. The tail's
        /// NextElement is set when the next new signature arrives, so the chain follows the order
        /// in which signatures were first seen.
        /// </summary>
        private Signature firstAllocatedDataElement;
        private InternalDedupInfoElement lastAllocatedDataElement;

        private IDictionary<Signature, IInternalDedupInfoElement> manifestDuplicateMeta;
        private Signature firstAllocatedMetaElement;
        private InternalDedupInfoElement lastAllocatedMetaElement;

        /// <summary>
        /// Filled only by Compress and read by the GetNext methods, which remove a signature once
        /// its region has been fully read.
        /// </summary>
        private readonly IDictionary<Signature, IInternalDedupInfoElement> compressedManifestDuplicateData;
        private readonly IDictionary<Signature, IInternalDedupInfoElement> compressedManifestDuplicateMeta;

        /// <summary>
        /// Each lock guards one dictionary file stream and its buffers, so that a seek and the
        /// reads that follow it are not interleaved with another caller's.
        /// </summary>
        private readonly object dataLock = new object();
        private readonly object metaLock = new object();

        private readonly IFileSystem fileSystem;

        private IFileStream dictionaryDataFileStream;
        private IFileStream dictionaryMetaFileStream;

        /// <summary>
        /// The header buffers always hold exactly one 4-byte record header. The string buffers
        /// start at 256 bytes and are replaced through ref parameters when a path needs more room.
        /// </summary>
        private readonly byte[] readHeaderDataBuffer = new byte[4];
        private byte[] dataStringBuffer = new byte[256];

        private readonly byte[] readHeaderMetaBuffer = new byte[4];
        private byte[] metaStringBuffer = new byte[256];

        /// <summary>
        /// This may be null, in which case the long loops run without cancellation checks.
        /// </summary>
        private readonly IStoppableQueueStatus shouldStop;

        /// <summary>
        /// Returns twice the larger of 65536 and the configured ioBlockSize. For example, an
        /// ioBlockSize of 131072 gives 262144, and the default gives 131072.
        /// </summary>
        public static int CalcMinimalSize()
        {
            int bufSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 65536);
            return 2*Math.Max(65536, bufSize);
        }

        /// <summary>
        /// The manifest is enumerated only once. A cancellation raises OperationCanceledException
        /// before either dictionary file is created. Both files are created with CREATE_ALWAYS.
        /// </summary>
        public DiskBasedInternalDedupDictionary(IEnumerable<ManifestNode> manifest, IFileSystem fileSystem, IStoppableQueueStatus shouldStop)
        {
            this.fileSystem = fileSystem;
            this.shouldStop = shouldStop;

            manifestDuplicateData = new Dictionary<Signature, IInternalDedupInfoElement>();
            manifestDuplicateMeta = new Dictionary<Signature, IInternalDedupInfoElement>();
            IterateManifestAndSumPathLenPerSignature(manifest);
            CalcOffsetInFilePerSignature(firstAllocatedDataElement, manifestDuplicateData);
            CalcOffsetInFilePerSignature(firstAllocatedMetaElement, manifestDuplicateMeta);

            this.dictionaryDataFileStream = fileSystem.CreateFile(new FileProperties {path = "data-dedup-dictionary", type = FileType.DiskOnlyData}, FileStreamFlags.CREATE_ALWAYS);
            this.dictionaryMetaFileStream = fileSystem.CreateFile(new FileProperties {path = "meta-dedup-dictionary", type = FileType.DiskOnlyData}, FileStreamFlags.CREATE_ALWAYS);

            compressedManifestDuplicateData = new Dictionary<Signature, IInternalDedupInfoElement>();
            compressedManifestDuplicateMeta = new Dictionary<Signature, IInternalDedupInfoElement>();
        }

        /// <summary>
        /// Valid only between construction and Compress, which nulls the table. The signature must
        /// have been reserved from the manifest, or the indexer throws KeyNotFoundException. The
        /// paths added for a signature must fit in the space the manifest reserved for it, because
        /// records go at consecutive offsets within that region.
        /// </summary>
        public bool AddDataInternalDedup(Signature signature, String path)
        {
            IInternalDedupInfoElement internalDedupInfoElement = manifestDuplicateData[signature];

            return AddInternalDedup(internalDedupInfoElement, path, dictionaryDataFileStream, ref dataStringBuffer, EntryType.File);
        }

        public bool AddMetaInternalDedup(Signature signature, String path, EntryType type)
        {
            IInternalDedupInfoElement internalDedupInfoElement = manifestDuplicateMeta[signature];

            return AddInternalDedup(internalDedupInfoElement, path, dictionaryMetaFileStream, ref metaStringBuffer, type);
        }

        /// <summary>
        /// Returns null before Compress has run, for a signature that Compress did not keep, and
        /// once all of a signature's paths have been returned.
        /// </summary>
        public String GetNextDataInternalDedup(Signature signature)
        {
            IInternalDedupInfoElement internalDedupInfoElement;
            lock (dataLock)
            {
                if (!compressedManifestDuplicateData.TryGetValue(signature, out internalDedupInfoElement))
                    return null;

                EntryType type;
                return GetNextInternalDedup(internalDedupInfoElement, dictionaryDataFileStream, readHeaderDataBuffer, ref dataStringBuffer,
                                            compressedManifestDuplicateData, signature, out type);
            }
        }

        public String GetNextMetaInternalDedup(Signature signature, out EntryType type)
        {
            IInternalDedupInfoElement internalDedupInfoElement;
            lock (metaLock)
            {
                if (!compressedManifestDuplicateMeta.TryGetValue(signature, out internalDedupInfoElement))
                {
                    // A miss still has to assign the out parameter, so File is returned alongside
                    // the null path.
                    type = EntryType.File;
                    return null;
                }

                return GetNextInternalDedup(internalDedupInfoElement, dictionaryMetaFileStream, readHeaderMetaBuffer, ref metaStringBuffer,
                                            compressedManifestDuplicateMeta, signature, out type);
            }
        }

        /// <summary>
        /// Both streams are flushed before the read phase so that the records written by the Add
        /// methods are pushed out before the same streams are read back.
        /// </summary>
        public void Compress()
        {
            dictionaryDataFileStream.Flush();
            dictionaryMetaFileStream.Flush();

            CompressInternal(manifestDuplicateData, compressedManifestDuplicateData);
            manifestDuplicateData = null;

            CompressInternal(manifestDuplicateMeta, compressedManifestDuplicateMeta);
            manifestDuplicateMeta = null;
        }

        /// <summary>
        /// The non-short-circuit &amp; makes sure CleanInternal runs for the metadata side even
        /// after the data side reported false.
        /// </summary>
        public Boolean Clean()
        {
            var status = true;
            lock (dataLock)
            {
                status = status & CleanInternal(ref manifestDuplicateData, compressedManifestDuplicateData, dictionaryDataFileStream);
            }

            lock (metaLock)
            {
                status = status & CleanInternal(ref manifestDuplicateMeta, compressedManifestDuplicateMeta, dictionaryMetaFileStream);
            }
            return status;
        }

        /// <summary>
        /// A table that is still present means Compress never ran, and leftover compressed entries
        /// mean some paths were never fetched. Both make the result false, but cleanup carries on.
        /// Fatal exceptions from closing or deleting propagate, while other exceptions are logged
        /// and reported as false.
        /// </summary>
        private Boolean CleanInternal(ref IDictionary<Signature, IInternalDedupInfoElement> manifestDuplicates, ICollection<KeyValuePair<Signature, IInternalDedupInfoElement>> compressedManifestDuplicates, IFileStream dictionaryFile)
        {
            Boolean status = true;
            if (manifestDuplicates != null)
            {
                status = false;
                manifestDuplicates.Clear();
                manifestDuplicates = null;
            }

            if (compressedManifestDuplicates.Count > 0)
            {
                status = false;
            }
            compressedManifestDuplicates.Clear();

            try
            {
                dictionaryFile.Close();
            }
            catch (Exception ex)
            {
                status = false;
                if (ExceptionUtils.IsExceptionFatal(ex)) throw;
                logger.Warn("Failed to close dictionary file", ex);
            }

            try
            {
                fileSystem.DeleteFile(new FileProperties { path = dictionaryFile.Path, type = FileType.DiskOnlyData });
            }
            catch (Exception ex)
            {
                status = false;
                if (ExceptionUtils.IsExceptionFatal(ex)) throw;
                logger.Warn("Failed to delete data dictionary file", ex);
            }

            return status;
        }

        private void IterateManifestAndSumPathLenPerSignature(IEnumerable<ManifestNode> manifest)
        {
            try
            {
                if (shouldStop != null) shouldStop.StoppableTaskStarted(this);
                foreach (ManifestNode node in manifest)
                {
                    if (shouldStop != null && shouldStop.TerminateTaskIfShouldStop(this))
                    {
                        logger.Debug("IterateManifestAndSumPathLenPerSignature stopped mid work due to disconnect.");
                        throw new OperationCanceledException("Operation cancelled due to network disconnect");
                    }

                    // Delete, Nop and Skip nodes reserve nothing. Any other node may reserve space
                    // in both tables, under its data signature and under its meta signature.
                    if (node.Operation == ManifestOperation.Delete || node.Operation == ManifestOperation.Nop ||
                        node.Operation == ManifestOperation.Skip)
                        continue;

                    // Each occurrence reserves 4 header bytes plus 2 bytes per UTF-16 code unit,
                    // so a 10-character path reserves 24 bytes.
                    var pathLen = (UInt32)node.Path.Length;
                    if (ShouldAllocateData(node))
                    {
                        UpdateFirstAllocatedData(node);
                        AddPathLenToDataSignature(((FileEntry)node).DataSignature, pathLen);
                    }

                    if (ShouldAllocateMeta(node))
                    {
                        UpdateFirstAllocatedMeta(node);
                        AddPathLenToMetaSignature(node.MetaSignature, pathLen);
                    }
                }
            }
            finally 
            {
                if (shouldStop != null) shouldStop.StoppableTaskTerminated(this);
            }
        }

        /// <summary>
        /// A node qualifies when its content is data, or when it is a file being added or updated,
        /// and then only if its data signature is not null. Such a node is cast to FileEntry
        /// without a check.
        /// </summary>
        private static Boolean ShouldAllocateData(ManifestNode node)
        {
            if (ManifestUtils.IsContentData(node.Content) || (node.Type == EntryType.File &&
                                                              ManifestUtils.IsOperationAddOrUpdate(node.Operation)))
            {
                return !((FileEntry) node).DataSignature.IsNull;
            }

            return false;
        }

        /// <summary>
        /// A node qualifies when its content is metadata or its operation is add or update, and
        /// then only if its meta signature is not null.
        /// </summary>
        private static Boolean ShouldAllocateMeta(ManifestNode node)
        {
            if (ManifestUtils.IsContentMeta(node.Content) || ManifestUtils.IsOperationAddOrUpdate(node.Operation))
            {
                return !node.MetaSignature.IsNull;
            }

            return false;
        }

        private void UpdateFirstAllocatedMeta(ManifestNode node)
        {
            if (firstAllocatedMetaElement.IsNull)
            {
                firstAllocatedMetaElement = node.MetaSignature;
            }
        }

        private void UpdateFirstAllocatedData(ManifestNode node)
        {
            if (firstAllocatedDataElement.IsNull)
            {
                firstAllocatedDataElement = ((FileEntry) node).DataSignature;
            }
        }

        /// <summary>
        /// The first time a signature is seen, it gets a new element appended to the chain. Later
        /// occurrences only grow its reservation.
        /// </summary>
        private void AddPathLenToDataSignature(Signature signature, UInt32 pathLen)
        {
            IInternalDedupInfoElement internalDedupInfoElement;
            if (!manifestDuplicateData.TryGetValue(signature, out internalDedupInfoElement))
            {
                internalDedupInfoElement = CreateNewElement(ref lastAllocatedDataElement, signature);
                manifestDuplicateData[signature] = internalDedupInfoElement;
            }

            ((InternalDedupInfoElement)internalDedupInfoElement).AddCount(4 + (pathLen * 2));
        }

        private void AddPathLenToMetaSignature(Signature signature, UInt32 pathLen)
        {
            IInternalDedupInfoElement internalDedupInfoElement;
            if (!manifestDuplicateMeta.TryGetValue(signature, out internalDedupInfoElement))
            {
                internalDedupInfoElement = CreateNewElement(ref lastAllocatedMetaElement, signature);
                manifestDuplicateMeta[signature] = internalDedupInfoElement;
            }

            ((InternalDedupInfoElement)internalDedupInfoElement).AddCount(4 + (pathLen * 2));
        }

        /// <summary>
        /// Links the previous tail to the new signature and makes the new element the tail. The
        /// head is tracked separately by UpdateFirstAllocated.
        /// </summary>
        private static InternalDedupInfoElement CreateNewElement(ref InternalDedupInfoElement lastAllocatedElement, Signature nextElement)
        {
            var newElement = new InternalDedupInfoElement();

            if (lastAllocatedElement != null) lastAllocatedElement.NextElement = nextElement;
            lastAllocatedElement = newElement;

            return newElement;
        }

        /// <summary>
        /// The write position is the region start plus the bytes already written for this
        /// signature. For example, a region at 100 that already holds one 24-byte record puts the
        /// next record at 124. The result is the element's single-occurrence state after this path
        /// is counted.
        /// </summary>
        private static Boolean AddInternalDedup(IInternalDedupInfoElement internalDedupInfoElement, string path, IFileStream dictionaryFile, ref byte[] stringBuffer, EntryType type)
        {
            UInt64 offset = internalDedupInfoElement.StartOffsetInFile + internalDedupInfoElement.SigTotalPathLen;
            int allocationSize = SerializedPath(type, path, ref stringBuffer);

            dictionaryFile.Seek((Int64)offset);
            dictionaryFile.Write(stringBuffer, 0, allocationSize);

            internalDedupInfoElement.SigTotalPathLen += (UInt32)allocationSize;
            internalDedupInfoElement.IncSigOccurence();

            return internalDedupInfoElement.IsSigSingleOccurence();
        }

        /// <summary>
        /// A record is a 2-byte type word, a 2-byte length word and then the UTF-16 path bytes, so
        /// the path "ab" makes an 8-byte record with a length of 4. A path longer than 32767
        /// characters wraps the UInt16 length, so the length check throws.
        /// </summary>
        private static Int32 SerializedPath(EntryType type, String path, ref byte[] stringBuffer)
        {
            var pathLenInBytes = (UInt16)(path.Length * 2);
            int allocationSize = 4 + pathLenInBytes;

            stringBuffer = VerifyBufferIsLargeEnough(stringBuffer, allocationSize);
            DataUtils.WriteWord((UInt16) type, stringBuffer, 0);
            DataUtils.WriteWord(pathLenInBytes, stringBuffer, 2);
            var pathBuffer = Encoding.Unicode.GetBytes(path);
            if (pathBuffer.Length != pathLenInBytes)
            {
                throw new ApplicationException("Encoded path len of '" + path + "' is " + pathBuffer.Length
                                               + ", and not " + pathLenInBytes);
            }
            Array.Copy(pathBuffer, 0, stringBuffer, 4, pathBuffer.Length);

            return allocationSize;
        }

        /// <summary>
        /// Walks the chain from the head and gives each region a start offset equal to the sum of
        /// the sizes before it. For example, if A reserves 38 bytes and B reserves 10, A starts at
        /// 0 and B at 38. If no node qualified, the head is null and nothing is laid out.
        /// </summary>
        private void CalcOffsetInFilePerSignature(Signature firstAllocatedElement, IDictionary<Signature, IInternalDedupInfoElement> manifestDuplicateElements)
        {
            if (firstAllocatedElement.IsNull) return;

            UInt32 offset = 0;

            IInternalDedupInfoElement currentElement;
            manifestDuplicateElements.TryGetValue(firstAllocatedElement, out currentElement);
            var signature = firstAllocatedElement;

            try
            {
                if (shouldStop != null) shouldStop.StoppableTaskStarted(this);
                while (currentElement != null)
                {
                    if (shouldStop != null && shouldStop.TerminateTaskIfShouldStop(this))
                    {
                        logger.Debug("CalcOffsetInFilePerSignature stopped mid work due to disconnect.");
                        throw new OperationCanceledException("Operation cancelled due to network disconnect");
                    }

                    currentElement.StartOffsetInFile = offset;
                    offset += currentElement.SigTotalPathLen;
                    // The reserved size has now become the start offset of the next region.
                    // Resetting it lets the same counter track the bytes actually written by
                    // AddInternalDedup.
                    currentElement.SigTotalPathLen = 0;

                    // The link is read from the full element before the dictionary entry is
                    // replaced by its compact form.
                    Signature nextSignature = ((InternalDedupInfoElement) currentElement).NextElement;
                    var current = (InternalDedupInfoElement) currentElement;
                    manifestDuplicateElements[signature] = current.ToCompactForm();
                    signature = nextSignature;
                    if (!nextSignature.IsNull)
                    {
                        // Next signature is saved in the last signature that was added
                        //Operate on it on the next iteration
                        manifestDuplicateElements.TryGetValue(nextSignature, out currentElement);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            finally 
            {
                if (shouldStop != null) shouldStop.StoppableTaskTerminated(this);
            }
        }
        
        /// <summary>
        /// Reads a signature's records in the order they were written. Each call consumes one
        /// record by moving the start offset past it and shrinking the remaining length. For
        /// example, a region holding 24- and 14-byte records has a length of 38, then 14 after the
        /// first call, and 0 after the second, at which point the signature is removed.
        /// </summary>
        private static String GetNextInternalDedup(IInternalDedupInfoElement internalDedupInfoElement, IFileStream dictionaryFile, byte[] readHeaderBuffer, ref byte[] readStringBuffer, IDictionary<Signature, IInternalDedupInfoElement> manifestDuplicateElements, Signature signature, out EntryType type)
        {
            UInt32 offset = internalDedupInfoElement.StartOffsetInFile;

            // A region with nothing left yields null without touching the file.
            if (internalDedupInfoElement.SigTotalPathLen == 0)
            {
                type = default(EntryType);
                return null;
            }

            dictionaryFile.Seek(offset);
            dictionaryFile.Read(readHeaderBuffer, 0, 4);
            type = (EntryType) DataUtils.ReadWord(readHeaderBuffer, 0);
            UInt16 pathLenInByte = DataUtils.ReadWord(readHeaderBuffer, 2);
            // The string buffer is passed by ref so that a larger buffer is kept for later reads.
            readStringBuffer = VerifyBufferIsLargeEnough(readStringBuffer, pathLenInByte);
            dictionaryFile.Read(readStringBuffer, 0, pathLenInByte);
            UInt32 readLength = 4u + pathLenInByte;

            offset += readLength;
            internalDedupInfoElement.StartOffsetInFile = offset;
            internalDedupInfoElement.SigTotalPathLen -= readLength;
            if (internalDedupInfoElement.SigTotalPathLen == 0)
                manifestDuplicateElements.Remove(signature);

            return Encoding.Unicode.GetString(readStringBuffer, 0, pathLenInByte);
        }

        /// <summary>
        /// Takes the first entry through a fresh enumerator on every pass, because removing entries
        /// while enumerating would invalidate the enumerator. This also allows a cancellation check
        /// and a removal for each entry.
        /// </summary>
        private void CompressInternal(ICollection<KeyValuePair<Signature, IInternalDedupInfoElement>> manifestDuplicates, ICollection<KeyValuePair<Signature, IInternalDedupInfoElement>> compressedManifestDuplicates)
        {
            try
            {
                if (shouldStop != null) shouldStop.StoppableTaskStarted(this);
                while(true)
                {
                    if (shouldStop != null && shouldStop.TerminateTaskIfShouldStop(this))
                    {
                        logger.Debug("CompressInternal stopped mid work due to disconnect.");
                        throw new OperationCanceledException("Operation cancelled due to network disconnect");
                    }

                    KeyValuePair<Signature, IInternalDedupInfoElement> sigPathPair;
                    using (IEnumerator<KeyValuePair<Signature, IInternalDedupInfoElement>> manifestDuppEnum = manifestDuplicates.GetEnumerator())
                    {
                        if (manifestDuppEnum.MoveNext())
                        {
                            sigPathPair = manifestDuppEnum.Current;
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (!sigPathPair.Value.IsSigSingleOccurence())
                    {
                        compressedManifestDuplicates.Add(sigPathPair);
                    }
                    manifestDuplicates.Remove(sigPathPair);
                }

                manifestDuplicates.Clear();
            }
            finally 
            {
                if (shouldStop != null) shouldStop.StoppableTaskTerminated(this);
            }

        }

        /// <summary>
        /// A buffer that is too small is replaced by one twice the needed size, so a 256-byte
        /// buffer that needs 300 becomes 600 bytes. A buffer that is large enough is returned
        /// unchanged.
        /// </summary>
        private static Byte[] VerifyBufferIsLargeEnough(Byte[] stringBuffer, int allocationSize)
        {
            if (stringBuffer.Length < allocationSize)
            {
                stringBuffer = ArrayAllocator<Byte>.Allocate(allocationSize * 2L);
            }
            return stringBuffer;
        }
    }
}
