/*
 * Scans log directories for files whose names start with a prefix and hands every line of them to
 * an acceptor, optionally filtered by a timestamp window. ParseLogs starts NumThreads background
 * threads, one Worker each, all sharing one queue of file paths, the file system object and the
 * acceptor. The calling thread lists the directories and enqueues matching paths, then closes the
 * queue and joins every thread. A worker leaves when Dequeue gives null. Failures on a file or
 * line are printed and processing moves on, so one bad file does not stop the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Tools.Sis;

namespace Ralsalia.Server.Tools.Analysis
{
	public class GenericLogAnalyzerEngine
	{
		/// <summary>
		/// Matches timestamps such as "2014-03-07 14:05:09,123", which ExtractTimestamp expects at
		/// the start of a line.
		/// </summary>
		private const String LogDateFormat = "yyyy-MM-dd HH:mm:ss,fff";
		/// <summary>
		/// The first occurrence of this marker ends the timestamp, and the character just before it
		/// is dropped, so lines are expected to read "&lt;timestamp&gt; CTX ...".
		/// </summary>
		private const String LogContext = "CTX";
		private const int DefaultNumThreads = 4;

		/// <summary>
		/// Read only when ParseLogs starts, where it sets how many Worker objects and threads are
		/// created.
		/// </summary>
		private int numThreads = DefaultNumThreads;
		public int NumThreads
		{
			get { return numThreads; }
			set { this.numThreads = value; }
		}

		public static bool Verbose { get; set; }

		/// <summary>
		/// MinValue here with MaxValue in endTime means no time filter. Each Worker copies both
		/// bounds when it is created, so they must be set before ParseLogs.
		/// </summary>
		private DateTime startTime = DateTime.MinValue;
		public DateTime StartTime
		{
			get { return startTime; }
			set { this.startTime = value; }
		}

		private DateTime endTime = DateTime.MaxValue;
		public DateTime EndTime
		{
			get { return endTime; }
			set { this.endTime = value; }
		}

		private readonly string[] logLocations;
		private readonly string logPrefix;
		private readonly ILogEventAcceptor acceptor;
		private readonly IFileSystem fs;

		public GenericLogAnalyzerEngine(string[] logLocations, string logPrefix, ILogEventAcceptor acceptor)
		{
            this.logLocations = logLocations;
            this.logPrefix = logPrefix;
            this.acceptor = acceptor;
            // This single instance is passed to every Worker, so all threads open files through
            // it.
            fs = new NasFileSystem(ToolsEntryPoint.ThreadPool);
		}

		/// <summary>
		/// Each line becomes one directory entry in file order, blank lines included.
		/// </summary>
		public static string[] LoadLogLocationsFromFile(string locationsFile)
		{
			List<string> logLocations = new List<string>();
			using (StreamReader reader = new StreamReader(locationsFile))
			{
				String curLine;
				while ((curLine = reader.ReadLine()) != null)
				{
					logLocations.Add(curLine);
				}
			}

			return logLocations.ToArray();
		}

		/// <summary>
		/// Example: "2014-03-07 14:05:09,123 CTX x" has the marker at 24, so Substring(0, 23)
		/// yields exactly the timestamp. A line that starts with the marker makes Substring throw.
		/// In ProcessLogLine that is caught, and the line is reported and skipped.
		/// </summary>
		public static DateTime ExtractTimestamp(string line)
		{
			int idx = line.IndexOf(LogContext);
			if (idx < 0)
			{
				return DateTime.MinValue;
			}

			string datestr = line.Substring(0, idx - 1);
			DateTime retval;
			if (DateTime.TryParseExact(datestr, LogDateFormat, null, System.Globalization.DateTimeStyles.None, out retval))
			{
				return retval;
			}

			return DateTime.MinValue;
		}

		/// <summary>
		/// Workers start before listing begins, so they parse files while later directories are
		/// still being listed. Closing the queue and then joining means every queued file is
		/// processed before this returns.
		/// </summary>
		public void ParseLogs()
		{
			WriteVerboseLine("Parsing logs...");
			BlockingQueue<String> workQueue = new BlockingQueue<String>(1000);

			Worker[] workers = new Worker[numThreads];
			Thread[] threads = new Thread[numThreads];
			for (int i = 0; i < numThreads; ++i)
			{
                Worker worker = new Worker(fs, workQueue, acceptor, startTime, endTime);
                workers[i] = worker;

                threads[i] = new Thread(worker.Run) { IsBackground = true };
                threads[i].Start();
			}

			foreach (String dir in logLocations)
			{
                foreach (String file in ((IReadOnlyFileSystem)fs).ListFiles(dir))
                {
                    // Only the bare file name is matched, case-insensitively. The directory is
                    // joined back to build the path that is queued.
                    if (file.StartsWith(logPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        workQueue.Enqueue(StringUtils.ConcatPath(dir, file));
                    }
				}
			}

            // Run returns only on a null from Dequeue, so without Close the Join calls below would
            // wait forever.
            workQueue.Close();
		    for (int i = 0; i < numThreads; ++i)
		    {
                threads[i].Join();
		    }
		}

		private static void WriteLine(string format, params object[] args)
		{
			Console.WriteLine(format, args);
		}

		private static void WriteVerboseLine(string format, params object[] args)
		{
			if (Verbose)
			{
				WriteLine(format, args);
			}
		}

		/// <summary>
		/// One per thread. It holds its own copy of the time window and shares the queue, acceptor
		/// and file system with the other workers.
		/// </summary>
		private class Worker
		{
			private readonly BlockingQueue<string> workQueue;
			private readonly ILogEventAcceptor acceptor;
			private readonly IFileSystem fs;
			private readonly DateTime startTime;
			private readonly DateTime endTime;

			public Worker(IFileSystem fs, BlockingQueue<string> workQueue, ILogEventAcceptor acceptor, DateTime startTime, DateTime endTime)
			{
				this.workQueue = workQueue;
				this.acceptor = acceptor;
				this.startTime = startTime;
                this.endTime = endTime;
				this.fs = fs;
			}

			public void Run()
			{
				while (true)
				{
					String filename = workQueue.Dequeue();
					if (filename == null)
					{
						return;
					}

					ParseLogFile(filename);
				}
			}

			/// <summary>
			/// Any exception while opening or reading ends this file. It is printed, and Run
			/// continues with the next queued path.
			/// </summary>
			private void ParseLogFile(String filename)
			{
				WriteVerboseLine("Parsing log file: {0}", filename);
				try
				{
                    using (IFileStream handle = fs.OpenFile(new FileProperties { path = filename }, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
					    if (handle == null)
                        {
                            WriteLine("ERROR: Unable to open {0}", filename);
                        }

                        using (StreamReader reader = new StreamReader(new StreamWrapper(handle)))
                        {
						    String line;
						    while ((line = reader.ReadLine()) != null)
						    {
							    ProcessLogLine(filename, line);
						    }
                        }
					}
				}
				catch (Exception e)
				{
					WriteLine("ERROR: Unable to access {0}: {1}", filename, e.Message);
				}
			}

			/// <summary>
			/// The file name is passed to the acceptor as the context. A failure on one line is
			/// printed and does not stop the rest of the file.
			/// </summary>
			private void ProcessLogLine(string context, string line)
			{
				try
				{
					// cheap optimization that avoids parsing most of the
					// lines we don't care about.
					if (FitsTimeConstraints(line))
					{
                        acceptor.Accept(context, line);
					}
				}
				catch (Exception e)
				{
					// *do* make sure we continue to the rest of the
					// file.
					WriteLine("Failed to parse line \"{0}...\": {1}",
							  line.Length > 25 ? line.Substring(0, 25) : line,
							  e.Message);
					WriteVerboseLine(e.StackTrace);
				}
			}

			/// <summary>
			/// Both bounds are inclusive. With startTime 14:00, a line stamped 13:59 is rejected,
			/// while a line with no parseable timestamp always passes.
			/// </summary>
			private bool FitsTimeConstraints(String line)
			{
                if (startTime != DateTime.MinValue || endTime != DateTime.MaxValue)
                {
                    var timestamp = ExtractTimestamp(line);
                    if (timestamp != DateTime.MinValue)
                    {
                        if (timestamp < startTime || timestamp > endTime)
                        {
                            return false;
                        }
                    }
                }
			    return true;
			}
		}
	}
}
