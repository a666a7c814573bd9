/*
 * Wraps a manually driven progress token and stores enum values in its byte fields: the
 * initializing step in ByteCount and the calculating state in TotalBytes.
 */
using System;
using Ralsalia.Agent;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service {
	public class ProgressTracker {
		private static ILogger logger = LogFactory.GetLogger(typeof(ProgressTracker));

		public IProgressToken progressToken {
			get;
			private set;
		}
		public ProgressTracker() {
			progressToken = T.Self.CreateManualProgressToken();
		}
		public void SetInitializingStep(Enum value) {
			logger.TraceFormat("SetInitializingStep {0}", value);
			// Convert.ToUInt64 yields the enum's numeric value; a negative underlying value throws
			// OverflowException.
			progressToken.ByteCount = Convert.ToUInt64(value);
		}
		public void SetCalculatingState(Enum value) {
			progressToken.TotalBytes = Convert.ToUInt64(value);
		}
	}
}
