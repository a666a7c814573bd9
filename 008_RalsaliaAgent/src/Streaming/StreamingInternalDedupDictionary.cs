/*
 * Records which paths share a content signature so that duplicate files can be copied instead of
 * being transferred again, with every operation under one lock. While data is collected,
 * AddDataInternalDedup appends each path to its signature's CreateCopyInfo. Compress then keeps
 * only signatures with two or more paths in a second dictionary and nulls the first. After that,
 * GetNextDataInternalDedup hands out those paths one at a time. SplitDedupForSignature pulls a
 * signature's whole group out of whichever dictionary is current and marks the path as demanded.
 * Clean empties both dictionaries and reports whether anything was left in them.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.Streaming
{
    public class StreamingInternalDedupDictionary : IInternalDedupDictionary
    {
        /// <summary>
        /// Map used while collecting; it is not readonly because Compress sets it to null, and
        /// SplitDedupForSignature and Clean test for null to tell that compression has happened.
        /// </summary>
        private IDictionary<Signature, CreateCopyInfo> manifestDuplicateData = new Dictionary<Signature, CreateCopyInfo>();

        private readonly IDictionary<Signature, CreateCopyInfo> compressedManifestDuplicateData =
            new Dictionary<Signature, CreateCopyInfo>();

        /// <summary>
        /// Paths are compared case-insensitively, and a path in this set is never recorded by
        /// AddDataInternalDedup.
        /// </summary>
        private readonly HashSet<string> demandedPaths = new HashSet<string>(BasicStringUtils.IgnoreCaseComparer);
        private readonly object dataLock = new object();

        public bool AddDataInternalDedup(Signature signature, string path)
        {
            lock (dataLock)
            {
                // A path already demanded through SplitDedupForSignature is reported as new (true)
                // without being stored.
                if (demandedPaths.Contains(path))
                {
                    return true;
                }
                var ret = false;
                CreateCopyInfo data;
                if (!manifestDuplicateData.TryGetValue(signature, out data))
                {
                    data = new CreateCopyInfo();
                    manifestDuplicateData.Add(signature, data);
                    // Only the first path seen for a signature returns true; for example, adding a
                    // and then b with signature S returns true and then false, leaving Copies [a,
                    // b].
                    ret = true;
                }
                data.Copies.Add(new CreateCopyInfoElement(EntryType.File, path));
                return ret;
            }
        }

        public CreateCopyInfo SplitDedupForSignature(Signature signature, string path)
        {
            CreateCopyInfo ret;
            lock (dataLock)
            {
                // Before Compress the collection map is used, and afterwards the compressed one; a
                // missing signature leaves ret null, but the path is still marked as demanded.
                var curDic = manifestDuplicateData ?? compressedManifestDuplicateData;
                if (curDic.TryGetValue(signature, out ret))
                {
                    curDic.Remove(signature);
                }
                demandedPaths.Add(path);
                return ret;
            }
        }

        public bool AddMetaInternalDedup(Signature signature, string path, EntryType type)
        {
            throw new NotSupportedException();
        }

        public string GetNextDataInternalDedup(Signature signature)
        {
            lock (dataLock)
            {
                CreateCopyInfo data;
                if (!compressedManifestDuplicateData.TryGetValue(signature, out data))
                {
                    return null;
                }
                // Paths come out in the order they were added, and the signature is dropped once
                // its last path is taken, so a later call returns null.
                var path = data.Copies[0];
                data.Copies.RemoveAt(0);
                if (data.Copies.Count == 0)
                {
                    compressedManifestDuplicateData.Remove(signature);
                }
                return path.Path;
            }
        }

        public string GetNextMetaInternalDedup(Signature signature, out EntryType type)
        {
            throw new NotSupportedException();
        }

        public void Compress()
        {
            lock (dataLock)
            {
                while (true)
                {
                    KeyValuePair<Signature, CreateCopyInfo> pair;
                    // A fresh enumerator is taken on each pass because removing from a Dictionary
                    // while enumerating it would invalidate the enumerator.
                    using (var enu = manifestDuplicateData.GetEnumerator())
                    {
                        if (enu.MoveNext())
                        {
                            pair = enu.Current;
                        }
                        else
                        {
                            break;
                        }
                    }
                    // Signatures with a single path have no duplicate to copy from and are
                    // dropped; with Copies [a, b], the pair moves to the compressed map.
                    if (pair.Value.Copies.Count > 1)
                    {
                        compressedManifestDuplicateData.Add(pair);
                    }
                    manifestDuplicateData.Remove(pair);
                }
                manifestDuplicateData.Clear();
                manifestDuplicateData = null;
            }
        }

        public bool Clean()
        {
            lock (dataLock)
            {
                // Returns true only when both maps were already empty; entries in either map yield
                // false, and both maps are emptied in every case.
                var flag = true;
                if (manifestDuplicateData != null && manifestDuplicateData.Count > 0)
                {
                    flag = false;
                    manifestDuplicateData.Clear();
                    manifestDuplicateData = null;
                }
                if (compressedManifestDuplicateData.Count > 0)
                {
                    flag = false;
                }
                compressedManifestDuplicateData.Clear();
                return flag;
            }
        }
    }
}
