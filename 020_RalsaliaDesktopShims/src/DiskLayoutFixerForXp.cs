/*
 * Adjusts boot setup for a future XP system. When the local OS family is not XP, it forces XP boot
 * records through the pivot drafter. In every case it then rewrites boot.ini at its translated
 * future path, using the merged system hive and the local specific OS version.
 */
namespace Ralsalia.Desktop.Shims
{
	using Ralsalia.Common;
	using Ralsalia.Common.SerializedObjects;
	using Ralsalia.Desktop.Common;
	using Ralsalia.Desktop.Service;

	public class DiskLayoutFixerForXp
	{
		private CommitParameters commitParameters;

		private OSVersion localOsVersion;

		private OSVersion localSpecificOsVersion;

		public DiskLayoutFixerForXp(CommitParameters commitParameters)
		{
			this.commitParameters = commitParameters;
			localOsVersion = T.Self.GetOsFamilyVersion("software");
			localSpecificOsVersion = T.Self.GetSpecificOsVersion();
		}

		public void Fix()
		{
			if (localOsVersion != OSVersion.XP)
			{
				ForceXpBootRecords();
			}

			FixBootIni();
		}

		private void ForceXpBootRecords()
		{
			T.Self.CreateBootRecordFix(this.commitParameters.PivotDrafter, this.commitParameters.Report).ForceXpBootRecords();
		}

		private void FixBootIni()
		{
			// boot.ini at the root of the system volume is mapped to its future location before it
			// is fixed.
			string bootIniRelativePath = PathUtils.FullPath(SystemVolume(), "boot.ini");
			string translatedBootIniPath = this.commitParameters.FuturePathTranslator.TranslatePath(bootIniRelativePath);
			T.Self.FixBootIni(translatedBootIniPath, this.commitParameters.LoadedMergedSystemHive, localSpecificOsVersion);
		}

		private string SystemVolume()
		{
			return SystemFolders.GetSystemVolume();
		}
	}
}
