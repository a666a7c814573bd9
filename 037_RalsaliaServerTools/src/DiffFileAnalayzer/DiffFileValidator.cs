/*
 * Tells whether a file is a diff file by reading its first 40 bytes as a SIS header and testing
 * the flag bit held in DiffFileFlag.
 */
namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    using System;

    using Ralsalia.Common.FileSystem;

    using CommonSis = Ralsalia.Server.Common.FileSystem.SisHeader;

    public class DiffFileValidator
    {
        private const int DiffFileFlag = 2;

        public bool IsDiffFile(IReadOnlyFileSystem fs, string path)
        {
            try
            {
                using (var sis = fs.OpenFileRead(new FileProperties
                                                     {
                                                         path = path,
                                                     }))
                {
                    // A missing stream yields false rather than an error.
                    if (sis == null)
                    {
                        return false;
                    }

                    var sisBuffer = new byte[40];
                    sis.Read(sisBuffer, 0, 40);

                    var sisHeader = CommonSis.FromByteArray(sisBuffer);

                    return (sisHeader.Flags & DiffFileFlag) == DiffFileFlag;
                }
            }
            catch (Exception)
            {
                // Any failure while opening, reading or parsing the file also yields false.
                return false;
            }
        }
    }
}
