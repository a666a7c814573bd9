/*
 * Declares the one-way calls the service makes back to a TimeMachine client. Each carries a result
 * array or path together with a TimeMachineStatus, so the client learns the outcome without the
 * service waiting on it.
 */
using System;
using System.ServiceModel;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common
{
	public interface ITimeMachineCallback
	{
		[OperationContract(IsOneWay = true)]
		void OnGetArchivesComplete(ArchiveItem[] archives, TimeMachineStatus status);

		[OperationContract(IsOneWay = true)]
		void OnGetFileVersionsComplete(SingleFileVersion[] versions, TimeMachineStatus status);

		[OperationContract(IsOneWay = true)]
		void OnRestoreFileComplete(String downloadedPath, TimeMachineStatus status);

		[OperationContract(IsOneWay = true)]
		void OnGetDeletedFilesComplete(String[] filePaths, String[] dirPaths, TimeMachineStatus status);
	}
}
