/*
 * Declares seven Get/Set pairs, one for each kernel request kind: delay notification, take
 * ownership, open file, create file, file information, query file info and query directory. Each
 * Get takes a KernelMessageParms by ref so it can fill it, and the caller passes the handled parms
 * to the matching Set, so a result travels with the message it answers.
 */
#region

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IKernelMediator
	{
		void GetDelayNotificationMessage(ref KernelMessageParms messageParms);

		void SetDelayNotificationResult(KernelMessageParms messageParms);

		void GetTakeOwnershipMessage(ref KernelMessageParms messageParms);

		void SetTakeOwnershipResult(KernelMessageParms messageParms);

		void GetOpenFileMessage(ref KernelMessageParms messageParms);	

		void SetOpenFileResult(KernelMessageParms messageParms);

		void GetCreateFileMessage(ref KernelMessageParms messageParms);

		void SetCreateFileResult(KernelMessageParms messageParms);

		void GetFileInformationMessage(ref KernelMessageParms messageParms);

		void SetFileInformationResult(KernelMessageParms messageParms);

		void GetQueryFileInfoMessage(ref KernelMessageParms messageParms);

		void SetQueryFileInfoResult(KernelMessageParms messageParms);

		void GetQueryDirectoryMessage(ref KernelMessageParms messageParms);

		void SetQueryDirectoryResult(KernelMessageParms messageParms);
    }
}
