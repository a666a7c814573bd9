/*
 * Builds display labels for transaction element properties. These cover the layer involved, timing
 * and version, the CVD, the status, and the transfer and deduplication figures. Each
 * ElementProperties value is cast to int and paired with the text ManagementStrings returns when
 * the constructor runs.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class TransactionElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public TransactionElementPropertiesStringEnum()
        {
            // The transaction id uses its own TransactionId text, while the CVD id below uses
            // CvdId.
            Add((int) ElementProperties.TRANSACTION_ID, ManagementStrings.TransactionId());
            Add((int) ElementProperties.TRANSACTION_BASE_IMAGE, ManagementStrings.Layer());
            Add((int) ElementProperties.TRANSACTION_BASE_IMAGE_NAME, ManagementStrings.LayerName());
            Add((int)ElementProperties.TRANSACTION_BASE_IMAGE_VERSION, ManagementStrings.LayerVersion());
            Add((int) ElementProperties.TRANSACTION_START, ManagementStrings.StartTime());
            Add((int) ElementProperties.TRANSACTION_END, ManagementStrings.EndTime());
            Add((int)ElementProperties.TRANSACTION_MAJOR_VERSION, ManagementStrings.MajorVersion());
            Add((int)ElementProperties.TRANSACTION_MINOR_VERSION, ManagementStrings.MinorVersion());
            Add((int) ElementProperties.TRANSACTION_DURATION, ManagementStrings.Duration());
            Add((int) ElementProperties.TRANSACTION_TYPE, ManagementStrings.Type());
            // Composed CVD name label: the Cvd text, a space, then the Name text.
            Add((int) ElementProperties.TRANSACTION_CVD_ID, ManagementStrings.CvdId());
            Add((int) ElementProperties.TRANSACTION_CVD_NAME, ManagementStrings.Cvd() + " " + ManagementStrings.Name());
            Add((int) ElementProperties.TRANSACTION_STATUS, ManagementStrings.Status());
            // TRANSACTION_ACTUAL_SIZE is shown as data transferred and TRANSACTION_TOTAL_SIZE as
            // plain size. The dedup entries name the stage after which they were measured, file
            // dedup or block dedup.
            Add((int) ElementProperties.TRANSACTION_ACTUAL_SIZE, ManagementStrings.DataTransferred());
            Add((int) ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE, ManagementStrings.BrTransfer());
            Add((int) ElementProperties.TRANSACTION_TOTAL_FILE_COUNT, ManagementStrings.ChangedFiles());
            Add((int) ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT, ManagementStrings.TotalFilesAfterDedup());
            Add((int) ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE, ManagementStrings.DataSizeAfterFileDedup());
            // PRE_LZ_TRANSFER_SIZE uses the DataSizeAfterBlockDedup text.
            Add((int) ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE, ManagementStrings.DataSizeAfterBlockDedup());
            Add((int) ElementProperties.TRANSACTION_TOTAL_SIZE, ManagementStrings.Size());
            Add((int) ElementProperties.TRANSACTION_SAVINGS, ManagementStrings.Savings());
            Add((int)ElementProperties.TRANSACTION_START, ManagementStrings.StartTime());
        }
    }
}
