/*
 * Per-volume dedup statistics, where Update methods take a value, Inc methods take none, and Stop
 * ends collection.
 */
namespace Ralsalia.Server.Common.FileSystem.Statistics {
	public interface IDedupVolumeStat {
		void Stop();
		void UpdateVirtualPointers(int value);
		void UpdateSisPointers(int value);
		void UpdateGen1Entries(int value);
		void IncGen2Entries();
		void UpdateDiffFiles(int value);
		void UpdateSmallFiles(int value);
		void IncMetaSisEntries();
	}
}
