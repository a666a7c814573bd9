/*
 * Implements the notifier's T base class. Nearly every override passes straight through to a .NET,
 * Windows or helper class, so callers use the T abstraction instead of calling those classes
 * directly. The public constructor registers the instance with T.SetWorld, builds the long-lived
 * helpers once and hands them out through getters. GUI requests go to the injected
 * INotifyGuiFactory. The culture override, the second-run flag and the always-allow-shutdown flag
 * keep shared state that later calls read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Ralsalia.Common;
using Ralsalia.Common.DesktopConfiguration;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Notification
{
	/// <inheritdoc />
	public class Real : T
	{
		/// <summary>
		/// Set by OverrideUICulture. When it is non-null, CurrentUICultureName uses it instead of
		/// the thread's UI culture. Because it is static, it applies to every instance.
		/// </summary>
		private static System.Globalization.CultureInfo overridenCulture;

		private readonly IEventLogger eventLogger;

		private readonly RecycleBinLogic recycleBinLogic;

		private readonly INotifierWatchdog notifierWatchdog;

		private readonly INotifyGuiFactory guiFactory;

		private readonly ITellerLogic tellerLogic;

		private readonly Ralsalia.Desktop.Common.IConfiguration configuration;

		private readonly IPolicyContainer policyContainer;

		private readonly IDesktopWallpaperApi desktopWallpaperApi;

		/// <summary>
		/// Static flag that SetSecondTimeAround sets and IsSecondTimeAround reads. Nothing in this
		/// class clears it once it is set.
		/// </summary>
		private static bool secondTimeAround;

		/// <summary>
		/// Volatile so that a value set by SetAlwaysAllowShutdown on one thread is seen by
		/// AlwaysAllowShutdown on another without a lock. Nothing here resets it to false.
		/// </summary>
		private volatile bool alwaysAllowShutdown;

		/// <inheritdoc />
		public Real(INotifyGuiFactory guiFactory)
		{
			// Registers this instance as the current world before any field is built, so T's
			// static world refers to it even while construction is still running.
			T.SetWorld(this);
			this.guiFactory = guiFactory;
			desktopWallpaperApi = new DesktopWallpaperApi();
			notifierWatchdog = new NotifierWatchdog();
			eventLogger = new LocalEventLogger();
			recycleBinLogic = RecycleBinLogic.CreateRecycleBin();
			tellerLogic = new TellerLogic();
			// A single Configuration object backs both GetConfiguration and GetPolicyContainer, so
			// both views share one state.
			Configuration configuration = new Configuration();
			this.configuration = configuration;
			policyContainer = configuration;
			guiFactory.SetTellerLogic(tellerLogic);
			// Runs after all helpers exist. The private constructor makes the same call.
			RealConfiguration.CreateConfiguration();
		}

		/// <summary>
		/// Used only by CreateBaseNotifyWorld. Unlike the public constructor it neither calls
		/// SetWorld nor creates the helpers, so its readonly fields stay null and only the
		/// configuration setup runs.
		/// </summary>
		private Real()
		{
			RealConfiguration.CreateConfiguration();
		}

		/// <inheritdoc />
		public static T CreateBaseNotifyWorld()
		{
			return new Real();
		}

		/// <summary>
		/// Change the UI culture used for our UI tools.
		/// </summary>
		public static void OverrideUICulture(System.Globalization.CultureInfo info)
		{
			overridenCulture = info;
		}

		/// <inheritdoc />
		public override void PublishNotifier()
		{
			Publisher.RegisterNotifier();
		}

		/// <inheritdoc />
		public override string GetWellKnownSidUsername(WellKnownSidType sidType)
		{
			SecurityIdentifier securityIdentifier = null;
			// Builds the SID of the requested well-known type with no domain SID and translates it
			// to an NTAccount, whose Value has the DOMAIN\name form. Translate throws if the SID
			// cannot be mapped.
			NTAccount account = new SecurityIdentifier(sidType, securityIdentifier).Translate(typeof(NTAccount)) as NTAccount;
			return account.Value;
		}

		/// <inheritdoc />
		public override IChannel CreateIpcChannel(Dictionary<string, string> props)
		{
			// Passing null for both sink providers makes the channel use its default client and
			// server sinks.
			return new IpcChannel(props, null, null);
		}

		/// <inheritdoc />
		public override void ChannelServicesRegisterChannel(IChannel channel, bool security)
		{
			ChannelServices.RegisterChannel(channel, security);
		}

		/// <inheritdoc />
		public override void RemotingConfigurationRegisterWellKnownServiceType(Type type, string objectUri, WellKnownObjectMode mode)
		{
			RemotingConfiguration.RegisterWellKnownServiceType(type, objectUri, mode);
		}

		/// <inheritdoc />
		public override INotifyGui GetNotifyGui()
		{
			return guiFactory.GetNotifyGui();
		}

		/// <inheritdoc />
		public override IRegistryKey OpenSubKey(Microsoft.Win32.RegistryKey root, string path, bool writable)
		{
			// Returns null when the key does not exist. RealRegistryKey.OpenSubKey throws
			// RealRegistryKeyException in the same case.
			Microsoft.Win32.RegistryKey registryKey = root.OpenSubKey(path, writable);
			if (registryKey == null)
			{
				return null;
			}
			return new RealRegistryKey(registryKey);
		}

		/// <inheritdoc />
		public override IEventLogger GetEventLogger()
		{
			return eventLogger;
		}

		/// <inheritdoc />
		public override long GetTicks()
		{
			// Local wall-clock ticks in 100 ns units, so the value can jump when the clock or time
			// zone changes.
			return DateTime.Now.Ticks;
		}

		/// <inheritdoc />
		public override System.Threading.Timer SetTimer(int interval, Action callback)
		{
			// Adapts the parameterless Action to the TimerCallback shape and ignores the state
			// argument. The callback runs on a thread-pool thread.
			TimerCallback callback2 = delegate
			{
				callback();
			};
			// A period of -1 (Timeout.Infinite) makes the timer fire exactly once, interval
			// milliseconds from now.
			return new System.Threading.Timer(callback2, null, interval, -1);
		}

		/// <inheritdoc />
		public override System.Threading.Timer SetTimer(int dueTime, int period, Action callback)
		{
			TimerCallback callback2 = delegate
			{
				callback();
			};
			// Fires first after dueTime ms and then every period ms, until CancelTimer or disposal
			// stops it.
			return new System.Threading.Timer(callback2, null, dueTime, period);
		}

		/// <inheritdoc />
		public override bool IsLocalUser()
		{
			// A local account's domain name is the machine name. On machine PC01, domain PC01
			// gives true and domain CORP gives false. Case is ignored.
			return string.Compare(Environment.MachineName, Environment.UserDomainName, StringComparison.OrdinalIgnoreCase) == 0;
		}

		/// <inheritdoc />
		public override string GetUserName()
		{
			return $"{Environment.UserDomainName}\\{Environment.UserName}";
		}

		/// <inheritdoc />
		public override UserProfile GetUserProfile()
		{
			return UserProfileFetcher.GetUserProfile();
		}

		/// <inheritdoc />
		public override void ServiceIsAlive()
		{
			notifierWatchdog.ServiceIsAlive();
		}

		/// <inheritdoc />
		public override string GetAppConfigString(string key)
		{
			return RealConfiguration.GetConfigString(key);
		}

		/// <inheritdoc />
		public override string GetLocalConfigString(string key)
		{
			return RealConfiguration.GetLocalConfigString(key);
		}

		/// <inheritdoc />
		public override IProcess ShellExecute(string commandString, string args)
		{
			return new RealProcess(Process.Start(commandString, args));
		}

		/// <inheritdoc />
		public override IProcess StartProcess(ProcessStartInfo startInfo)
		{
			return new RealProcess(Process.Start(startInfo));
		}

		/// <inheritdoc />
		public override ISingleFileRestoreGui CreateSingleFileRestoreGui(string path, bool isFile, ISingleFileRestoreLogic logic)
		{
			return guiFactory.CreateSingleFileRestoreGui(path, isFile, logic);
		}

		/// <inheritdoc />
		public override ISingleFileRestoreLogic CreateSingleFileRestoreLogic(string path, bool isFile, IParentForm parent, ArchiveItem item)
		{
			return new SingleFileRestoreLogic(path, isFile, parent, item);
		}

		/// <inheritdoc />
		public override IRecycleBinGui CreateRecycleBinGui(IRecycleBinLogic logic)
		{
			return guiFactory.CreateRecycleBinGui(logic);
		}

		/// <inheritdoc />
		public override ITimeMachineProxy CreateTimeMachine(ITimeMachineCallback callback)
		{
			return new TimeMachineProxy(new InstanceContext(callback), 30000);
		}

		/// <inheritdoc />
		public override ITeller CreateTeller()
		{
			return new TellerProxy(30000);
		}

		/// <inheritdoc />
		public override IRecycleBinLogic GetRecycleBinLogic()
		{
			return recycleBinLogic;
		}

		/// <inheritdoc />
		public override void MoveFile(string source, string target)
		{
			ShellOperation.MoveViaShell(source, target);
		}

		/// <inheritdoc />
		public override void MonitorEnter(object obj)
		{
			// MonitorExit, MonitorWait and MonitorPulse follow Monitor's rule. The calling thread
			// must hold the lock taken by MonitorEnter on the same object, or
			// SynchronizationLockException is thrown.
			Monitor.Enter(obj);
		}

		/// <inheritdoc />
		public override void MonitorExit(object obj)
		{
			Monitor.Exit(obj);
		}

		/// <inheritdoc />
		public override bool MonitorWait(object obj, int msecs)
		{
			// Returns false when msecs pass without a pulse. The lock is reacquired before
			// returning in either case.
			return Monitor.Wait(obj, msecs);
		}

		/// <inheritdoc />
		public override void MonitorPulse(object obj)
		{
			Monitor.Pulse(obj);
		}

		/// <inheritdoc />
		public override int GetCurrentProcessId()
		{
			return Process.GetCurrentProcess().Id;
		}

		/// <inheritdoc />
		public override bool GrabFileRestoreLock()
		{
			// Returns whether FileRestoreGuiLock granted the lock. ReleaseFileRestoreLock is the
			// matching release.
			return FileRestoreGuiLock.AttemptLock();
		}

		/// <inheritdoc />
		public override void ReleaseFileRestoreLock()
		{
			FileRestoreGuiLock.ReleaseLock();
		}

		/// <inheritdoc />
		public override Ralsalia.Desktop.Common.ISynchronizer CreateSynchronizer(object obj)
		{
			return new Ralsalia.Desktop.Common.Synchronizer(obj);
		}

		/// <inheritdoc />
		public override IBootNagGui GetBootNagGui()
		{
			return guiFactory.GetBootNagGui();
		}

		/// <inheritdoc />
		public override void AnnounceReboot(RebootRequestType requestType, bool showTimeout, out bool cancelled)
		{
			// BootNagLogic.Go fills cancelled. CancelRebootAnnouncement calls the matching
			// BootNagLogic.Cancel.
			BootNagLogic.Go(requestType, showTimeout, out cancelled);
		}

		/// <inheritdoc />
		public override void CancelRebootAnnouncement()
		{
			BootNagLogic.Cancel();
		}

		/// <inheritdoc />
		public override void CancelTimer(System.Threading.Timer timerToCancel)
		{
			// A null timer is ignored. Otherwise Change(-1, -1) stops further callbacks without
			// disposing the timer, so the caller still owns it and can restart it with Change.
			if (timerToCancel != null)
			{
				timerToCancel.Change(-1, -1);
			}
		}

		/// <inheritdoc />
		public override System.Windows.Forms.Timer SetWindowsTimer(int interval, Action<object, EventArgs> action)
		{
			return WindowsTimer.SetTimer(interval, action);
		}

		/// <inheritdoc />
		public override void CancelWindowsTimer(System.Windows.Forms.Timer timer)
		{
			WindowsTimer.CancelTimer(timer);
		}

		/// <inheritdoc />
		public override ITellerLogic GetTellerLogic()
		{
			return tellerLogic;
		}

		/// <summary>
		/// Static, so it sets the flag for the whole process, whichever instance later asks
		/// IsSecondTimeAround.
		/// </summary>
		public static void SetSecondTimeAround()
		{
			secondTimeAround = true;
		}

		/// <inheritdoc />
		public override bool IsSecondTimeAround()
		{
			return secondTimeAround;
		}

		/// <inheritdoc />
		public override void RestartMyself()
		{
			string fileName = MyExecutablePath();
			// The new process gets the SecondTimeAround argument and is launched before the quit
			// event is signalled, so the replacement exists before this instance is told to quit.
			Process.Start(fileName, "SecondTimeAround");
			// OpenExisting throws WaitHandleCannotBeOpenedException if no one has created the
			// global quit event. At that point the new process has already started.
			using (EventWaitHandle eventWaitHandle = EventWaitHandle.OpenExisting("Global\\MirageTrayQuitEvent"))
			{
				eventWaitHandle.Set();
			}
		}

		/// <inheritdoc />
		public override string MyExecutablePath()
		{
			return Win32Real.MyExecutablePath();
		}

		/// <inheritdoc />
		public override string GetFolderPath(Environment.SpecialFolder folder)
		{
			return Environment.GetFolderPath(folder);
		}

		/// <inheritdoc />
		public override void Call<T1>(Action<T1> action, T1 param)
		{
			// Invokes the action synchronously on the calling thread.
			action(param);
		}

		/// <inheritdoc />
		public override string[] GetLogicalDrives()
		{
			// Collects each drive's root name, such as C:\ and D:\, in the order DriveInfo reports
			// them. Drives that are not ready are included.
			DriveInfo[] drives = DriveInfo.GetDrives();
			string[] array = new string[drives.Length];
			for (int i = 0; i < drives.Length; i++)
			{
				array[i] = drives[i].Name;
			}
			return array;
		}

		/// <inheritdoc />
		public override string ExpandEnvironmentVariables(string str)
		{
			return Environment.ExpandEnvironmentVariables(str);
		}

		/// <inheritdoc />
		public override void Call(Action action)
		{
			// Invokes the action synchronously on the calling thread.
			action();
		}

		/// <inheritdoc />
		public override OperatingSystem GetOsVersion()
		{
			return Environment.OSVersion;
		}

		/// <inheritdoc />
		public override int GetLastInputTickCount()
		{
			return UserActivity.GetLastInputTickCount();
		}

		/// <inheritdoc />
		public override string CurrentActiveDirectoryUser()
		{
			return new ActiveDs.ADSystemInfoClass().UserName;
		}

		/// <inheritdoc />
		public override IEnumerable<string> QueryActiveDirectoryProperty(string objectDn, string attributeName)
		{
			// The values are copied into a list of strings before the entry is disposed, so
			// callers enumerate a finished list rather than the live property collection.
			using (DirectoryEntry directoryEntry = new DirectoryEntry(objectDn))
			{
				List<string> list = new List<string>();
				foreach (object item in directoryEntry.Properties[attributeName])
				{
					list.Add(item.ToString());
				}
				return list;
			}
		}

		/// <inheritdoc />
		public override string GetActiveDirectoryGroups()
		{
			// Joins the group names with semicolons, so groups A and B become A;B.
			return string.Join(";", ActiveDirectory.GetCurrentUserGroups());
		}

		/// <inheritdoc />
		public override string GetDefaultConfigString(string key)
		{
			return ConfigurationDefaults.GetConfigString(key);
		}

		/// <inheritdoc />
		public override Ralsalia.Desktop.Common.IConfiguration GetConfiguration()
		{
			return configuration;
		}

		/// <inheritdoc />
		public override bool FileExists(string path)
		{
			return File.Exists(path);
		}

		/// <inheritdoc />
		public override string CurrentUICultureName()
		{
			// An override from OverrideUICulture wins. Otherwise the current thread's UI culture
			// name is returned, such as en-US.
			if (overridenCulture != null)
			{
				return overridenCulture.Name;
			}
			return System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
		}

		/// <inheritdoc />
		public override void SetAlwaysAllowShutdown()
		{
			alwaysAllowShutdown = true;
		}

		/// <inheritdoc />
		public override bool AlwaysAllowShutdown()
		{
			return alwaysAllowShutdown;
		}

		/// <inheritdoc />
		public override void DisplayBootBlock()
		{
			// Shows the boot-block GUI that guiFactory returns. HideBootBlock hides it through the
			// same call.
			guiFactory.GetBootBlockGui().ShowGui();
		}

		/// <inheritdoc />
		public override void HideBootBlock()
		{
			guiFactory.GetBootBlockGui().HideGui();
		}

		/// <inheritdoc />
		public override string GetWinPeVersion()
		{
			return OsVersionInformation.GetWindowsPeVersion();
		}

		/// <inheritdoc />
		public override void AdjustShutdownPrivileges()
		{
			Privileges.AdjustShutdownPrivileges();
		}

		/// <inheritdoc />
		public override IWin32PrivilegeWrapper GetWin32PrivilegeWrapper()
		{
			return new Win32PrivilegeWrapper();
		}

		/// <inheritdoc />
		public override string GetCurrentUserSid()
		{
			// Disposes the identity after reading it. The SID is returned in string form, such as
			// S-1-5-21-….
			using (WindowsIdentity current = WindowsIdentity.GetCurrent())
			{
				return current.User.ToString();
			}
		}

		/// <inheritdoc />
		public override ShellLibrary GetShellLibrary(KnownShellFolder knownFolder)
		{
			return RealShellLibrary.GetShellLibrary(knownFolder);
		}

		/// <inheritdoc />
		public override void SetWallpaper(string path)
		{
			Win32Defs.SystemParametersInfo(20u, 0u, new StringBuilder(path), 0u);
		}

		/// <inheritdoc />
		public override string CreateStreamingMessage()
		{
			return Notifier.CreateStreamingMessage();
		}

		/// <inheritdoc />
		public override IEnumerable<CertificateItem> CollectCertificates()
		{
			return CertificateCollector.CollectCertificates();
		}

		/// <inheritdoc />
		public override string GetBrandedProductName()
		{
			return Brand.GetBrandedProductName();
		}

		/// <inheritdoc />
		public override string GetBrandedCompanyUrl()
		{
			return Brand.GetBrandedCompanyUrl();
		}

		/// <inheritdoc />
		public override string GetProductName()
		{
			return Brand.GetProductName();
		}

		/// <inheritdoc />
		public override string GetExecutableDescription(string path)
		{
			return ExecutableInfo.GetFriendlyNameForExecutable(path);
		}

		/// <inheritdoc />
		public override string GetLocalizedShellName(string path)
		{
			return Ralsalia.Desktop.Notification.LocalizedShellFolder.GetLocalizedShellFolderName(path);
		}

		/// <inheritdoc />
		public override void XsltTransformXml(XmlReader xsltDoc, XmlReader inputXml, string outputFilePath)
		{
			XmlUtils.XsltTransformXml(xsltDoc, inputXml, outputFilePath);
		}

		/// <inheritdoc />
		public override XmlReader CreateXmlReaderFromString(string input)
		{
			return XmlUtils.CreateXmlReaderFromString(input);
		}

		/// <inheritdoc />
		public override string XmlSerializeObjectToString(object obj)
		{
			return XmlUtils.XmlSerializeObjectToString(obj);
		}

		/// <inheritdoc />
		public override void GenerateStreamingMessageWindowHtml(string outPath, HtmlMessageWindow window)
		{
			MessageInaugurator.GenerateHtml(outPath, window);
		}

		/// <inheritdoc />
		public override string GetTempFileName()
		{
			// Path.GetTempFileName creates a zero-byte file on disk and returns its path, so the
			// caller owns that file.
			return System.IO.Path.GetTempFileName();
		}

		/// <inheritdoc />
		public override void GenerateTempUserWallpaper(string wallpaperPath, string text)
		{
			new WallpaperGenerator().GenerateTempUserWallpaper(wallpaperPath, text);
		}

		/// <inheritdoc />
		public override void ExitApplication()
		{
			// Asks every message loop to end and closes its forms. The call returns to the caller
			// instead of ending the process on the spot.
			Application.Exit();
		}

		/// <inheritdoc />
		public override IPolicyContainer GetPolicyContainer()
		{
			return policyContainer;
		}

		/// <inheritdoc />
		public override IThread CreateThread(ThreadStart func)
		{
			// Passes true as isBackground, the same flag the two-argument overload takes from its
			// caller.
			return new RealThread(func, true);
		}

		/// <inheritdoc />
		public override IThread CreateThread(ThreadStart func, bool isBackground)
		{
			return new RealThread(func, isBackground);
		}

		/// <inheritdoc />
		public override void ShellExecuteWithProgId(string filePath, string progId)
		{
			ShellOperation.ShellExecuteWithProgId(filePath, progId);
		}

		/// <inheritdoc />
		public override string GetKnownFolderForCurrentUser(Guid knownFolderId)
		{
			return Win32Shell.GetKnownFolderForCurrentUser(knownFolderId);
		}

		/// <inheritdoc />
		public override int SHGetKnownFolderPath(Guid rfid, uint dwFlags, nint hToken, out string pszPath)
		{
			return ShellOperation.SHGetKnownFolderPath(rfid, dwFlags, hToken, out pszPath);
		}

		/// <inheritdoc />
		public override void BackupRegistryValue(IRegistryKeyValueEditor key, string valueName)
		{
			RegistryValueBackup.Backup(key, valueName);
		}

		/// <inheritdoc />
		public override void RestoreRegistryValue(IRegistryKeyValueEditor key, string valueName)
		{
			RegistryValueBackup.Restore(key, valueName);
		}

		/// <inheritdoc />
		public override void RefreshExplorer()
		{
			ShellOperation.SHChangeNotify(134217728, 0, IntPtr.Zero, IntPtr.Zero);
		}

		/// <inheritdoc />
		public override bool GetVolatileConfigurationBool(string key, bool defaultValue)
		{
			return ReadonlyVolatileConfiguration.GetBoolValue(key, defaultValue);
		}

		/// <inheritdoc />
		public override IRegistryKey OpenVolatileConfigurationSubKey()
		{
			return ReadonlyVolatileConfiguration.OpenVolatileConfigurationSubKey();
		}

		/// <inheritdoc />
		public override IDesktopWallpaperApi GetDesktopWallpaperApi()
		{
			return desktopWallpaperApi;
		}

		/// <inheritdoc />
		public override string[] GetCurrentWallpaperPaths()
		{
			// Builds a new enumerator on every call and caches nothing here.
			WallpaperEnumerator wallpaperEnumerator = new WallpaperEnumerator();
			return wallpaperEnumerator.GetCurrentWallpaperPaths();
		}

		/// <inheritdoc />
		public override string Rebrand(string message)
		{
			return Brand.Rebrand(message);
		}
	}
}
