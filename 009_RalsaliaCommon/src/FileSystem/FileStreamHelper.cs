/*
 * Extension methods on IFileStream that fill in offset 0, plus the whole buffer length when no
 * count is given, for read, write and async calls. ReadAsciiFromFile rewinds the stream and reads
 * Length bytes through ReadFully. ReadFully calls Read until the count is met or a read returns
 * nothing. Only the bytes actually read are then decoded.
 */
namespace Ralsalia.Common.FileSystem
{
    public static class FileStreamHelper
    {
        /// <summary>
        /// Parameters 0 and 1 are stream and buffer; buffer.Length is read without a null check, so
        /// a null buffer throws NullReferenceException here.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods", MessageId = "1"),
         System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
             "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static void BeginRead(this IFileStream stream, byte[] buffer, FileIoEventHandler onReadComplete,
            object cookie)
        {
            stream.BeginRead(buffer, 0, buffer.Length, onReadComplete, cookie);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods", MessageId = "1"),
         System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
             "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static void BeginRead(this IFileStream stream, byte[] buffer, int count, FileIoEventHandler onReadComplete,
            object cookie)
        {
            // Only the first count bytes of the array are filled.
            stream.BeginRead(buffer, 0, count, onReadComplete, cookie);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods", MessageId = "1"),
         System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
             "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static void BeginWrite(this IFileStream stream, byte[] buffer, FileIoEventHandler onWriteComplete,
            object cookie)
        {
            stream.BeginWrite(buffer, 0, buffer.Length, onWriteComplete, cookie);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods", MessageId = "1"),
         System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
             "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static void BeginWrite(this IFileStream stream, byte[] buffer, int count, FileIoEventHandler onWriteComplete,
            object cookie)
        {
            stream.BeginWrite(buffer, 0, count, onWriteComplete, cookie);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods", MessageId = "1"),
         System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
             "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static void Write(this IFileStream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The whole stream, from its start, read as ASCII text.
        /// </summary>
        public static string ReadAsciiFromFile(this IFileStream stream)
        {
            var data = new byte[stream.Length];
            // The stream is left after the bytes read, not at the position it had before the call.
            stream.Seek(0);
            int read = stream.ReadFully(data, data.Length);
            // Decoding stops at read, so if the stream ends early the unfilled zero bytes at the
            // end of data are left out.
            return System.Text.Encoding.ASCII.GetString(data, 0, read);
        }

        /// <summary>
        /// Reads from the current position into the buffer's first count bytes, over as many
        /// calls as needed, until they are filled or the stream ends; returns the bytes read.
        /// </summary>
        public static int ReadFully(this IFileStream stream, byte[] buffer, int count)
        {
            int read = 0;
            int bytesRead;
            // A read returning 0 or less ends the loop. For count 10 and reads of 4 and 6, the
            // second call asks for 6 bytes at index 4 and the total is 10.
            while (read < count && (bytesRead = stream.Read(buffer, read, count - read)) > 0)
            {
                read += bytesRead;
            }
            return read;
        }
    }
}
