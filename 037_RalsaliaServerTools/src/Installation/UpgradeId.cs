namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// The sequence numbers of the upgrade steps between step 216 and step 223
    /// (ServerUpgrade20ToLatest.Steps217To222.cs).
    /// </summary>
    public static class UpgradeId
    {
        public const int Upgrade52_AddImageManagerRole = 217;
        public const int Upgrade52_AddCeipRecordTable = 218;
        public const int Upgrade52_AddDataProtectionFunc = 219;
        public const int Upgrade52_AddPerspectiveIdColumn = 220;
        public const int Upgrade52_AddCeProgressFunc = 221;
        public const int Upgrade52_RemoveParentIdColumn = 222;
    }
}
