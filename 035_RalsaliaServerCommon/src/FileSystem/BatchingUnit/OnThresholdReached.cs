namespace Ralsalia.Server.Common.FileSystem.BatchingUnit {
	/// <summary>
	/// A callback to be invoked when a metric threshold is reached.
	/// </summary>
	/// <param name="eventData"></param>
	public delegate void OnThresholdReached(EventData eventData);
}
