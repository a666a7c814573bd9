/*
 * Declares a sessionful WCF contract for listing archives, file versions and deleted files and for
 * restoring a file. The one-way calls return at once, and their results come back through
 * ITimeMachineCallback on the same session. RestoreFile and the two progress queries are
 * request-reply, so the client waits for their answers and reads TimeMachineProgress directly.
 */
using System;
using System.ServiceModel;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common
{
	[ServiceContract(Name = "TimeMachine", Namespace = "Ralsalia.Desktop.Service", CallbackContract = typeof(ITimeMachineCallback), SessionMode = SessionMode.Required)]
	public interface ITimeMachine
	{
		[OperationContract(IsOneWay = true)]
		void GetFileVersions(String userSid, String path, bool isFile, ImageVersion archive);

		[OperationContract(IsOneWay = true)]
		void GetArchives();

		[OperationContract(IsOneWay = true)]
		void GetDeletedFiles(String userSid, String[] directories, ImageVersion archive);

		[OperationContract(IsOneWay = true)]
		void CancelGetDeletedFiles();

		[OperationContract(IsOneWay = false)]
		void RestoreFile(String userSid, String path, ImageVersion imageVersion, int notifierPid);

		[OperationContract(IsOneWay = true)]
		void CancelRestoreFile();

		[OperationContract(IsOneWay = false)]
		TimeMachineProgress GetFileRestoreProgress();

		[OperationContract(IsOneWay = false)]
		TimeMachineProgress GetDeletedFilesProgress();
	}
}
