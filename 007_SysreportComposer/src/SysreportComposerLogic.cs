/*
 * Declares a composer whose run reports through BackgroundWorker events, plus enums naming report
 * types, testers, test states, steps and database backup scenarios.
 */
namespace SysreportComposer
{
	using System.ComponentModel;
	public interface ISysreportComposerLogic
	{
		/// <summary>
		/// The caller gets back the BackgroundWorker itself, while progress and completion are
		/// delivered to the two handlers passed in.
		/// </summary>
		BackgroundWorker Run(ProgressChangedEventHandler progressAction, RunWorkerCompletedEventHandler completeAction);
	}
	public enum SysrpeortComposerSysreportType
	{
		Logs,
		Medium,
		Full
	}
	public enum SysreportComposerTesterType
	{
		Basic,
		Ftp,
		Db,
		Schedule,
		Collect,
		None
	}
	public enum SysreportComposerTestStatus
	{
		Uninitiated,
		Running,
		Failed,
		Success
	}
	public enum SysreportComposerSteps
	{
		Introduction,
		Agreement,
		BasicSettings,
		FTPSettings,
		DatabaseSettings,
		Scheduling,
		Summary,
		UnknownStep
	}
	public enum SysreportComposerDbTestScenario
	{
		AutoShare,
		AutoShareEveryone,
		SpecifyLocation,
		BackupManually,
		DoNotBackup,
		UnknownStep
	}
}
