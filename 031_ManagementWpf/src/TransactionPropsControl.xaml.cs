/*
 * Shows the details of one transaction in a user control that callers fill through two write-only
 * properties. Setting Transaction formats every field of a TransactionInfo into its text block,
 * turning byte counts, durations, rates and status codes into display strings. Setting SubTrans
 * binds the sub-transaction list, or shows a placeholder message when there is nothing to list.
 * The two setters are independent and may be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Management.Common;
using Ralsalia.Management.Common.DisplayEnum;

namespace Management.Wpf
{
    public partial class TransactionPropsControl : UserControl
    {
        public TransactionPropsControl()
        {
            InitializeComponent();

            // The placeholder text is set once here, so the else branch in SubTrans only needs to
            // toggle visibility.
            NoSubTransactions.Text = ManagementStrings.NoSubTransactionAvailable();
        }

        /// <summary>
        /// Each set overwrites every field. The value is dereferenced without a check, so a null
        /// transaction throws.
        /// </summary>
        public TransactionInfo Transaction
        {
		    set 
            {
                IDisplayEnum<int> transTypeDisplayEnum = new TransactionTypeStringEnum();
                IDisplayEnum<int> transStatusDisplayEnum = new TransactionStatusStringEnum();
                var transEvent = value;
                this.TB_ID.Text = transEvent.PvdName != null ? transEvent.PvdName : String.Empty;
                // The enum is cast through byte to the int key that the display enum's ToString
                // takes; the status code on the following lines is handled the same way.
                this.TB_Type.Text = transTypeDisplayEnum.ToString((int)(byte)transEvent.TransactionType);
                // The base image is shown only for assign transactions that have an identifier, as
                // the name and its Version joined by a space; every other case shows an empty
                // string.
                this.TB_BaseImage.Text = this.isAssignBiTransaction(transEvent.TransactionType) ?
                    transEvent.BaseImageIdentifier != null ? transEvent.BaseImageName + " " + transEvent.BaseImageIdentifier.Version : String.Empty
                    : String.Empty;
                this.TB_StartTime.Text = transEvent.StartTime.ToLocalTime().ToString();
                // An end time without a value shows as empty text.
                this.TB_EndTime.Text = transEvent.EndTime.HasValue ? transEvent.EndTime.Value.ToLocalTime().ToString() : String.Empty;
                this.TB_ActualSize.Text = ByteUtil.GetDisplayBytesString(transEvent.ActualSize);
                this.TB_TotalSize.Text = ByteUtil.GetDisplayBytesString(transEvent.TotalSize);
                this.TB_Status.Text = transStatusDisplayEnum.ToString((int)(byte)transEvent.Status.ErrorCode);
                // Two decimals plus a percent sign, so 12.3456 becomes "12.35%"; with no value the
                // box is left empty.
                this.TB_Savings.Text = !transEvent.SavingPercentage.HasValue ? String.Empty :
                    String.Format("{0:0.00}%", transEvent.SavingPercentage);
                this.TB_ReflectorTransferSize.Text = ByteUtil.GetDisplayBytesString(transEvent.ReflectorActualTransferSize);
                this.TB_TotalFiles.Text = transEvent.TotalFileCount.ToString();
                this.TB_PostDedupFiles.Text = transEvent.PostDedupFileCount.ToString();
                this.TB_PreLz.Text = ByteUtil.GetDisplayBytesString(transEvent.PreLzTransferSize);
                this.TB_PostLz.Text = ByteUtil.GetDisplayBytesString(transEvent.ActualSize);
                this.TB_PostDedupSize.Text = ByteUtil.GetDisplayBytesString(transEvent.PostDedupDataSize);
                this.TB_Duration.Text = ToDurationString(transEvent.Duration);
                this.TB_TransferDuration.Text = ToDurationString(transEvent.TransferDuration);
                // When the average rate is null the text is set to null, which shows nothing.
                this.TB_TransferRate.Text = transEvent.GetAverageTransferRate() == null ? null : ByteUtil.GetDisplayRateString(transEvent.GetAverageTransferRate().Value);
            }
	    }

        private static string ToDurationString(TimeSpan duration)
        {
            // Each part is padded to two digits, so 1 day 2 h 3 min 4 s gives "01d 02:03:04"; days
            // above 99 simply print more digits.
            return String.Format("{0:00}d {1:00}:{2:00}:{3:00}", duration.Days, duration.Hours, duration.Minutes, duration.Seconds);
        }

        private bool isAssignBiTransaction(TransactionType transactionType)
        {
            return TransactionUtil.IsAssignTransaction(transactionType);
        }

        public IList<SubTransactionInfo> SubTrans
        {
            set
            {
                // A null or empty list shows the placeholder, while a non-empty list selects its
                // first item so that details appear immediately. The else branch does not clear
                // ItemsSource, so an earlier list stays bound but hidden.
                if (value != null && value.Count > 0)
                {
                    this.subTranList.ItemsSource = value;
                    this.subTranList.SelectedIndex = 0;
                    this.NoSubTransactions.Visibility = Visibility.Collapsed;
                    this.subTranList.Visibility = Visibility.Visible;
                }
                else
                {
                    this.NoSubTransactions.Visibility = Visibility.Visible;
                    this.subTranList.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
