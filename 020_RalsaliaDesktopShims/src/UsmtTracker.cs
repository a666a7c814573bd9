/*
 * Estimates the overall progress of a two-phase job from two logs whose paths come from
 * configuration: the scan log maps to 0–50 percent and the load log to 50–100. Each log is read in
 * full, and its last "totalPercentageCompleted, N" entry gives that phase's percent. Any failure
 * yields 0.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
	public class UsmtTracker
	{
		private static ASCIIEncoding encoding = new ASCIIEncoding();
	    private static Regex regex = new Regex("totalPercentageCompleted, (\\d+)", RegexOptions.Compiled);

		private static ILogger logger = LogFactory.GetLogger(typeof(UsmtTracker));
		
		public static int CalculatePercent()
		{
			try
			{
				// Any exception, from a missing configuration value to a read error, becomes 0 and
				// is logged as a warning.
				return UnsafeCalculatePercent();
			}
			catch (Exception e)
			{
				logger.WarnFormat("CalculatePercent failed: {0}", e.Message);
				return 0;
			}
		}
		
		private static int UnsafeCalculatePercent()
		{
			string scanLog = GetLogPath("usmtScanProgressLogPath");
			string loadLog = GetLogPath("usmtLoadProgressLogPath");

			if (!T.Self.GetWin32FileSystem().FileExists(scanLog))
			{
				return 0;
			}
			
			if (!T.Self.GetWin32FileSystem().FileExists(loadLog))
			{
				int scanPercent = FindPercentInFile(scanLog);
				return (int)(0.50 * scanPercent);
			}
			
			int loadPercent = FindPercentInFile(loadLog);
			return (int)(50.0 + 0.50 * loadPercent);
		}
		
		private static int FindPercentInFile(string logToScan)
		{
			// Write sharing is allowed so the log can be read while it is still being written.
			using (IBinaryStreamReader logReader = T.Self.CreateBinaryStreamReader(logToScan, Win32Defs.FILE_SHARE.FILE_SHARE_READ | Win32Defs.FILE_SHARE.FILE_SHARE_WRITE))
			{
				byte[] bufferToScan = logReader.ReadAllBytes();
				string xmlToScan = encoding.GetString(bufferToScan);
				
				MatchCollection matches = regex.Matches(xmlToScan);
						
				if (matches.Count == 0)
				{
					return 0;
				}
				
				// The last match is the latest entry. Values outside 0–100 count as 0, and a
				// number too large for int makes int.Parse throw, which CalculatePercent turns
				// into 0.
				Match latestMatch = matches[matches.Count-1];
				int latestPercent = int.Parse(latestMatch.Groups[1].Value);
				
				if (latestPercent > 100 || latestPercent < 0)
				{
					return 0;
				}
				
				return latestPercent;
			}
		}

		private static string GetLogPath(string key)
		{
			string logPath = T.Self.GetConfiguration().GetConfigString(key);
			return T.Self.ExpandEnvironmentVariables(logPath);
		}
	}
}
