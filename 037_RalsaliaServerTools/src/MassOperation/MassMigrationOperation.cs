namespace Ralsalia.Server.Tools.MassOperation
{
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// One row of the migration CSV, from MachineName at 0 to Note at 7, together with the pending
    /// device chosen for it.
    /// </summary>
    public class MassMigrationOperation
    {
        public static int inputNumOfFields = (int)MassMigrationLogic.csvFormat.Note + 1;

        public string sourceCvdName;
        public string targetDeviceModel;
        public string newCvdName;
        public ImageIdentifier imageIdentifier;
        public string domain;
        public string ou;
        public string note;
        public ContainerInfo selectedDeviceInfo;
    }
}
