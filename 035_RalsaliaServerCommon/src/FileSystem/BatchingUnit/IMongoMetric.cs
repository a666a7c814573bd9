/*
 * Defines a metric that takes samples and builds event data once its threshold is reached.
 */
using System.Collections.Generic;

namespace Ralsalia.Server.Common.FileSystem.BatchingUnit {
	public interface IMongoMetric {
		object TakeSample(object sample);
		EventData ThresholdReached(Queue<object> samples);
	}
}
