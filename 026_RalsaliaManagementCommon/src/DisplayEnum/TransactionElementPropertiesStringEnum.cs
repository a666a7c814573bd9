using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for transactions. Some labels are joined from two localized words, so their
    /// word order is fixed whatever the culture.
    /// </summary>
    public class TransactionElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public TransactionElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Transaction_Id, ManagementStrings.TransactionId());
            Add((int) ElementProperties.Transaction_Layer, ManagementStrings.Layer());
            Add((int) ElementProperties.Transaction_LayerName, ManagementStrings.LayerName());
            Add((int)ElementProperties.Transaction_LayerVersion, ManagementStrings.LayerVersion());
            Add((int) ElementProperties.Transaction_StartTime, ManagementStrings.StartTime());
            Add((int) ElementProperties.Transaction_EndTime, ManagementStrings.EndTime());
            Add((int)ElementProperties.Transaction_MajorLogicalVersion, ManagementStrings.MajorVersion());
            Add((int)ElementProperties.Transaction_MinorLogicalVersion, ManagementStrings.MinorVersion());
            Add((int) ElementProperties.Transaction_Duration, ManagementStrings.Duration());
            Add((int) ElementProperties.Transaction_Type, ManagementStrings.Type());
            Add((int) ElementProperties.Transaction_CvdId, ManagementStrings.CvdId());
            // Composed as Cvd + space + Name, for example "CVD Name". The order is not localized.
            Add((int) ElementProperties.Transaction_CvdName, ManagementStrings.Cvd() + " " + ManagementStrings.Name());
            Add((int) ElementProperties.Transaction_Status, ManagementStrings.Status());
            Add((int) ElementProperties.Transaction_DataTransfered, ManagementStrings.DataTransferred());
            Add((int) ElementProperties.Transaction_BytesSentReceived, ManagementStrings.BrTransfer());
            Add((int) ElementProperties.Transaction_ChangedFiles, ManagementStrings.ChangedFiles());
            Add((int) ElementProperties.Transaction_TotalFilesAfterDedup, ManagementStrings.TotalFilesAfterDedup());
            Add((int) ElementProperties.Transaction_DataSizeAfterFileLevelDedup, ManagementStrings.DataSizeAfterFileDedup());
            Add((int) ElementProperties.Transaction_DataSizeAfterChunkLevelDedup, ManagementStrings.DataSizeAfterBlockDedup());
            Add((int) ElementProperties.Transaction_Size, ManagementStrings.Size());
            Add((int) ElementProperties.Transaction_Savings, ManagementStrings.Savings());
            // The label text is shared with Transaction_StartTime, so two columns can show the
            // same header.
            Add((int)ElementProperties.Transaction_CacheRequest, ManagementStrings.StartTime());
        }
    }
}
