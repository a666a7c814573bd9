/*
 * Static file helpers for the CVD command tool: checking existence and locks, creating an empty
 * list file with its folder, and taking CVD IDs from the top of a list file.
 * WithdrawFirstCVDsFromList reads the whole file, parses up to the requested number of leading
 * lines as numeric IDs and, unless it is a dry run, rewrites the file without those lines so the
 * next run starts where this one stopped. AddMessageToFile appends one line per message to the
 * error or processed lists.
 */
namespace Ralsalia.Server.Tools.MassCVDCommand
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Tools.Common;

    internal static class MassCVDCommandUtils
    {
        public static bool IsFileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public static bool IsFileLocked(
            string filePath,
            bool checkWriteLock)
        {
            FileStream stream = null;
            // checkWriteLock asks for read-write access; otherwise only read access is requested.
            var fileAccess = checkWriteLock ? FileAccess.ReadWrite : FileAccess.Read;
            try
            {
                // FileShare.None makes the open fail if another handle is open; any IOException
                // from it is reported as locked.
                stream = File.Open(filePath, FileMode.Open, fileAccess, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                {
                    // The probe stream is closed at once so the check itself leaves no lock
                    // behind.
                    stream.Close();
                }
            }

            return false;
        }

        public static bool CreateEmptyFile(string filePath)
        {
            try
            {
                // Only backslash separators are recognised; everything up to and including the
                // last one is the folder, e.g. C:\lists\a.txt gives C:\lists\.
                if (filePath.Contains("\\"))
                {
                    var location = filePath.Substring(0, filePath.LastIndexOf("\\") + 1);
                    if (!Directory.Exists(location))
                    {
                        Directory.CreateDirectory(location);
                    }
                }

                // File.Create truncates an existing file; the stream is closed immediately so
                // later appends can open it.
                var fs = File.Create(filePath);
                fs.Close();
                return true;
            }
            catch (Exception e)
            {
                // Failures are printed and reported as false instead of thrown.
                Console.WriteLine("Could not create CVD list at {0} - {1}", filePath, e.Message);
                return false;
            }
        }

        public static List<PvdId> WithdrawFirstCVDsFromList(string filePath, int numberOfCVDs, bool isDryRun)
        {
            int numberOfLinesToRead;

            string[] lines = File.ReadAllLines(filePath);

            Console.WriteLine("There are " + lines.Length + " CVDs in the file, " + numberOfCVDs + " CVDs were requested.");

            // Reads the smaller of line count and request; e.g. 120 lines with 200 requested reads
            // 120.
            if (lines.Length < numberOfCVDs)
            {
                numberOfLinesToRead = lines.Length;
            }
            else
            {
                numberOfLinesToRead = numberOfCVDs;
            }

            // An empty file is a syntax error for the caller.
            if (lines.Length == 0)
            {
                throw new SyntaxException("There are no CVDs in the file");
            }

            var firstCVDInfo = CreateListOfCVDs(lines, numberOfLinesToRead);
            // A non-numeric line throws here, before the file is rewritten, so a parse error
            // leaves the file unchanged.
            var returnedCVDIds = ParseCvdIds(firstCVDInfo);

            if (!isDryRun)
            {
                // Removal happens only after parsing succeeded; a dry run leaves the file intact,
                // so the same IDs come back next time.
                RemoveReadCVDsFromFile(filePath, numberOfCVDs, lines);
            }

            return returnedCVDIds;
        }

        private static List<PvdId> ParseCvdIds(List<string> cvdIDs)
        {
            var resID = new List<PvdId>();
            foreach (var unparsedCvdId in cvdIDs)
            {
                long id;
                // A blank or non-numeric line throws SyntaxException naming the text.
                if (Int64.TryParse(unparsedCvdId, out id))
                {
                    resID.Add(new PvdId(id));
                }
                else
                {
                    throw new SyntaxException(string.Format("Could not parse CVD ID {0}", unparsedCvdId));
                }
            }
            return resID;
        }

        private static List<string> CreateListOfCVDs(string[] lines, int numberOfLinesToRead)
        {
            return lines.Take(numberOfLinesToRead).ToList();
        }

        private static void RemoveReadCVDsFromFile(string filePath, int numberOfCVDs, string[] lines)
        {
            try
            {
                string[] updatedFileLines;
                if ((lines.Length) > numberOfCVDs)
                {
                    updatedFileLines = new string[lines.Length - numberOfCVDs];
                    for (var count = numberOfCVDs; count < lines.Length; count++)
                    {
                        updatedFileLines[count - numberOfCVDs] = lines[count];
                    }
                }
                else
                {
                    updatedFileLines = new string[0];
                }
                File.WriteAllLines(filePath, updatedFileLines);
            }
            catch (Exception e)
            {
                // Any read or write failure is rethrown with the path, keeping the original as the
                // inner exception.
                Exception ex = new Exception("Could not create or write updated CVD list at " + filePath, e);
                throw ex;
            }
        }

        public static void AddMessageToFile(string message, string filePath)
        {
            // Newlines in a message become tabs so each message stays on one line of the file.
            message = message.Replace('\n', '\t');
            File.AppendAllText(filePath, message + Environment.NewLine);
        }
    }
}
