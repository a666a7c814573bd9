/*
 * Keeps file statistics for one group of files and the largest sample files in that group.
 * AddFileToSignaturesList is the entry point: it builds a signature that is specific to the
 * volume, records whether that signature was seen before, updates the counters and offers the file
 * as a sample. Files count as unique only on the first occurrence of their volume signature, and
 * separate totals either include or exclude snapshot files. Updates lock on the instance, so
 * several threads can add files to the same object.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Signatures;

// ReSharper disable InconsistentlySynchronizedField

namespace Ralsalia.Server.Tools.Reports.Storage
{
    public abstract class ExpressionInformationBase
    {
        /// <summary>
        /// The set of volume signatures already seen; its Add result decides whether a file is
        /// unique.
        /// </summary>
        private HashSet<InPlaceSig> Signatures { get; set; }

        /// <summary>
        /// The length equals samplesNumber and the array is kept sorted by FileSize in ascending
        /// order with nulls first, so slot 0 holds the smallest sample or an empty slot.
        /// </summary>
        public StorageReports.ExampleFileEntry[] Examples { get; set; }

        public Int64 TotalFileCount { get; set; }
        public Int64 TotalFileSize { get; set; }
        public Int64 UniqueFileCount { get; set; }
        public Int64 UniqueFileSize { get; set; }
        public Int64 UniqueFileCountWithSnapshots { get; set; }
        public Int64 UniqueFileSizeWithSnapshots { get; set; }
        public Int64 TotalFileCountWithSnapshots { get; set; }
        public Int64 TotalFileSizeWithSnapshots { get; set; }

        protected ExpressionInformationBase(int samplesNumber)
        {
            Signatures = new HashSet<InPlaceSig>();
            Examples = new StorageReports.ExampleFileEntry[samplesNumber];
            TotalFileCount = 0;
            TotalFileSize = 0;
            UniqueFileCount = 0;
            UniqueFileSize = 0;
        }

        // Adds a file to the signature list.
        // current volume is provided so the signature can be extended to the Hashcode, unique for a combination of sig + volume
        public bool AddFileToSignaturesList(StorageReports.ExampleFileEntry file, Ralsalia.Common.SerializedObjects.Volume volume, bool isFileFromSnapshot)
        {
            // InPlace Signature --> Hashcode
            var signature = new Signature(file.Signature.High, file.Signature.Low + volume.Id);

            // Adding volume.Id to Low makes identical content on two volumes count as two unique
            // files; for example, with volume id 3 a Low of 10 becomes 13.
            bool isNewfile;
            lock (this)
            {
                isNewfile = Signatures.Add(new InPlaceSig(signature));
            }
            // Statistics and the sample list are updated after the set lock is released, and each
            // takes the lock again itself.
            AddFileDataToStatistics(file, isNewfile, isFileFromSnapshot);
            AddFileToExampleList(file);

            return isNewfile;
        }

        /// <summary>
        /// Reached only when slot 0 is non-null; because nulls sort first, every slot is then
        /// filled.
        /// </summary>
        private bool IsSignatureExistInExampleList(Signature signature)
        {
            foreach (var t in Examples)
            {
                if (t.Signature == signature)
                {
                    return true;
                }
            }

            return false;
        }

        public void AddFileToExampleList(StorageReports.ExampleFileEntry file)
        {
            lock (this)
            {
                if (IsFileBigerThanPreviousStatistics(file))
                {
                    // The new file replaces the smallest entry and the sort moves it into place;
                    // for example, [null, 5, 9] with a new file of size 7 becomes [7, 5, 9] and
                    // then [5, 7, 9].
                    Examples[0] = file;
                    Array.Sort(Examples, (file1, file2) =>
                    {
                        if (file1 == null)
                        {
                            return file2 == null ? 0 : -1;
                        }
                        return file2 == null ? 1 : file1.FileSize.CompareTo(file2.FileSize);
                    });
                }
            }
        }

        // check if file size is bigger than the minimal example size
        // in case that thread is reading a file that has already added to the examples list - don't do anything (we want to avoid examples, that have the same signature)
        private bool IsFileBigerThanPreviousStatistics(StorageReports.ExampleFileEntry file)
        {
            // A zero-length array never takes samples, an empty slot is filled without a duplicate
            // check, and a file the same size as the smallest entry still replaces it.
            return Examples.Length > 0 && (Examples[0] == null || (Examples[0].FileSize <= file.FileSize && !IsSignatureExistInExampleList(file.Signature)));
        }

        private void AddFileDataToStatistics(StorageReports.ExampleFileEntry file, bool isNewFile, bool isFileFromSnapshot)
        {
            lock (this)
            {
                if (isNewFile)
                {
                    AddNewFileDataToStatistics(file, isFileFromSnapshot);
                }

                // The totals that include snapshots count every file, while TotalFileCount and
                // TotalFileSize skip snapshot files.
                TotalFileCountWithSnapshots += 1;
                TotalFileSizeWithSnapshots += file.FileSize;

                if (!isFileFromSnapshot)
                {
                    TotalFileCount += 1;
                    TotalFileSize += file.FileSize;
                }
            }
        }

        private void AddNewFileDataToStatistics(StorageReports.ExampleFileEntry file, bool isFileFromSnapshot)
        {
            if (!isFileFromSnapshot)
            {
                UniqueFileCount += 1;
                UniqueFileSize += file.FileSize;
            }

            UniqueFileCountWithSnapshots += 1;
            UniqueFileSizeWithSnapshots += file.FileSize;
        }

        /// <summary>
        /// Returns an empty string here; subclasses return the label that they group files by.
        /// </summary>
        public virtual String GetPrivateinfo()
        {
            return "";
        }
    }
}
