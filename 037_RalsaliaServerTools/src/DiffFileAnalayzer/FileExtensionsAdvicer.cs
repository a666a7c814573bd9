/*
 * Tracks file extensions whose diff files show heavy change, with state accumulating across calls
 * on one instance. Each CalculateStatsForDiffFile call reads a file's diff headers, gaps and sizes
 * through ReadFileFromCvd and computes statistics with DiffFileHeaderAnalyzer. If the name has an
 * extension, the statistics are checked against a decaying threshold. An extension that exceeds it
 * in more than five files is added once to the list returned by GetListOfProblematicExtensions.
 */
namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    using System;
    using System.Collections.Generic;

    using CommonSerializedObjects = Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Tests.Tools.DiffFileAnalayzer;

    public class FileExtensionsAdvicer
    {
        private readonly List<string> extenstionsList;

        private readonly Dictionary<string, int> extensionsCounter; 

        public FileExtensionsAdvicer()
        {
            this.extenstionsList = new List<string>();
            this.extensionsCounter = new Dictionary<string, int>();
        }

        public StatisticOfDiffFileStruct CalculateStatsForDiffFile(CommonSerializedObjects.PvdId cvd, CommonSerializedObjects.Volume volume, string fileName)
        {
            var headerAnalyzer = InitializeHeaderAnalayzer(cvd, volume, fileName);
            var statStruct = headerAnalyzer.GetStatsOfDiffFile();

            // Files without an extension still get their statistics returned but do not affect the
            // extension counts.
            if (this.GetExtension(fileName, out string extension))
            {
                CheckStatStruct(statStruct, extension);
            }

            return statStruct;
        }

        private bool GetExtension(string path, out string extension)
        {
            // Splits on dots and drops empty parts. "a.tar.gz" gives "gz", while "readme" and
            // ".bashrc" have one part and give no extension.
            string[] splittedPath = path.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            if (splittedPath.Length > 1)
            {
                extension = GetExtensionPart(splittedPath);
                return true;
            }

            extension = null;
            return false;
        }

        private static string GetExtensionPart(string[] arr)
        {
            return arr[arr.Length - 1];
        }

        private void CheckStatStruct(StatisticOfDiffFileStruct stat, string extension)
        {
            // Values are taken in the struct's enumeration order and compared with 40, 32, 25.6,
            // 20.48 and 16.384 in turn. The first value that exceeds its threshold adds one hit
            // for the extension and stops the loop.
            double threshold = 40;

            foreach (int tempCounter in stat)
            {
                if (tempCounter > threshold)
                {
                    this.AddValueToMap(extension);
                    break;
                }

                threshold *= 0.8;
            }

            // The extension is listed once it has more than five hits, and it is never added
            // twice.
            if (this.IsProblematicStat(extension) && !this.extenstionsList.Contains(extension))
            {
                this.extenstionsList.Add(extension);
            }
        }

        private void AddValueToMap(string extension)
        {
            if (this.extensionsCounter.ContainsKey(extension))
            {
                ++this.extensionsCounter[extension];
            }
            else
            {
                this.extensionsCounter.Add(extension, 1);
            }
        }

        private static DiffFileHeaderAnalyzer InitializeHeaderAnalayzer(CommonSerializedObjects.PvdId cvd, CommonSerializedObjects.Volume volume, string fileName)
        {
            IReadFileFromCvd readFromCvd = new ReadFileFromCvd(cvd, volume, fileName);

            var headerList = readFromCvd.GetDiffFileHeaderList();
            var timeSpans = readFromCvd.GetTimeSpansList();
            var fileSizes = readFromCvd.GetFileSizes();

            return new DiffFileHeaderAnalyzer(headerList, timeSpans, fileSizes);
        }

        /// <summary>
        /// Returns the live list, so later calls can add to a list a caller already holds.
        /// </summary>
        public List<string> GetListOfProblematicExtensions()
        {
            return this.extenstionsList;
        }

        private bool IsProblematicStat(string extension)
        {
            int count;
            // The count must exceed five, so the sixth qualifying file is the first to mark the
            // extension.
            return this.extensionsCounter.TryGetValue(extension, out count) && count > 5;
        }
    }
}
