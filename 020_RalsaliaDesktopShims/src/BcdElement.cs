/*
 * Rewrites partition references inside a BCD object's Element registry value when a disk's
 * signature and partition offset change. The public Patch reads the binary Element value and scans
 * it for every place where the old 32-bit signature sits 24 bytes after the old 64-bit offset. It
 * overwrites each match with the new values in the same buffer, then writes the buffer back as a
 * binary value.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class BcdElement
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BcdElement));

        private const int BcdPartitionDeviceSize = 28;
        private const int PartitionSignatureSize = sizeof(UInt32);
        /// <summary>
        /// 24 bytes: in a 28-byte device block ending with the 4-byte signature, the 8-byte offset
        /// starts 24 bytes before the signature, at the block's start.
        /// </summary>
        private const int SignatureToOffset = BcdPartitionDeviceSize - PartitionSignatureSize;

        public static void Patch(INativeKey key, uint oldSignature, ulong oldOffset, uint newSignature, ulong newOffset)
        {
            logger.DebugFormat("Patching element at {0}", key.SafeObjectName());
            NativeRegistryValue element = key.GetValue("Element");
            if (element == null)
            {
                logger.Warn("Could not find element value, doing nothing.");
                return;
            }

            Patch(element.data, oldSignature, oldOffset, newSignature, newOffset);
            key.SetValue(NativeRegistryValue.FromBinary("Element", element.data));
        }

        private static void Patch(byte[] bytes, UInt32 oldSignature, UInt64 oldOffset, UInt32 newSignature, UInt64 newOffset)
        {
            // i is the signature position. It starts at 24 so that i - 24 is never negative, and
            // stops where four signature bytes still fit. For a 28-byte array only i = 24 is
            // tried, reading the offset from bytes 0-7 and the signature from bytes 24-27. Every
            // match found is patched.
            for (int i = SignatureToOffset; i <= bytes.Length - PartitionSignatureSize; ++i)
            {
                if (FoundOldDiskParamaters(bytes, i, oldSignature, oldOffset))
                {
                    FixDiskParamaters(bytes, i, newSignature, newOffset);
                }
            }
        }

        private static bool FoundOldDiskParamaters(byte[] bytes, int i, uint oldSignature, ulong oldOffset)
        {
            // BitConverter reads in the platform's byte order. Both the signature and the offset
            // must match for a position to be patched.
            return BitConverter.ToUInt32(bytes, i) == oldSignature &&
                   BitConverter.ToUInt64(bytes, i - SignatureToOffset) == oldOffset;
        }

        private static void FixDiskParamaters(byte[] bytes, int i, uint newSignature, ulong newOffset)
        {
            byte[] newSignatureBytes = BitConverter.GetBytes(newSignature);
            byte[] newOffsetBytes = BitConverter.GetBytes(newOffset);
            Array.Copy(newSignatureBytes, 0, bytes, i, newSignatureBytes.Length);
            Array.Copy(newOffsetBytes, 0, bytes, i - SignatureToOffset, newOffsetBytes.Length);
        }
    }
}
