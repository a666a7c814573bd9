/*
 * Runs a polling loop that keeps up to concurrentScans CVD integrity reports in flight over one
 * collection. Each pass fetches all CVD integrity reports and counts those in progress. If slots
 * are free, it finds CVDs with no report newer than daysBack days that this instance has not
 * already started, and starts enough of them to fill the slots. Done is set only when that list is
 * empty, and Go sleeps five minutes after each pass. The report and CVD lists are lazy, so each
 * count or filter over them queries the server again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Common;


namespace Ralsalia.Server.Tools.IntegrityScheduler
{
	public class IntegrityScheduler
	{
		private const int SleepMs = 1000 * 60 * 5;

		/// <summary>
		/// Ids of reports started by this instance; the finished count in the progress output
		/// counts only these.
		/// </summary>
		private readonly List<ReportId> newReportIds = new List<ReportId>();
		private readonly IIntegrityAdminApiAdapter adminApi;
		private string serverAddress;
		private int concurrentScans;
		private string collection;
		private int daysBack;
		/// <summary>
		/// Starts at -1 as a not-yet-computed marker; PrintProgress fills it once, so the progress
		/// total stays at the first pass's count.
		/// </summary>
		private int totalCvdsNeedIntegrity;
		private string scanMode;
		private CvdIntegrityMode cvdIntegrityMode;
		private IEnumerable<ReportInfo> allReportInfos;
		private int currentlyRunningCount;
		private int finishedReports;
		/// <summary>
		/// PvdIds this instance has started a report on, excluded from later passes even before
		/// their report is seen as recent.
		/// </summary>
		private HashSet<PvdId> alreadyScannedByToolCvds = new HashSet<PvdId>();
		private IEnumerable<ManagementCvdInfo> cvdsThatNeedsIntegrityScan;

		public bool Done { get; private set; }

		/// <summary>
		/// Takes an injected adapter; serverAddress and scanMode stay null and cvdIntegrityMode
		/// keeps its enum type default.
		/// </summary>
		public IntegrityScheduler(IIntegrityAdminApiAdapter adminApi, int daysBack, string collection, int concurrentScans)
		{
			this.adminApi = adminApi;
			this.daysBack = daysBack;
			this.collection = collection;
			this.concurrentScans = concurrentScans;
			totalCvdsNeedIntegrity = -1;
		}

		public IntegrityScheduler(IEnumerable<string> args)
		{
			serverAddress = null;
			collection = null;
			concurrentScans = daysBack = totalCvdsNeedIntegrity = -1;
			Done = false;

			ParseArguments(args.ToList());
			// Set before ParamsSanity so that a -scanMode value, parsed there, overrides this
			// default.
			cvdIntegrityMode = CvdIntegrityMode.FixForUpload;
			ParamsSanity();

			adminApi = new IntegrityAdminApiAdapter(serverAddress);
		}

		public IntegrityScheduler(string serverAddress, string collection, int concurrentScans, int daysBack,
			CvdIntegrityMode cvdIntegrityMode = CvdIntegrityMode.FixForUpload)
		{
			this.serverAddress = serverAddress;
			this.collection = collection;
			this.concurrentScans = concurrentScans;
			this.cvdIntegrityMode = cvdIntegrityMode;
			this.daysBack = daysBack;

			totalCvdsNeedIntegrity = -1;
			Done = false;
			
			adminApi = new IntegrityAdminApiAdapter(serverAddress);
		}
		
		public static int Main(string[] args)
		{
			try
			{
				new IntegrityScheduler(args).Go();
			}
			catch (SyntaxException e)
			{
				// A SyntaxException prints the message and usage and still returns 0. Other
				// exceptions return -1, including a FormatException from a non-numeric number
				// option.
				Console.Out.WriteLine(e.Message);
				Usage();
			}
			catch (Exception e)
			{
				Console.Out.WriteLine(e);
				return (-1);
			}
			return (0);
		}

		public void Go()
		{
			Console.WriteLine("Running Integrity Scans...");
			do
			{
				RunIntergrityOnCollection();
				// The sleep also follows the pass that sets Done, so the loop exits five minutes
				// after the last pass.
				Thread.Sleep(SleepMs);
			} while (!Done);
			Console.Out.WriteLine("Done executing integrity scans to collection: '{0}'", collection);
		}

		private static void Usage()
		{
			Console.Out.WriteLine("Usage: {0}", typeof(IntegrityScheduler).Name);
			Console.Out.WriteLine("\t-serverAddress [Management Server Address]");
			Console.Out.WriteLine("\t-concurrentScans [Number of concurrent integrity scans. Recommended 1-5]");
			Console.Out.WriteLine("\t-collection [Collection Name]");
			Console.Out.WriteLine("\t-daysBack [Last acceptable integrity scan]");
			Console.Out.WriteLine("\t-scanMode [FixForUpload (Default), CheckOnly, FixForRestore, ProactiveFixForRestore, ProactiveFixForUpload]");
		}

		private void ParamsSanity()
		{
			if (serverAddress == null)
			{
				throw new SyntaxException("Missing parameter: serverAddress");
			}

			if (concurrentScans == -1)
			{
				throw new SyntaxException("Missing parameter: concurrentScans");
			}

			if (daysBack == -1)
			{
				throw new SyntaxException("Missing parameter: daysBack");
			}
			// Checked after the -1 test so a missing value gets the missing-parameter message; 0
			// and other negatives are rejected here.
			if (daysBack <= 0)
			{
				throw new SyntaxException("daysBack can't be zero or negative");
			}

			if (collection == null)
			{
				throw new SyntaxException("Missing parameter: collection");
			}

			if (!string.IsNullOrEmpty(scanMode))
			{
				ValidateIntegrityMode(scanMode);
			}
		}

		private static string RemoveFirstArgument(IList<string> argsList)
		{
			if (argsList.Count == 0)
			{
				throw new SyntaxException("Missing argument");
			}
			var ret = argsList[0];
			argsList.RemoveAt(0);
			return ret;
		}

		private void ParseArguments(IList<string> argsList)
		{
			while (argsList.Count > 0)
			{
				var arg = RemoveFirstArgument(argsList);
				// Flag names match regardless of case. Each flag consumes the next token as its
				// value, and a flag given twice keeps the last value.
				switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
				{
					case "-serveraddress":
						serverAddress = RemoveFirstArgument(argsList);
						continue;
					case "-concurrentscans":
						concurrentScans = Convert.ToInt32(RemoveFirstArgument(argsList));
						continue;
					case "-daysback":
						daysBack = Convert.ToInt32(RemoveFirstArgument(argsList));
						continue;
					case "-collection":
						collection = RemoveFirstArgument(argsList);
						continue;
					case "-scanmode":
						scanMode = RemoveFirstArgument(argsList);
						continue;
					default:
						throw new SyntaxException(string.Format("Unexpected parameter: {0}", arg));
				}
			}
		}

		public void RunIntergrityOnCollection()
		{
			GetAllCvdIntegrityReports();
			CountCurrentlyRunningReports();
			// The running count covers every CVD integrity report on the server, not only those
			// this instance started. When all slots are busy the pass ends before Done can change.
			if (currentlyRunningCount >= concurrentScans)
			{
				return;
			}

			GetCvdsThatNeedsIntegrityScan();

			PrintProgress();

			// Free slots: with concurrentScans 5 and 3 running, up to 2 new reports start.
			RunDeltaIntegrityReports(concurrentScans - currentlyRunningCount);
		}

		private void PrintProgress()
		{
			CountFinishedReports();

			if (totalCvdsNeedIntegrity == -1)
			{
				totalCvdsNeedIntegrity = cvdsThatNeedsIntegrityScan.Count();
			}

			Console.Out.WriteLine("{0} Found {1} CvdIntegrity reports which are currently running",
				DateTime.Now, currentlyRunningCount);

			Console.Out.WriteLine("Completed {0} out of {1} reports from the collection",
				finishedReports, totalCvdsNeedIntegrity);
		}

		private void CountFinishedReports()
		{
			var completedReports = allReportInfos.Where(report => newReportIds.Contains(report.ReportId)
				&& report.Status.Equals(ReportStatus.Done)).Select(report => report.ReportId);

			finishedReports = completedReports.Count();
		}

		private void CountCurrentlyRunningReports()
		{
			currentlyRunningCount = allReportInfos.Count(report => report.Status.Equals(ReportStatus.InProgress));
		}

		private void GetCvdsThatNeedsIntegrityScan()
		{
			var allCvds = adminApi.GetCvdsFromCollection(collection);

			// With no integrity reports at all, every CVD in the collection is taken.
			if (allReportInfos == null || !allReportInfos.Any())
			{
				cvdsThatNeedsIntegrityScan = allCvds;
				return;
			}

			var recentReportsCvdIds =
				new HashSet<PvdId>(allReportInfos.Where(report => report.Created > DateTime.UtcNow.AddDays(-daysBack))
					.Select(report => ParsePvdIdFromReportInfo(report)));

		    cvdsThatNeedsIntegrityScan =
		        allCvds.Where(
		            cvd => !recentReportsCvdIds.Contains(cvd.PvdId) && !alreadyScannedByToolCvds.Contains(cvd.PvdId));

		}

		private static PvdId ParsePvdIdFromReportInfo(ReportInfo report)
		{
			// Reads the PvdId from Details as the five characters just before the last one:
			// Details ending in 12345) gives 12345.
			return new PvdId(Int64.Parse(report.Details.Substring(report.Details.Length - 6, 5)));
		}

		private void RunDeltaIntegrityReports(int scansToStart)
		{
			if (!cvdsThatNeedsIntegrityScan.Any())
			{
				Done = true;
				return;
			}

			foreach (var cvd in cvdsThatNeedsIntegrityScan.Take(scansToStart))
			{
				RunReport(cvd);
			}
		}

		private void RunReport(ManagementCvdInfo managementCvdInfo)
		{
			var cvdNamesThatRunReportsOnThem = new List<string>();

			try
			{
				var reportId = adminApi.RunReport(managementCvdInfo, cvdIntegrityMode);
				newReportIds.Add(reportId);
				cvdNamesThatRunReportsOnThem.Add(string.Format("'{0}' ({1})", managementCvdInfo.Name, managementCvdInfo.PvdId));

				// Added only after the request succeeds, so a CVD whose request threw is offered
				// again on the next pass.
				alreadyScannedByToolCvds.Add(managementCvdInfo.PvdId);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}

			// Also printed after a failure, then with an empty list.
			Console.Out.WriteLine("{0} Running CvdIntegrity report on: {1}",
				DateTime.Now, string.Join(", ", cvdNamesThatRunReportsOnThem.ToArray()));
		}

		private void GetAllCvdIntegrityReports()
		{
			allReportInfos = adminApi.GetAllCvdIntegrityReports();
		}

		private void ValidateIntegrityMode(string integrityMode)
		{
			try
			{
				// The parse is case-insensitive, so checkonly matches CheckOnly; Enum.Parse also
				// accepts numeric strings.
				cvdIntegrityMode = (CvdIntegrityMode)Enum.Parse(typeof(CvdIntegrityMode), integrityMode, true);
			}
			catch (ArgumentException)
			{
				throw new SyntaxException("Illegal integrity mode");
			}
		}
	}
}
