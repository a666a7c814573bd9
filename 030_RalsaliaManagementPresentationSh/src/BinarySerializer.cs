/*
 * Converts objects to and from byte arrays with BinaryFormatter, returning null on any non-fatal
 * failure and rethrowing only exceptions that ExceptionUtils treats as fatal.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Management.PresentationShell
{
    /// <summary>
    /// Helper class for BinaryFormatter serialization
    /// </summary>
    public static class BinarySerializer
    {
        /// <summary>
        /// Serializes the item
        /// </summary>
        /// <param name="item">"Some data structure"</param>
        public static byte[] Serialize(object item)
        {
            MemoryStream bytesStream = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter();
            try
            {
                formatter.Serialize(bytesStream, item);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                // Callers must check for null, since a failed serialization produces no exception.
                return null;
            }
            return bytesStream.ToArray();
        }


        /// <returns>Deserialized object</returns>
        public static object DeSerialize(byte[] data)
        {
            // A null data array makes the MemoryStream constructor throw before the try, so that
            // ArgumentNullException reaches the caller.
            MemoryStream bytesStream = new MemoryStream(data);
            BinaryFormatter formatter = new BinaryFormatter();
            try
            {
                return formatter.Deserialize(bytesStream);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                // Malformed or unreadable data returns null here rather than throwing.
                return null;
            }
        }
    }
}
