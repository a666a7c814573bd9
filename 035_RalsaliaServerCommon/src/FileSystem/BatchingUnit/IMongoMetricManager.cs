/*
 * Takes samples keyed by metric type and exposes a settable OnThresholdReached callback that
 * receives EventData.
 */
using System;
namespace Ralsalia.Server.Common.FileSystem.BatchingUnit {
	public interface IMongoMetricManager {
		OnThresholdReached OnThresholdReached { get; set; }
		void ReportSample(Type metricType, IMongoMetric callerMetric, object sample);
		void Reset();
	}
}
