using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.UpgradeService;

namespace Ralsalia.Desktop
{
    /// <summary>
    /// This class describes the Desktop world in which the Tee class lives.
    /// </summary>
    public class T
    {
        #region implementation

        /// <summary>
        /// Single lock shared by the lazy creation in Self and by SetWorld, so installing a world
        /// can never interleave with the first default creation.
        /// </summary>
        static object initSyncronizer = new object();
        // this gets initialized dynamically.
        static T self;

        #endregion

        #region singleton

        /// <summary>
        /// Returns the singleton object of this class.
        /// </summary>
        public static T Self
        {
            get
            {
                // Unlocked first check, so once a world is installed the common read path takes no
                // lock.
                if (self == null)
                {
                    // Taken only while no world is installed, so the lock is held for at most one
                    // creation.
                    lock (initSyncronizer)
                    {
                        // Checked again under the lock because another thread may have created the
                        // default, or SetWorld may have installed a world, while this thread
                        // waited. Without this check that world would be overwritten by a fresh
                        // base instance.
                        if (self == null)
                        {
                            // Falls back to the base world, where every member throws
                            // NotImplementedException. Any call made before SetWorld installs a
                            // derived world fails at the first real method.
                            self = new T();
                        }
                    }
                }              

                // Returns the world installed at the moment of the read. A caller that keeps this
                // reference goes on using the old world after a later SetWorld.
                return self;
            }
        }

        /// <summary>
        /// A class must use this constructor to build a non-default world. Use <see cref="SetWorld"/> to switch worlds dynamically.
        /// </summary>
        protected T() { }

        /// <summary>
        /// Switch into any world (which must inherit <see cref="T"/>).
        /// </summary>
        public static void SetWorld(T theWorld)
        {
            // Uses the same lock as Self, so a concurrent lazy creation cannot replace the world
            // being installed here.
            lock (initSyncronizer)
            {
                // Replaces the world for all later callers, without checking the argument. Passing
                // null clears the world, and the next access to Self builds a new base instance.
                self = theWorld;
            }
        }

        /// <summary>
        /// Returns the class of the current world.
        /// </summary>
        public static T GetWorld()
        {
            // Same as reading Self, so it also creates the default base world when none is
            // installed.
            return Self;
        }

        #endregion

        #region real world methods

        // external configuration...

        /// <summary>
        /// In derived classes - return the value of the requested key of the application configuration file.
        /// </summary>
        public virtual string GetAppConfigString(string key)
        {
            // Every base member throws like this one, so a derived world must override each entry
            // point its callers reach.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the value of the requested key of the <see cref="Ralsalia.Common.Constants.LocalConfigFileFullName"/> file.
        /// </summary>
        public virtual string GetLocalConfigString(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the value of a key from the <see cref="Ralsalia.Common.Constants.DefaultConfigFileFullName"/> file.
        /// </summary>
        public virtual string GetDefaultConfigString(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - factory method that returns an <see cref="IConfiguration"/> object, which merges all of the other configuration sources and exposes a uniform interface.
        /// </summary>
        public virtual IConfiguration GetConfiguration()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - This method is a workaround to <see cref="System.Threading.Timer">System.Threading.Timer</see> vs. garbage collector total mess.
        /// It returns an <see cref="System.Threading.Timer"/> object. Timer object must be referenced explicitly by the calling code (to prevent
        /// it from being disposed).
        /// </summary>
        public virtual System.Threading.Timer SetTimer(int interval, Action callback)
        {
            // The returned timer must stay referenced by the caller. Otherwise the garbage
            // collector may collect it and its callback stops firing.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - This method is a workaround to <see cref="System.Threading.Timer">System.Threading.Timer</see> vs. garbage collector total mess.
        /// It returns an <see cref="System.Threading.Timer"/> object. Timer object must be referenced explicitly by the calling code (to prevent
        /// it from being disposed).
        /// </summary>
        public virtual System.Threading.Timer SetTimer(int dueTime, int period, Action callback)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create a new process and return it's <see cref="Ralsalia.Desktop.Common.IProcess"/> object.
        /// </summary>
        public virtual IProcess StartProcess(ProcessStartInfo startInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create a new process and return it's <see cref="Ralsalia.Desktop.Common.IProcess"/> object.
        /// </summary>
        public virtual IProcess ShellExecute(String commandString, String args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - cancel timer (<see cref="System.Threading.Timer">System.Threading.Timer</see>) which was created
        ///  using <see cref="SetTimer(int, Action)"/>.
        /// </summary>
        public virtual void CancelTimer(Timer timerToCancel)
        {
            // Meant for timers returned by SetTimer. The caller's reference is the only thing
            // keeping such a timer alive.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Calls the <see cref="System.Threading.Monitor">System.Threading.Monitor</see> function.
        /// </summary>
        public virtual void MonitorEnter(object obj)
        {
            // Each enter must be paired with MonitorExit on the same object and the same thread,
            // as Monitor requires.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Calls the <see cref="System.Threading.Monitor">System.Threading.Monitor</see> function.
        /// </summary>
        public virtual void MonitorExit(object obj)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Calls the <see cref="System.Threading.Monitor">System.Threading.Monitor</see> method.
        /// </summary>
        public virtual bool MonitorWait(object obj, int msecs)
        {
            // The caller must hold the lock on obj, as Monitor.Wait requires. The boolean tells
            // whether the object was pulsed before msecs elapsed.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Calls the <see cref="System.Threading.Monitor">System.Threading.Monitor</see> method.
        /// </summary>
        public virtual void MonitorPulse(object obj)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Returns the PID of this process.
        /// </summary>
        public virtual int GetCurrentProcessId()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Gets the parent director and all of the dirs up to the root of the <i>source</i> properties.
        /// </summary>
        public virtual void CopyNodeWithLineage(IStreamingManifest source, string path, IManifest target)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Deletes a subkey and all its subkeys.
        /// </summary>
        public virtual void NukeRegistryKey(INativeKey key, String subKey)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Deletes all subkeys. 
        /// </summary>
        public virtual void NukeRegistrySubkeys(INativeKey key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Deletes all subkeys. 
        /// </summary>
        /// <exception cref="System.NullReferenceException">in case fullPath isn't a valid path</exception>
        public virtual void NukeRegistrySubkeys(String fullPath)
        {
            // The documented NullReferenceException for an invalid fullPath is part of this
            // contract, and callers may depend on it.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Backup a registry value.
        /// </summary>
        public virtual void BackupRegistryValue(IRegistryKeyValueEditor key, String valueName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Restore a registry value.
        /// </summary>
        public virtual void RestoreRegistryValue(IRegistryKeyValueEditor key, String valueName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the Active Directory name matching the agent's computer name.
        /// <remarks>
        /// This method is a bit tricky, because the Active Directory's name could very well
        /// not be the same as the local computer name
        /// </remarks>
        /// </summary>
        public virtual String CurrentActiveDirectoryComputerName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the running user name
        /// </summary>
        public virtual String CurrentActiveDirectoryUser()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - perform a query in the Active Directory 
        /// </summary>
        public virtual IEnumerable<String> QueryActiveDirectoryProperty(string objectDn, string attributeName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns a comma separated group list of the agent machine.
        /// The custom filter used will filter out all the irrelevant groups including Domain grouops.
        /// </summary>
        public virtual string GetActiveDirectoryGroups()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns a comma separated group list of the agent computer account.
        /// The custom filter used will filter out all the irrelevant groups including Domain grouops.
        /// </summary>
        public virtual string GetComputerActiveDirectoryGroups()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - the core of <see cref="Microsoft.Win32.RegistryKey">Registry.OpenSubKey</see>
        /// that allows opening a symboliclink.
        /// Open a subkey in the Registry.
        /// <see cref="Ralsalia.Desktop.Common.Win32Defs.RegSAM"/>
        /// </summary>
        public virtual uint OpenRegistryKey(IntPtr hKey, String lpSubKey, Boolean openSymbolicLink, Win32Defs.RegSAM desiredAccess, out IntPtr handle)
        {
            // Returns a Win32 status code instead of throwing. The handle in the out parameter is
            // meaningful only on success and belongs to the caller, who must close it.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a privilege wrapper object (typically responsible of adjusting its process or thread Token's privileges)
        /// </summary>
        public virtual IWin32PrivilegeWrapper GetWin32PrivilegeWrapper()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - basically, this function returns <see cref="System.Environment.GetFolderPath(Environment.SpecialFolder)"/> with one exception.
        /// </summary>
        public virtual String GetFolderPath(Environment.SpecialFolder folder)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - like <see cref="GetFolderPath"/>, without alloy support.
        /// </summary>
        public virtual String GetNonAlloyedFolderPath(Environment.SpecialFolder folder)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return <see cref="System.Diagnostics.Process">MainModule</see> ProcessModule Executable path;
        /// </summary>
        public virtual String MyExecutablePath()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - an iterator that returns certificates from the agent's certificate stores.
        /// </summary>
        public virtual IEnumerable<CertificateItem> CollectCertificates()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return an array of IProcess that match <b>friendlyName</b>.
        /// </summary>
        public virtual IProcess[] GetProcessesByName(String friendlyName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns a filename with a full temporary path that can be used to temporarily store a file
        /// </summary>
        public virtual string GetTempFileName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Factory method that creates a <see cref="System.Threading.Thread"> .NET Thread object</see>
        /// </summary>
        public virtual IThread CreateThread(ThreadStart func)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Factory method that creates a <see cref="System.Threading.Thread"> .NET Thread object</see>
        /// </summary>
        public virtual IThread CreateThread(ThreadStart func, Boolean isBackground)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the server address (IP or host-name).
        /// </summary>
        public virtual String GetServerAddress()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wrapper for <see cref="System.Threading.Thread">.NET's ManagedThreadId</see>
        /// </summary>
        public virtual Int32 GetManagedThreadId()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - implementation of <see cref="System.Diagnostics.Process">.NET's WaitForExit</see> with output grabbing, from:
        /// http://msdn.microsoft.com/en-us/library/system.diagnostics.process.standardoutput.aspx
        /// </summary>
        public virtual Boolean WaitForProcessExitWithOutput(IProcess process, TimeSpan timeout, out String stdOutput)
        {
            // The boolean tells whether the process exited within timeout. stdOutput must be
            // assigned on every path because it is an out parameter.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - try to clean up "old" log files
        /// </summary>
        public virtual void DeleteSuperflousUpgradeLogs()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - try to clean up upgrade bundles after successful update.
        /// </summary>
        public virtual void DeleteSuperflousUpgradeBundles()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - download the agent bundle, return an empty string as success.
        /// </summary>
        public virtual String DownloadBundle()
        {
            // An empty string means success, so any non-empty result counts as a failure.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - change <b>message</b> Ralsalia brand into the OEM's brand.
        /// </summary>
        public virtual String Rebrand(String message)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the branded company URl from the Branding resource file (not-localized).
        /// </summary>
        public virtual String GetBrandedCompanyUrl()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a private instance of the DesktopUpgrader object
        /// </summary>
        public virtual void CreateDesktopUpgrader()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the private instance of the DesktopUpgrader object
        /// </summary>
        public virtual IDesktopUpgrader GetDesktopUpgrader()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - publish the notifier (call after the notifier is filled).
        /// </summary>
        public virtual void PublishNotifier()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get well-known SID names.
        /// BUILTIN\Administrators, NT AUTHORITY\SYSTEM
        /// </summary>
        public virtual String GetWellKnownSidUsername(WellKnownSidType sidType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - forwards the call to <see cref="System.Runtime.Remoting.Channels.Ipc">the IpcChannel constructor.</see>
        /// </summary>
        /// <param name="props">IPC dictionary</param>
        public virtual IChannel CreateIpcChannel(Dictionary<String, String> props)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the branded product name. No localization for this product name.
        /// </summary>
        public virtual String GetProductName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Registers a channel for use. It is not necessary to register a channel to use it for client-activated calls.
        /// </summary>
        /// <param name="security">Should communication channel be set to Impersonate?</param>
        public virtual void ChannelServicesRegisterChannel(IChannel channel, bool security)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Registers a type as a well-known type (Single Call or Singleton).
        /// </summary>
        /// <param name="type">The type of the object we're registering</param>
        /// <param name="objectUri">The new URI of the object we're registering</param>
        /// <param name="mode">WellKnownObjectMode</param>
        public virtual void RemotingConfigurationRegisterWellKnownServiceType(Type type, String objectUri, WellKnownObjectMode mode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the Notifier object (usually a COM proxy to a remoted singleton object)
        /// </summary>
        public virtual INotifyGui GetNotifyGui()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - wrapper for <see cref="System.DateTime.Ticks">DateTime.Ticks</see>
        /// </summary>
        public virtual Int64 GetTicks()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - returns a true if current logged user is a local user.
        /// </summary>
        public virtual Boolean IsLocalUser()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns <c>WindowsIdentity::GetCurrent().Name</c>
        /// </summary>
        public virtual String GetUserName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns a <see cref="Ralsalia.Common.SerializedObjects.UserProfile"/> object which contains proxy management configuration.
        /// </summary>
        /// <remarks>in line with <see cref="T.GetUserName"/>.</remarks>
        public virtual UserProfile GetUserProfile()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - used to reset the software update service polling.
        /// </summary>
        public virtual void ServiceIsAlive()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - gui object that allows to select a version to restore
        /// </summary>
        /// <param name="path">The path of the requested file. This can be NULL in case the restore file was initiated by a SendTo</param>
        /// <param name="isFile">Is the asked for object a file or a directory</param>
        /// <param name="logic">The restore logic attached to the GUI</param>
        public virtual ISingleFileRestoreGui CreateSingleFileRestoreGui(string path, Boolean isFile, ISingleFileRestoreLogic logic)
        {
            // path may be null when the restore did not start from a known path, so
            // implementations must accept null.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create the logic behind the single file restore GUI.
        /// </summary>
        public virtual ISingleFileRestoreLogic CreateSingleFileRestoreLogic(string path, Boolean isFile, IParentForm parent, ArchiveItem item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Factory for the RecycleBin GUI object
        /// </summary>
        public virtual IRecycleBinGui CreateRecycleBinGui(IRecycleBinLogic logic)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Factory for TimeMachine proxy object
        /// </summary>
        public virtual ITimeMachineProxy CreateTimeMachine(ITimeMachineCallback callback)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Factory for ITeller proxy object
        /// </summary>
        public virtual ITeller CreateTeller()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Factory for a ITeller Logic
        /// </summary>
        public virtual ITellerLogic GetTellerLogic()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Factory for the RecycleBin logic
        /// </summary>
        public virtual IRecycleBinLogic GetRecycleBinLogic()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - file mover
        /// </summary>
        public virtual void MoveFile(string source, string target)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Try to grab the file restore locking event
        /// </summary>
        public virtual bool GrabFileRestoreLock()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Release the file restore locking event
        /// </summary>
        public virtual void ReleaseFileRestoreLock()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Obtain the boot nag GUI object
        /// </summary>
        public virtual IBootNagGui GetBootNagGui()
        {
            throw new NotImplementedException();
        }       

        /// <summary>
        /// In derived classes - announce the reboot
        /// </summary>
        public virtual void AnnounceReboot(RebootRequestType requestType, bool showTimeout, out bool cancelled)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - cancel reboot announcement
        /// </summary>
        public virtual void CancelRebootAnnouncement()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - set up a Win API timer (to be used on the GUI loop)
        /// </summary>
        public virtual System.Windows.Forms.Timer SetWindowsTimer(Int32 interval, Action<Object, EventArgs> action)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - cancel the Win API timer (to be used on the GUI loop)
        /// </summary>
        public virtual void CancelWindowsTimer(System.Windows.Forms.Timer timer)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns true if the startup mutex is already taken
        /// </summary>
        public virtual Boolean IsSecondTimeAround()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - kill and restart this process.
        /// </summary>
        public virtual void RestartMyself()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - open a registry subkey.
        /// </summary>
        public virtual IRegistryKey OpenSubKey(Microsoft.Win32.RegistryKey root, String path, Boolean writable)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - a simple wrapper used to wrap an object with an interface in order to call an object method without
        /// being a friend.
        /// </summary>
        public virtual void Call<T>(Action<T> action, T param)
        {
            // The method's type parameter is also named T, so inside this method T means the
            // parameter type and not the world class.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - <see cref="System.IO.File.Exists">File.Exists</see> but enters the native call into Win 64 to Win 32
        /// compatability (wow64).
        /// </summary>
        public virtual Boolean FileExists(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the short culture name.
        /// </summary>
        public virtual String CurrentUICultureName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - adjust the Shutdown token privileges of the ignition process to always allow shutdown.
        /// </summary>
        public virtual void SetAlwaysAllowShutdown()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Does the current process hold the <see cref="Ralsalia.Common.Win32Consts.SE_SHUTDOWN_NAME">shutdown privilege</see> in 
        /// always-allow mode?
        /// </summary>
        public virtual Boolean AlwaysAllowShutdown()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - display the boot block asynchronously
        /// </summary>
        public virtual void DisplayBootBlock()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - hide the boot block
        /// </summary>
        public virtual void HideBootBlock()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - adjust the shutdown privileges of the process token
        /// </summary>
        public virtual void AdjustShutdownPrivileges()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the current logged on user SID
        /// </summary>
        public virtual String GetCurrentUserSid()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return a saved shell library. Such as: documents, music, video etc.
        /// </summary>
        public virtual ShellLibrary GetShellLibrary(KnownShellFolder shellLibrary)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Set default / brand wallpaper path.
        /// </summary>
        public virtual void SetWallpaper(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns the temporary streaming xml file name.
        /// </summary>
        public virtual String CreateStreamingMessage()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns the branded product name (from the privileged manifest cache)
        /// </summary>
        public virtual String GetBrandedProductName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns StringFileInfo->FileDescription of the executable.
        /// </summary>
        public virtual String GetExecutableDescription(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns an localized shell name.
        /// </summary>
        public virtual String GetLocalizedShellName(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Transform the XML schema document <paramref name="xsltDoc"/> in relation to the input XML provided by <paramref name="inputXml"/>.
        /// The output XML is written to the path <paramref name="outputFilePath"/>.
        /// </summary>
        public virtual void XsltTransformXml(XmlReader xsltDoc, XmlReader inputXml, String outputFilePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create an XmlReader object that engulfs an in-memory XML string.
        /// </summary>
        public virtual XmlReader CreateXmlReaderFromString(String input)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - a wrapper for the <see cref="System.Xml.Serialization.XmlSerializer"/> object.
        /// </summary>
        public virtual String XmlSerializeObjectToString(Object obj)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - generate HTML from base64 string constants. Used for privileged messaging.
        /// </summary>
        /// <param name="outPath">Where do you want to write the output HTML document?</param>
        /// <param name="window">object that holds both base64 strings.</param>
        public virtual void GenerateStreamingMessageWindowHtml(string outPath, HtmlMessageWindow window)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - generate an HTML wallpaper which contains a big message in the middle of the screen.
        /// </summary>
        /// <param name="wallpaperPath">Where to write the HTML document</param>
        /// <param name="text">Message body to fill the document with. XML encode it.</param>
        public virtual void GenerateTempUserWallpaper(string wallpaperPath, string text)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - exit this apllication. e.g.,
        /// <c>Application.Exit()</c>
        /// </summary>
        public virtual void ExitApplication()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the policy previously downloaded by the agent. This function also applies any local merges setup by the customer.
        /// </summary>
        public virtual IPolicyContainer GetPolicyContainer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - on most standard shells, mimic right click / "Open with" or double-clicking to open a shell association from explorer.
        /// </summary>
        public virtual void ShellExecuteWithProgId(String filePath, String progId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the special folder path using the known folder id
        /// </summary>
        public virtual String GetKnownFolderForCurrentUser(Guid knownFolderId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - proxy to the <b>SHGetKnownFolderPath</b> function.
        /// </summary>
        public virtual Int32 SHGetKnownFolderPath(Guid rfid, UInt32 dwFlags, IntPtr hToken, out String pszPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - refresh the explorer view.
        /// </summary>
        public virtual void RefreshExplorer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - try to open a LKM volatile configuration subkey for reading.
        /// </summary>
        public virtual IRegistryKey OpenVolatileConfigurationSubKey()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get a DWORD value from the volatile configuration
        /// </summary>
        public virtual Boolean GetVolatileConfigurationBool(string key, bool defaultValue)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get an instance of the <see cref="IDesktopWallpaperApi"/> interface (a proxy to a COM object).
        /// </summary>
        public virtual IDesktopWallpaperApi GetDesktopWallpaperApi()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the wallpaper configuration from current user registry configuration.
        /// </summary>
        public virtual String[] GetCurrentWallpaperPaths()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get a NativeFileOpener object
        /// </summary>
        public virtual INativeFileOpener GetNativeFileOpener()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a NativeFileOpener object for signatures
        /// </summary>
        public virtual INativeFileOpener CreateNativeFileOpenerForSignatures()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a VSS file system object.
        /// </summary>
        public virtual IVssFileSystem CreateVssFileSystem()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a VSS file system object using <paramref name="nativeFileOpener"/>.
        /// </summary>
        public virtual IVssFileSystem CreateVssFileSystem(INativeFileOpener nativeFileOpener)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Like CreateVssFileSystem, but built from localManifest, so an implementation needs that
        /// manifest to be non-null.
        /// </summary>
        public virtual IVssFileSystem CreateNoJunctionVssFileSystem(IStreamingManifest localManifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create <see cref="Ralsalia.Desktop.Service.SkeletonFileCreatorImpl"/>.
        /// </summary>
        public virtual ISkeletonFileCreator CreateSkeletonFileCreator(IPathTranslator pathTranslator, ThrottlingOptions throttling, FileSystemId id, Boolean setInPlaceMeta, Boolean shouldDisseminate, IManifest manifest, SecurityIdentifier futureMachineSid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Overload without the shouldDisseminate flag that takes a prefetch manifest. It throws in
        /// the base world like every other member.
        /// </summary>
        public virtual ISkeletonFileCreator CreateSkeletonFileCreator(IPathTranslator pathTranslator, ThrottlingOptions throttling, FileSystemId id, Boolean setInPlaceMeta, IManifest prefetchManifest, SecurityIdentifier futureMachineSid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Common.FileSystem.StreamingFileCreator"/>, for download image operations
        /// </summary>
        public virtual IFileCreator CreateStreamingFileCreator(ThrottlingOptions throttling, IManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - should the file of <paramref name="node"/> be encrypted (analysis is based on the desktop policy and image information).
        /// </summary>
        public virtual Boolean ShouldEncryptFile(ManifestNode node)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns an implementation of <see cref="IWin32Api"/>.
        /// </summary>
        public virtual IWin32Api GetWin32Api()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns an implementation of <see cref="IWin32FileSystem"/>.
        /// </summary>
        public virtual IWin32FileSystem GetWin32FileSystem()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns an implementation of <see cref="IWin32Registry"/>.
        /// </summary>
        public virtual IWin32Registry GetWin32Registry()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns a volatile configuration manager
        /// </summary>
        public virtual IVolatileConfiguration GetVolatileConfiguration()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - returns a volatile configuration manager
        /// </summary>
        public virtual IVolatileConfiguration CreateVolatileConfiguration(string prefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create an action queue
        /// </summary>
        public virtual ISafeQueue<Action> CreateActionQueue()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create an object queue
        /// </summary>
        public virtual ISafeQueue<object> CreateObjectQueue()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create an queue thread
        /// </summary>
        public virtual IQueueThread CreateQueueThread()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - serialize an object
        /// </summary>
        public virtual void XmlSerializeObject<K>(K obj, string filePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - deserialize a file
        /// </summary>
        public virtual K XmlDeserializeObject<K>(string filePath)
        {
            throw new NotImplementedException();
        }


        /// <summary>                
        /// In derived classes - Sieve the directory and change the directory structure to match the sieve b4 shipping to the real manifest.
        /// </summary>
        public virtual void MoldDirectory(ISieve sieve, IManifest manifest, String path, EntryContainer entry, IFileAccessAuditor fileAccessAuditor, IProgressToken progress)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Populate signatures custom implementation for <see cref="Ralsalia.Desktop.UpgradeService.DesktopUpgrade"/>
        /// </summary>
        public virtual IStreamingManifest PopulateSignatures(IStreamingManifest manifest, IHardLinkSteward hardLinkSteward, IProgressToken progress)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Populate hard links from the <see cref="Ralsalia.Common.FileSystem.HardLink"/> object.
        /// </summary>
        public virtual IStreamingManifest PopulateHardLinks(IManifest manifest, IHardLinkSteward hardLinkSteward, IProgressToken progress)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Complete matching nodes in the manifests (note that <b>target</b> shadows <b>source</b>).
        /// </summary>
        public virtual void CompleteMatchingEntries(IStreamingManifest target, IStreamingManifest source)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - complete missing manifest entries in one with "NOP" entries (see <see cref="ManifestEntry.IsNop"/>).
        /// </summary>
        public virtual IStreamingManifest CompleteNopEntries(IStreamingManifest target, IStreamingManifest source)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates a proxy to an object of <see cref="Ralsalia.Desktop.Service.ServiceController"/>
        /// </summary>
        /// <param name="serviceName">Service name to attach the controller to.</param>
        public virtual IServiceController CreateServiceController(string serviceName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates a proxy to an object of <see cref="Ralsalia.Agent.IAgent"/>
        /// </summary>
        /// <param name="workDirPath">The work directory where the agent will generate its files</param>
        /// <param name="rebuildLocalCacheHandler">The method will be executed when the Container class requests the agent to rebuild the local cache data</param>
        public virtual IAgent CreateAgent(string workDirPath, Action<Object, EventArgs> rebuildLocalCacheHandler)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - [unsafe] get desktop service agent
        /// </summary>
        public virtual IAgent UnsafeGetAgent()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - [safe] get desktop service agent
        /// </summary>
        public virtual IAgent GetAgent()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - [unsafe] get desktop service <see cref="Ralsalia.Desktop.Notification.INotifier"/> object
        /// </summary>
        public virtual INotifier GetSafeNotifier()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - [safe] get desktop service <see cref="Ralsalia.Desktop.Notification.INotifier"/> object
        /// </summary>
        public virtual INotifier GetNotifier()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get a proxy to the single <see cref="Ralsalia.Desktop.Service.VssSnapshotImpl"/> object
        /// </summary>
        public virtual IVssSnapshot GetVssSnapshot()
        {
            throw new NotImplementedException();     
        }

        /// <summary>
        /// In derived classes - request the <see cref="Ralsalia.Desktop.Service.VssSnapshotImpl"/> object to take a snapshot from the system
        /// </summary>
        /// <param name="volumes">If set to null, taking snapshots for all known volumes, otherwise - just takes those volumes</param>
        public virtual void TakeVssSnapshot(VSS_VOLUME[] volumes, Boolean forceSystemProvider, Boolean persistent, out String snapshotSetId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - request the <see cref="Ralsalia.Desktop.Service.VssSnapshotImpl"/> object to release a persistent snapshot
        /// </summary>
        public virtual void ReleasePersistentVssSnapshot(String snapshotSetId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an <see cref="IFileStream"/> for regular file types (throttled)
        /// </summary>
        public virtual IFileStream CreateThrottledFileStream(String path, SafeFileHandle handle, FileAccess access)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an <see cref="IFileStream"/> for regular file types (non throttled)
        /// </summary>
        public virtual IFileStream CreateNonThrottledFileStream(String path, SafeFileHandle handle, FileAccess access)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - Wraps the COM CSIDL special folder path.
        /// </summary>
        public virtual String GetSpecialFolderAsDefaultUser(int nFolder)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wrapper for <see cref="System.IO.Path"/><code>.GetTempPath</code>
        /// </summary>
        public virtual String GetSystemTempPath()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - An iterable on the given directory path. Implements IEnumerable
        /// </summary>
        public virtual IEnumerable<Win32Defs.FileSystemEntryInfo> GetDirectoryEnumerable(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - An iterable on the given directory path that returns only those entries with a specific suffix
        /// </summary>
        public virtual IEnumerable<Win32Defs.FileSystemEntryInfo> GetDirectoryEnumerable(String path, String suffix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - recursively clone a directory
        /// </summary>
        public virtual void CloneDirectoryRecursively(String sourcePath, String destPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - sieve a machine area
        /// </summary>
        /// <seealso cref="Ralsalia.Common.DesktopUtils.MachineSieveType"/>
        public virtual ISieve CreateMachineAreaSieve(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="System.Management.ManagementScope"/> object.
        /// </summary>
        public virtual ManagementScope CreateManagementScope()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Execute a WMI explicit scope query with no options (use reference)
        /// </summary>
        public virtual ICollection<IWMIObject> ExecuteWMIQuery(ManagementScope scope, String query)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - persue a certain property issuing a WMI command
        /// </summary>
        public virtual List<SingleCharacteristic> GetWMIProperty(ManagementScope scope, string property, string[] fields, string whereClause)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create a <see cref="System.Management.ManagementScope"/> object.
        /// </summary>
        public virtual ManagementScope CreateManagementScope(string scopeName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return signature fields of file data and size (max 63 bit). Signatures are made using MD5 + MD4 hashes.
        /// </summary>
        public virtual FileDataInfo CalculateDataSignatureAndSize(IFileOpener opener, string filename)
        {
            // The data size must fit in 63 bits, which is the non-negative range of a long.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return full meta signature for <paramref name="filename"/>. The signature includes FILE_ATTRIBUTE_DIRECTORY 
        /// and FILE_ATTRIBUTE_REPARSE_POINT attribute flags. This is NOT the same exact call as <see cref="CalculateSignature(Ralsalia.Common.FileSystem.MetaData)"/>, 
        /// which doesn't have those attributes available in the <see cref="Ralsalia.Common.FileSystem.MetaData.Attributes"/> field.
        /// </summary>
        public virtual Signature CalculateMetaSignature(IFileOpener opener, string filename)
        {
            // This signature covers the directory and reparse-point attribute flags.
            // CalculateSignature(MetaData) cannot see those flags, so the two results can differ
            // for the same file.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Calculate a MetaSignature on the partial meta data we can collect on a file (and directory).
        /// </summary>
        public virtual Signature CalculateSignature(MetaData metaData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - calculate data signature based on a stream and the length.
        /// Signatures are made using MD5 + MD4 hashes.
        /// </summary>
        public virtual Signature CalculateSignature(IFileStream stream, long length)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return signature fields of file data and size (max 63 bit). Signatures are made using MD5 + MD4 hashes.
        /// </summary>
        public virtual Signature CalculateSignatureNoCache(IFileOpener opener, string filename)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - for each node in bare manifest (or streaming), run the predicate. The surviving are kept in <b>top down</b> order.
        /// </summary>
        public virtual IManifest PruneFromManifest(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate)
        {
            // Surviving nodes must stay in top-down order, so each parent comes before its
            // children.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - for each node in a streaming manifest, run the predicate against it. If surviving, add to returned streaming manifest.
        /// </summary>
        public virtual IStreamingManifest PruneFromManifestStreaming(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - selects the local files that should be prefetched. The function returns a manifest that
        /// only contains the files to prefetch.
        /// </summary>
        public virtual IStreamingManifest SelectPrefetch(IStreamingManifest manifest, IMacroExpander macroExpander, IHardLinkSteward newGroupsSteward)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Calculate a differnece in signatures between two manifest objects
        /// </summary>
        public virtual IStreamingManifest DeltaManifest(IStreamingManifest newer, IStreamingManifest older)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This function copies the CVD manifest with the PVD record and marks all images with their layer numbers.
        /// </summary>
        public virtual IStreamingManifest MarkManifestImages(IStreamingManifest cvdManifest, PvdInfo pvdInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - delta on the Bi
        /// </summary>
        /// <param name="machine">this contains the machine only (no Bi) entries</param>
        /// <param name="bi">this contains the BI in the master manifest</param>
        /// <param name="biGuid">the guid of the Bi - this makes sure we won't smash any machine only entry</param>
        public virtual IStreamingManifest MarkManifestBi(IStreamingManifest machine, IStreamingManifest bi, int biGuid, Boolean resetMachineOnlyEntries)
        {
            // biGuid marks the entries that belong to the Bi, so machine-only entries are not
            // overwritten.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Return the upload manifest calculated by a local manifest and the sent manifest.
        /// </summary>
        /// <seealso cref="Ralsalia.Common.FileSystem.HardLink"/>
        public virtual IStreamingManifest DeltaForUploadManifest(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - similar to <see cref="DeltaForUploadManifest"/>, for download.
        /// </summary>
        /// <seealso cref="Ralsalia.Common.FileSystem.HardLink"/>
        public virtual IStreamingManifest DeltaForDownloadManifest(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the type of root drive specified in <paramref name="path"/>.
        /// Can be used to determine if a volume is network type <see cref="System.IO.DriveType.Network"/>.
        /// </summary>
        public virtual DriveType GetDriveType(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create the pipe from user space to kernel space and return the handle.
        /// </summary>
        public virtual IHintPipe CreateHintPipe()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - wrapper to SteadyState object.
        /// </summary>
        public virtual ISteadyState CreateSteadyState()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - fetch the ACTUAL manifest derived from the user's files on the machine
        /// </summary>
        public virtual IStenographer GetStenographer()
        {
            throw new NotImplementedException();
        }

        // engine
        /// <summary>
        /// In derived classes - creates a new instance of <see cref="Ralsalia.Desktop.Service.Pipeline.ModificationMailbox"/>
        /// </summary>
        public virtual IModificationMailbox CreateModificationMailbox()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - gets the singleton object of <see cref="Ralsalia.Desktop.Service.Pipeline.ModificationMailbox"/>
        /// </summary>
        public virtual IModificationMailbox GetModificationMailbox()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an object that can be used to lock <paramref name="obj"/> with.
        /// </summary>
        public virtual ISynchronizer CreateSynchronizer(Object obj)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Translate the <paramref name="hintPath"/> to a real local path.
        /// </summary>
        public virtual String TranslateHint(String hintPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - translate a win32 path to its DOS representation.
        /// </summary>
        public virtual String GetDosPath(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Returns the same result as <see cref="System.IO.Directory.GetLogicalDrives"/>.
        /// </summary>
        public virtual String[] GetLogicalDrives()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - Returns additional information about the array returned by <see cref="GetLogicalDrives"/>.
        /// See the <see cref="Ralsalia.Desktop.Common.IDriveInfo"/> for additional details.
        /// </summary>
        public virtual IDriveInfo[] GetLogicalDriveInfo()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Collect HW devices.
        /// </summary>
        public virtual HWDevice[] GetHWDevices()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Get the machine SID.
        /// </summary>
        public virtual SecurityIdentifier GetMachineSid()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Creates the proxy to the implementation object. Sets a loaded hive path.
        /// </summary>
        public virtual ILoadedHive CreateLoadedHive(String key, String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Creates an empty registry hive file using NtLoadKey and saves to a file
        /// </summary>
        public virtual void CreateEmptyRegistryHive(String filePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create an event object
        /// </summary>
        public virtual IAutoResetEvent CreateEvent()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - write a manifest to <paramref name="path"/>.
        /// </summary>
        public virtual void WriteManifest(IManifest manifest, string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - write a streaming manifest to <paramref name="path"/>.
        /// </summary>
        public virtual void WriteStreamingManifest(IStreamingManifest manifest, string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Returns a merger between manifest and delta.
        /// </summary>
        public virtual IManifest SumManifest(IStreamingManifest manifest, IStreamingManifest delta)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Returns a merger between manifest and delta.
        /// </summary>
        public virtual IStreamingManifest SumManifestStreaming(IStreamingManifest manifest, IStreamingManifest delta)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - conditionally copy nodes from <paramref name="copySource"/>, using <paramref name="predicate"/>.
        /// </summary>
        public virtual IStreamingManifest ConditionalCopyNodes(IStreamingManifest manifest, IStreamingManifest copySource, ManifestOperations.NodeTestPredicate predicate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Convert a streaming manifest to an array based manifest
        /// </summary>
        public virtual IManifest ConvertManifest(IStreamingManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - convert a serialized manifest to an implementation of <see cref="IManifest"/>.
        /// </summary>
        public virtual IManifest ReadManifest(String name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Read a manifest file, up converting to latest version of the helper object if needed.
        /// </summary>
        public virtual IStreamingManifest ReadStreamingManifestAndUpgradeIfNeeded(String name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Returns an object that can initiate reboots.
        /// </summary>
        public virtual IWindowsRestarter GetWindowsRestarter()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - deserialize an object from a string
        /// </summary>
        public virtual K XmlDeserializeObjectFromString<K>(string str)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes creates an instance of the bee keeper
        /// </summary>
        public virtual IBeeKeeper CreateBeeKeeper()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create a user profile manager
        /// </summary>
        public virtual IUserProfileLore CreateUserProfileLore(UserProfileLoreType loreType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - A "transacted" recursive directory delete. If the recursive delete fails - the <paramref>fullPath</paramref> stays intact.
        /// </summary>
        /// <param name="fullPath">fullpath may contain preceding (??\) chars</param>
        public virtual void RecursiveDirectoryDelete(String fullPath)
        {
            // Either the whole tree is deleted or fullPath is left intact. fullPath may start with
            // a native path prefix.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - wrapper function to <see cref="DateTime.UtcNow"/>
        /// </summary>
        public virtual DateTime UtcNow()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - wrapper function to <see cref="System.Random.Next()"/>
        /// </summary>
        public virtual int Random()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - wrapper function to <see cref="System.Threading.Thread.Sleep(int)"/>
        /// </summary>
        public virtual void Sleep(int interval)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a sieve on a machine area by image.
        /// </summary>
        public virtual ISieve CreateSieve(ImageArea imageArea, IMacroExpander macroExpander)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - combine some sieves
        /// </summary>
        public virtual ISieve CombineSieves(ISieve[] sieves)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - intersect some sieves
        /// </summary>
        public virtual ISieve IntersectSieves(ISieve[] sieves)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - combine to image area containers together (combine allows/disallows, include/exclude arrays).
        /// </summary>
        public virtual ImageArea CombineImageAreas(ImageArea x, ImageArea y)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - factory to create the Mini filter pipe object (CreateMiniFilterPipe invokes COM)
        /// </summary>
        public virtual IMiniFilterPipe CreateMiniFilterPipe(string portName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - factory to create the stream local request worker object
        /// </summary>
        public virtual IStreamRequestWorker CreateStreamRequestWorker()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton stream request worker object
        /// </summary>
        public virtual IStreamRequestWorker GetStreamRequestWorker()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - factory to create the streamer pipe object (CreateStreamRequestPipe invokes COM)
        /// </summary>
        public virtual IStreamRequestPipe CreateStreamRequestPipe()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - manifest iterator
        /// </summary>
        public virtual void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - manifest iterator returning a manifest (modifed)
        /// </summary>
        public virtual IStreamingManifest ModifyManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - manifest iterator with two actions, pre (before iterator digs in) and post (after iterator is done with a node).
        /// Enumeration direction: directory -> node -> node -> ... -> directory ...
        /// </summary>
        public virtual void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> preAction, Action<ManifestNode> postAction)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a stenographer
        /// </summary>
        public virtual IStenographer CreateStenographer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates a background worker thread
        /// </summary>
        public virtual IWorkerThread CreateWorkerThread(Action action, int interval)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - merge a <see cref="Ralsalia.Desktop.Service.NopHive"/> into a <see cref="Ralsalia.Desktop.Service.SmartHive"/> using smart rules (e.g., eliminate addition).
        /// </summary>
        public virtual void MergeRegistry(INativeKey patch, INativeKey source, IHiveSieve hiveSieve, String fullPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - cocato the selected local file system roots into registry hive files.
        /// </summary>
        public virtual void CloneCocatoAdditionalRegistry(String outputDirectory, String outputHiveFilePrefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="Ralsalia.Desktop.Service.NativeKeyWrapper"/> object
        /// </summary>
        public virtual INativeKey CreateNativeKey(IntPtr key, String keyPath, Win32Defs.RegSAM desiredAccess)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="Ralsalia.Desktop.Service.NativeKeyWrapper"/> object
        /// </summary>
        public virtual INativeKey CreateNativeKey(IntPtr key, String keyPath, String className, Win32Defs.RegSAM desiredAccess)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="Ralsalia.Desktop.Service.HiveReviver"/> object
        /// </summary>
        public virtual IHiveReviver CreateHiveReviver()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the necromancer object
        /// </summary>
        public virtual INecromancer CreateNecromancer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the container characteristics fetcher object
        /// </summary>
        public virtual IContainerCharacteristicsFetcher CreateContainerCharacteristicsFetcher()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get an instance of the <see cref="Ralsalia.Desktop.Common.IWin32Security"/> interface.
        /// </summary>
        public virtual IWin32Security GetWin32Security()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a hint handler
        /// </summary>
        public virtual IHintHandler CreateHintHandler(ISieve sieve, IManifest last, IManifest result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - mold hint files to upload to the server
        /// </summary>
        public virtual IManifest MoldHints(ISieve sieve, IManifest last, ICollection<String> hints, ICollection<String> renames, out String[] renameDirectories)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Desktop.Service.NotifierThread"/> object
        /// </summary>
        public virtual INotifierThread CreateNotifierThread()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Desktop.Service.StagingDownloadArea"/> object
        /// </summary>
        public virtual IStagingDownloadArea CreateStagingDownloadArea(ISkeletonFileCreator fileCreator, Boolean shouldDisseminate, IManifest prefetchManifest, IManifest streamingManifest, ICertificateStore certificateStore)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Desktop.Service.StagingDownloadArea"/> object
        /// </summary>
        public virtual IStagingDownloadArea CreateStagingDownloadArea(ISkeletonFileCreator fileCreator, Boolean shouldDisseminate, ImageInfo imageInfo, IManifest prefetchManifest, IManifest streamingManifest, ICertificateStore certificateStore)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Common.FileSystem.StreamingStagingArea"/>
        /// </summary>
        public virtual IStagingArea CreateStreamingDownloadArea(Boolean targetInStaging)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the desktop service proxy to the desktop service singleton object.
        /// </summary>
        public virtual IDesktopService GetDesktopService()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="Ralsalia.Desktop.Service.UploadManifestMoldImpl"/> object
        /// </summary>
        public virtual IUploadManifestMolder CreateUploadManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton instance of the upload manifest molder
        /// </summary>
        public virtual IUploadManifestMolder GetUploadManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="Ralsalia.Desktop.Service.RestoreManifestMolderImpl"/> object
        /// </summary>
        public virtual IRestoreManifestMolder CreateRestoreManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton instance of the restore manifest molder
        /// </summary>
        public virtual IRestoreManifestMolder GetRestoreManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="Ralsalia.Desktop.Service.DownloadImageManifestMoldImpl"/> object
        /// </summary>
        public virtual IDownloadImageManifestMolder CreateDownloadImageManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton instance of the download image manifest molder
        /// </summary>
        public virtual IDownloadImageManifestMolder GetDownloadImageManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a migration manifest molder
        /// </summary>
        public virtual IMigrationManifestMolder CreateMigrationManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton instance of the migration manifest molder
        /// </summary>
        public virtual IMigrationManifestMolder GetMigrationManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton instance of the driver library manifest molder
        /// </summary>
        public virtual IDriverLibraryManifestMolder GetDriverLibraryManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Desktop.Service.DriverLibraryManifestMoldImpl"/> object
        /// </summary>
        public virtual IDriverLibraryManifestMolder CreateDriverLibraryManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Desktop.Service.LocalManifestMolderImpl"/> object
        /// </summary>
        public virtual ILocalManifestMolder CreateLocalManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton instance of the local manifest molder
        /// </summary>
        public virtual ILocalManifestMolder GetLocalManifestMolder()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create and return the manifest catalog object
        /// </summary>
        public virtual IManifestCatalog CreateManifestCatalog()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Get the singleton instance of the local manifest catalog object
        /// </summary>
        public virtual IManifestCatalog GetManifestCatalog()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Singleton offline file map
        /// </summary>
        public virtual IOfflineFileMap GetOfflineFileMap()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Ralsalia.Desktop.Service.ManualProgressTokenImpl"/> object
        /// </summary>
        public virtual IProgressToken CreateManualProgressToken()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Collect the number of occupied bytes on a specific drive letter
        /// </summary>
        public virtual long GetDriveUsedBytes(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Collect the number of bytes left available even for the OS on a specific drive letter
        /// </summary>
        public virtual long GetDriveFreeBytes(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Try to ensure enough free space available on drive <paramref name="driveLetter"/>
        /// </summary>
        public virtual bool HaveEnoughDiskSpace(char driveLetter, long requiredSize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a macro expander
        /// </summary>
        public virtual IMacroExpander CreateMacroExpander()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create the logic of a <see cref="IMacroExpander"/>.
        /// </summary>
        public virtual IMacroExpander CreateMacroExpanderLogic(List<Ralsalia.Common.SerializedObjects.MacroExpansion> macroDictionary)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a hint bank object
        /// </summary>
        public virtual IHintBank CreateHintBank()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - read all hints from a flat hint file into memory
        /// </summary>
        public virtual HashSet<string> ReadAllFlatHintFile(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - open (non-guarded) hint file
        /// </summary>
        public virtual IFlatHintFile OpenFlatHintFile(string path)
        {
            throw new NotImplementedException();
        }
       
        /// <summary>
        /// In derived classes - open hint file
        /// </summary>
        public virtual IHintFile OpenHintFile(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - subtract registry new and old
        /// </summary>
        public virtual void SubtractRegistry(
            string keyPath,
            INativeKey key,
            INativeKey oldKey,
            HiveDeleteList deleteList,
            IHiveSieve sieve)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - subtract registry new and old
        /// </summary>
        public virtual HiveDeleteList SubtractRegistry(
            INativeKey newKey,
            INativeKey oldKey,
            IHiveSieve sieve)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - subtract two hives in-place
        /// </summary>
        public virtual bool SubtractRegistryInPlace(
            string keyPath,
            INativeKey newKey,
            INativeKey oldKey,
            IHiveSieve sieve)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Factory to create stream readers
        /// </summary>
        public virtual IStreamReader CreateStreamReader(string path, Encoding encoding)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Factory to create stream writers
        /// </summary>
        public virtual IStreamWriter CreateStreamWriter(string path, bool toAppend, Encoding encoding)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create binary book writer and reader
        /// </summary>
        public virtual IBinaryStreamWriter CreateBinaryStreamWriter(string path, bool toAppend)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create binary book writer and reader
        /// </summary>
        public virtual IBinaryStreamWriter CreateBinaryStreamWriter(SafeFileHandle handle)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create binary book writer and reader
        /// </summary>
        public virtual IBinaryStreamReader CreateBinaryStreamReader(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create binary book writer and reader
        /// </summary>
        public virtual IBinaryStreamReader CreateBinaryStreamReader(byte[] buffer, int offset, int size)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a Win32 registry stream for read only (buffered)
        /// </summary>
        public virtual IBinaryStreamReader CreateBufferedBinaryStreamReader(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - a factory for the <see cref="Ralsalia.Desktop.Service.NativeKeyWrapper"/> object
        /// </summary>
        public virtual INativeKey OpenNativeKey(IntPtr key, string path, Ralsalia.Desktop.Common.Win32Defs.RegSAM desiredAccess)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - prune the hive, removing the leaves leading to keys in the <paramref name="deleteList"/>.
        /// </summary>
        public virtual void PruneRegistry(string baseKey, HiveDeleteList deleteList)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a local store that uses indexer (the "idx" files in the agent deployment folder).
        /// </summary>
        public virtual ILocalStore CreateIndexedLocalStore(IFileOpener fileOpener, IStreamingManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an empty local store
        /// </summary>
        public virtual ILocalStore CreateEmptyLocalStore()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Service.PivotDrafter"/> object
        /// </summary>
        public virtual IPivotDrafter CreatePivotDrafter()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="PreCommitReplacerImpl"/>.
        /// </summary>
        public virtual IPreCommitReplacer CreatePreCommitReplacer(IPivotDrafter innerPivotDrafter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton event logger object
        /// </summary>
        public virtual IEventLogger GetEventLogger()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton local event logger object
        /// </summary>
        public virtual IEventLogger GetLocalEventLogger()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classees - exit the application process in a non controlled manner
        /// </summary>
        public virtual void MalfunctionExit(string reason)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - exit the application process in a controlled manner
        /// </summary>
        public virtual void EnvironmentExit(int exitCode = 1)
        {
            // The default exitCode of 1 is bound at the call site from the declared type. A caller
            // using a T reference gets 1 even if an override declares a different default.
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - retrieve last win32 error with <see cref="System.Runtime.InteropServices.Marshal.GetLastWin32Error"/>.
        /// </summary>
        public virtual int GetLastWin32Error()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - retrieve ticks elapsed since system boot in ms (GetTickCount)
        /// </summary>
        public virtual int GetTickCount()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Service.Gofer"/> object
        /// </summary>
        public virtual IGofer CreateGofer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an <see cref="ISubsetPredicate"/> object
        /// </summary>
        public virtual ISubsetPredicate CreateSubsetPredicate(IStreamingManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an <see cref="ISievePredicate"/>
        /// </summary>
        public virtual ISievePredicate CreateSievePredicate(IMacroExpander macroExpander, MachineSieveType sieveType, DesktopPolicy policy)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an <see cref="ISievePredicate"/>
        /// </summary>
        public virtual ISievePredicate CreateSievePredicate(IMacroExpander expander, ImageArea imageArea)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a sieve predicate that wraps an <see cref="ISieve"/>
        /// </summary>
        public virtual ISievePredicate CreateSievePredicate(ISieve sieve)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="Ralsalia.Desktop.Service.HivePredicate"/> object
        /// </summary>
        public virtual IHivePredicate CreateHivePredicate()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a volume sieve predicate (volumes we want to touch)
        /// </summary>
        public virtual IVolumeSievePredicate CreateVolumeSievePredicate(IStreamingManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - implementation of the equiv class + knapsack problem solution
        /// </summary>
        public virtual Dictionary<ImageInfo, IStreamingManifest> SutureAndBoost(
            Dictionary<ImageInfo, IStreamingManifest> input,
            IStreamingManifest totalPrefetch)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Commit node, used for non-streaming new files.
        /// </summary>
        public virtual void DeliverOfflineFile(ManifestNode node, bool targetInStaging)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the container
        /// </summary>
        public virtual IContainer CreateContainer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get a proxy to the container singleton
        /// </summary>
        public virtual IContainer GetContainer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the container singleton
        /// </summary>
        public virtual IContainer UnsafeGetContainer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Take a minidump of the process.
        /// </summary>
        public virtual void TakeMiniDump()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Fire a custom action in a transaction
        /// </summary>
        public virtual void Call(Action action)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - start a service
        /// </summary>
        public virtual void StartService(string serviceName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - stop a service
        /// </summary>
        public virtual void StopService(string serviceName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - query a windows service StartupType value
        /// </summary>
        public virtual uint ServiceStartupType(string serviceName)
        {
            throw new NotImplementedException();
        }
      
        /// <summary>
        /// In derived classes - get an injector object
        /// </summary>
        public virtual IInjector GetInjector()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - internal call to a dynamic library
        /// </summary>
        public virtual void DynamicCall(string assemblyName, string className, string methodName, object[] parameters)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - check to see if the dynamic library has a method
        /// </summary>
        public virtual bool HasMethod(string assemblyName, string className, string methodName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes -  get the singleton throttler
        /// </summary>
        public virtual IThrottler GetThrottler()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes -  create a throttler
        /// </summary>
        public virtual IThrottler CreateThrottler()
        {
            throw new NotImplementedException();
        }

       
        /// <summary>
        /// In derived classes - wrapper for GetLastInputTickCount
        /// </summary>
        public virtual int GetLastInputTickCount()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - explicitly assign process priority, or the *desired* (configured) priority
        /// </summary>
        public virtual void SetProcessPriorityClass(ProcessPriorityClass priorityClass)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - is the <paramref name="sid"/> one of the local machine SIDs?
        /// </summary>
        public virtual bool IsLocalSid(string sid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - wrapper to an implementation that returns a non-safe callback channel.
        /// </summary>
        public virtual K GetNonSafeCallbackChannel<K>()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return current session ID
        /// </summary>
        public virtual string GetCurrentSessionId()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the <see cref="FileRestoreHandler"/> object
        /// </summary>
        public virtual IFileRestoreHandler CreateFileRestoreHandler(                
                ITimeMachineCallback callback,
                IAutoResetEvent callingThreadEvent,
                String path,
                ImageVersion version,
                IStreamingManifest manifest,
                ICertificateStore certificateStore)
        {
            // Six parameters go into one handler, so an override must keep this exact order for
            // calls through T to bind.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the underlying OS version<br/>
        /// http://msdn.microsoft.com/en-us/library/system.operatingsystem.version.aspx
        /// </summary>
        public virtual OperatingSystem GetOsVersion()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return a structure that presents the major version number 
        /// </summary>
        public virtual OSVersion GetOsFamilyVersion(string softwareHivePrefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return a structure that presents the actual OS version (use of <see cref="System.OperatingSystem"/> in general is incorrect on such cases because of API version compatibility).
        /// </summary>
        public virtual OSVersion GetSpecificOsVersion(string softwareHivePrefix, string systemHivePrefixWithControlSet)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the running OS version.
        /// </summary>
        public virtual OSVersion GetSpecificOsVersion()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the OS license type.
        /// </summary>
        public virtual string GetOsLicenseType()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the software marquee configuration utility object
        /// </summary>
        public virtual IMarquee GetMarquee()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the product version of the current process
        /// </summary>
        public virtual Version GetProductVersion()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - return the path lore object
        /// </summary>
        public virtual IPathLore GetPathLore()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an instance of the  <see cref="Ralsalia.Desktop.Service.ArchivistImpl"/> object
        /// </summary>
        public virtual IArchivist CreateArchivist()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a skeleton path translator object, based on <paramref name="areaName"/> (control area, staging area, with or without remount point).
        /// </summary>
        public virtual IPathTranslator CreateSkeletonPathTranslator(string areaName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes get the string name of the image area (from the first layer. for legacy reasons - base image is not counted as a regular layer).
        /// </summary>
        public virtual string GetImageAreaName(ImageInfo imageInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a skeleton path translator object. Based on image information, find out if it's the first layer. If so, 
        /// return a path translator to the control area.
        /// </summary>
        public virtual IPathTranslator CreateSkeletonPathTranslator(ImageInfo imageInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a file restore handler object based on image information. 
        /// The <paramref name="imageInfo"/> object must be set with the <see cref="ImageInfo.version"/>, 
        /// hence the special name for the function.
        /// </summary>
        public virtual IPathTranslator CreateFileRestoreHandler(ImageInfo imageInfo)
        {
            // Despite its name, this returns a path translator. imageInfo must already carry its
            // version.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a file opener for the skeleton tree
        /// </summary>
        public virtual IFileOpener CreateSkeletonFileOpener(ISkeletonFileCreator skeletonFileCreator)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a file opener for the skeleton tree
        /// </summary>
        public virtual IFileOpener CreateSkeletonFileOpener(FileSystemId fileSystemId, IPathTranslator pathTranslator)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a file opener for the skeleton tree, based on image information
        /// </summary>
        public virtual IFileOpener CreateSkeletonFileOpener(ImageInfo imageInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - used to log the agent and local molder's manifests.
        /// This function generates relevant debug files into the provided folder.
        /// </summary>
        public virtual void LogManifestCatalogAndMolder(IManifestCatalog catalog, ILocalManifestMolder localMolder, string prefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log an agent manifest
        /// </summary>
        public virtual void LogAgentManifest(IStreamingManifest streamingManifest, string prefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log a manifest file
        /// </summary>
        public virtual void LogManifest(IStreamingManifest manifest, string prefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log a manifest file, add timestamp to object
        /// </summary>
        public virtual void LogManifestWithTimestamp(IStreamingManifest manifest, string prefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log a streaming request to file or to trace
        /// </summary>
        public virtual void LogStreamingRequest(string format, params object[] args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derive classes - log a performance statement
        /// </summary>
        public virtual void LogPerformance(string format, params object[] args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - clear directory at <paramref name="path"/> root recursively, but do not include the directory
        /// itself. Consider use <see cref="Service.ShouldNotDeletePredicate"/> as the <paramref name="shouldNotDeletePredicate"/>).
        /// </summary>
        public virtual void ClearDirectoryContents(String path, ShouldNotDeletePredicate shouldNotDeletePredicate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - clear directory at <paramref name="path"/> root recursively, but do not include the directory
        /// itself. Always clears all directory.
        /// </summary>
        public virtual void ClearDirectoryContents(String path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived clases - Use <paramref name="trimAreaTranslator"/> to trim all names in any representative staging area's to match a remount area file system needs (case)
        /// </summary>
        /// <param name="manifest">base manifest</param>
        /// <param name="trimAreaTranslator">a resolver that lists all candidates of streaming areas to remount points (control, staging, cache, etc).
        /// It's responsible for converting relative paths to absolute in the underlying file system.</param>
        /// <param name="isStreamingManifest">is the manifest a streaming manifest? True is vast majority of cases.</param>
        public virtual void TrimDownloadAreas(IStreamingManifest manifest, IPathTranslator trimAreaTranslator, bool isStreamingManifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - delete the staging area and snapshot area.
        /// </summary>
        public virtual void DeleteStreamingAreas()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - submit the current process PID to the Mongoose kernel image filter, to remove it from the notification list
        /// </summary>
        public virtual void AnnounceSecondaryPid(int pid)
        {
            throw new NotImplementedException();
        }
             
        /// <summary>
        /// In derived classes - creates a disk glancer object
        /// </summary>
        public virtual IDiskGlancer CreateDiskGlancer(IProgressToken progressToken)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - makes last changes before the pivot, such as making manifests, databases and indices up to date
        /// and then signal the driver that it can do more file operations.
        /// </summary>
        public virtual void PreCommitHook(IPathTranslator pathTranslator, IPivotDrafter pivotDrafter, CommitOperation operation)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates an instance of the <see cref="Ralsalia.Desktop.Common.IPreCommitReport"/> object.
        /// </summary>
        public virtual IPreCommitReport CreatePreCommitReport()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates an instance of the <see cref="Ralsalia.Desktop.Common.IStartupReport"/> object.
        /// </summary>
        public virtual IStartupReport CreateStartupReport()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - collects and sends the machine's initial inventory to the site.
        /// </summary>
        public virtual MachineInventory CollectMachineInventory()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - collects and sends the machine's services inventory to the site.
        /// </summary>
        public virtual LocalService CollectLocalService(String name, INativeKey serviceKey)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - collects the addremove program entries
        /// </summary>
        public virtual AddRemoveProgram CollectAddRemoveProgram(INativeKey addRemoveProgramKey)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - execute a shell process until process exit or key exists. When the processes ends - kill the shellexecute handle.
        /// </summary>
        public virtual bool ShellExecuteTillQuit(
            string shouldRunKey, EventCodes.MajorCode majorCode, string path, 
            string args, TimeSpan timeout, bool killOnQuit)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - execute (CreateProcess) a shell process until process exit or key exists.
        /// </summary>
        public virtual bool ShellExecuteTillQuit(string path, string args, TimeSpan timeout, out int exitCode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - execute (CreateProcess) a shell process until process exit or key exists and return output.
        /// </summary>
        public virtual bool ExecuteTillQuitWithOutput(string path, string args, TimeSpan timeout, out int exitCode, out string output)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - motion detector query and create
        /// </summary>
        public virtual IMotionDetector GetMotionDetector()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// In derived classes - motion detector query and create
        /// </summary>
        public virtual IMotionDetector CreateMotionDetector()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log capsule is a single counter statistic, which measures the cost of individual operations count.
        /// The method creates a node in a collection of such statistics.
        /// </summary>
        public virtual void CreateLogCapsule()
        {
            throw new NotImplementedException();
        }
       
        /// <summary>
        /// In derived classes - remove the last created log capsule. If no capsules were created, does nothing.
        /// </summary>
        public virtual void RemoveLastLogCapsule()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - serialize the performance results in the background.
        /// </summary>
        /// <seealso cref="CreateLogCapsule"/>
        /// <seealso cref="RemoveLastLogCapsule"/>
        public virtual void CreatePerformanceCapsuleInBackground()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the disk partition style (MBR? GPT?) or PhysicalDrive number
        /// </summary>
        public virtual PartitionStyle GetDiskPartitionStyle(uint diskNumber)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the disk number where we can find the letter volume
        /// </summary>
        public virtual uint GetDiskNumber(char c)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Service.HiveSieve"/> object
        /// </summary>
        public virtual IHiveSieve CreateHiveSieve(string hivePath, HiveSieveRulesType rulesType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Mimics <see cref="System.Threading.WaitHandle"/> object wait any.
        /// </summary>
        public virtual int WaitAny(WaitHandle[] waitHandles, TimeSpan timeout)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wraps a delegate call to run in the background and terminates on timeout. Returns true if the action was 
        /// performed before the timeout expired.
        /// </summary>
        public virtual bool RunTillQuit(Action action, TimeSpan timeout)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wraps a delegate call to run in the background and terminates on timeout. While the delegate is running, it polls the poll action every pollInterval. 
        /// Returns true if the action was performed before the timeout expired.
        /// </summary>
        /// <param name="action">The action to perform</param>
        /// <param name="timeout">The overall timeout for the action to run</param>
        /// <param name="pollAction">The action to perform while waiting for the action to complete</param>
        /// <param name="pollInterval">How often to perform the poll action while the main action is running</param>
        public virtual bool RunTillQuitWithPoll(Action action, TimeSpan timeout, Action pollAction, TimeSpan pollInterval)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wraps a delegate call to run in the background and terminates on timeout. Returns true if the action was 
        /// performed before the timeout expired.
        /// If an exception gets thrown, then innerException will be set.
        /// </summary>
        public virtual bool RunTillQuit(Action action, TimeSpan timeout, out Exception innerException)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wraps a delegate call to run in the background and forcfully terminates on timeout. May break your app if not used in the right places.
        /// Returns true if the action was performed before the timeout expired.
        /// </summary>
        public virtual bool UnsafeRunTillQuit(Action action, TimeSpan timeout)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Query a symbolic link
        /// </summary>
        /// <param name="symbolicLink">A handle to a symbolic link, a path</param>
        public virtual string QuerySymbolicLink(string symbolicLink)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - unload a hive without the normal delays and performance
        /// </summary>
        public virtual void ForceUnloadHive(string keyName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log the commit scratchpad
        /// </summary>
        public virtual void LogScratchpad(CommitOperation operation)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log a file to a log directory
        /// </summary>
        public virtual void LogFile(string subfolder, string path, string name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log an object to log xml serialize, with a certain post-fix
        /// </summary>
        public virtual void LogObject<V>(string subfolder, V obj, string postfix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - log an object to log xml serialize, with a certain fixed name
        /// </summary>
        public virtual void LogObjectFixedName<V>(string subfolder, V obj, string fileName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - deserialize hints from buffer
        /// </summary>
        public virtual ICollection<Hint> DeserializeHints(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - deserialize hints
        /// </summary>
        public virtual ICollection<Hint> DeserializeHints(IBinaryStreamReader reader)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - deserialize all hints and call the exposed predicate for each one.
        /// </summary>
        public virtual void DeserializeHints(IBinaryStreamReader reader, Action<Hint> action)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - serialize list of hints
        /// </summary>
        public virtual void SerializeHints(ICollection<Hint> hints, IBinaryStreamWriter writer)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - build an offline file index
        /// </summary>
        public virtual IBinarySerializable CreateOfflineFileIndex(string path, long index)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - deserialzie an offline file index record
        /// </summary>
        public virtual OfflineFileIndex DeserializeOfflineFileIndex(IBinaryStreamReader reader)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - read all hints in a file into an in-memory collection
        /// </summary>
        public virtual ICollection<Hint> ReadAllHints(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - read all hints in a file and call <paramref name="action"/> for each one
        /// </summary>
        public virtual void ReadAllHints(string path, Action<Hint> action)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create child prune predicate
        /// </summary>
        public virtual IChildPrunePredicate CreateChildPrunePredicate(string[] directories)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - read an archived manifest for a specific version
        /// </summary>
        public virtual IStreamingManifest GetArchiveManifest(ImageVersion version)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - remold directories
        /// </summary>
        public virtual IManifest RemoldDirectories(ISieve sieve, IManifest source, string[] directories)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - replace flatfile pivot dll
        /// </summary>
        public virtual void InstallPivot()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a harlink steward
        /// </summary>
        public virtual IHardLinkSteward CreateHardLinkSteward()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - create a harlink bouncer
        /// </summary>
        public virtual IHardLinkBouncer CreateHardLinkBouncer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a harlink bouncer with initial hard link volume map
        /// </summary>
        public virtual IHardLinkBouncer CreateHardLinkBouncer(HardLinkVolumeMap map)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a steward from a hard link store
        /// </summary>
        public virtual IHardLinkSteward CreateHardLinkSteward(HardLinkStore store)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a hard link steward from a hard link map
        /// </summary>
        public virtual IHardLinkSteward CreateHardLinkSteward(HardLinkVolumeMap map)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - read a hard link store (absolute path in kernel image)
        /// </summary>
        public virtual IHardLinkSteward ReadHardLinkSteward(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - write a steward object as a hard link store file
        /// </summary>
        public virtual void WriteHardLinkSteward(IHardLinkSteward hardLinkSteward, string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Converts a hard link map to a serializable <see cref="HardLinkStore"/> object.
        /// </summary>
        public virtual HardLinkStore HardLinkMapToStore(HardLinkVolumeMap map)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Converts a serializable <see cref="HardLinkStore"/> object to a <see cref="HardLinkVolumeMap"/>
        /// </summary>
        public virtual HardLinkVolumeMap HardLinkStoreToMap(HardLinkStore store)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Converts a serializable <see cref="HardLinkStore"/> object to a <see cref="HardLinkVolumeMap"/>.
        /// This variant completes ancestors from a manifest.
        /// </summary>
        public virtual HardLinkVolumeMap HardLinkStoreToMap(HardLinkStore store, IStreamingManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create hard link groups from the hard link steward's index.
        /// </summary>
        public virtual void BondHardLinks(IPivotDrafter pivotDrafter, IHardLinkSteward steward)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Bond hard links from migration map, but ignore Windows directory and adjust volume letters.
        /// Call this function only for migration operations.
        /// </summary>
        public virtual void BondHardLinksForMigration(IPivotDrafter pivotDrafter, IHardLinkSteward steward)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Subtract late container changes from the future map and have <paramref name="futureMap"/> adopt the subtracted result.
        /// </summary>
        public virtual HardLinkVolumeMap SubtractHardLinkGroups(HardLinkVolumeMap futureMap, HardLinkVolumeMap localMap, IStreamingManifest deltaManifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Log a hard link store to the folder in <paramref name="prefix"/>
        /// </summary>
        public virtual void LogHardLinkStore(HardLinkStore store, string prefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Log the <paramref name="map"/>
        /// </summary>
        public virtual void LogHardLinkMap(HardLinkVolumeMap map, string prefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Return a new hard link volume which passes the filter of the sieve
        /// </summary>
        public virtual HardLinkVolumeMap SieveHardLinks(HardLinkVolumeMap map, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Generate a new hard link map built from two other ones <paramref name="left"/> and <paramref name="right"/>, evenly distributing hard links
        /// previously existing in <paramref name="left"/> and <paramref name="right"/> - some that were missing from one set, now appear in the result set.
        /// </summary>
        public virtual HardLinkVolumeMap AddDisjointHardLinks(HardLinkVolumeMap left, HardLinkVolumeMap right, IImageIngredients changesetImage)    
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wrapper for <see cref="System.Environment.ExpandEnvironmentVariables"/> that ignores exceptions and return <paramref name="str"/> back
        /// in case an error occurs
        /// </summary>
        public virtual String ExpandEnvironmentVariables(String str)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - for each node satisfying the predicate <paramref name="predicate"/> return the parent lineage without the node.
        /// </summary>
        /// <param name="removeRoot">if set the returned root directory won't have any children.</param>
        /// <returns>a DIR object with the lineage</returns>
        public virtual IStreamingManifest PruneWithLineage(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            // The result holds only the ancestors of matching nodes, not the nodes themselves.
            // With removeRoot set, the returned root has no children.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - PruneWithLineage for nodes that pass the predicate. First pass is at <paramref name="manifest"/>,
        /// second put results at <paramref name="resultPath"/> filename.
        /// </summary>
        /// <remarks>This <b>FUNCITON GENERATES A REAL MANIFEST FILE.</b></remarks>
        public virtual void PruneWithLineage(string resultPath, IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            // Unlike the overload that returns a manifest, this writes a manifest file to
            // resultPath.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates an <see cref="Ralsalia.Desktop.Service.ILazyScanLore"/> object
        /// </summary>
        public virtual ILazyScanLore CreateLazyScanLore()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived class - filter the volumes in <paramref name="paths"/>.
        /// </summary>
        public virtual List<string> FilterVolumes(IEnumerable<string> paths)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Service.RecyclerImpl"/> object
        /// </summary>
        public virtual IRecycler CreateRecycler(string userSid, string[] directories, ITimeMachineCallback callback, IProgressToken progressToken, IArchivist archivist, ImageVersion archive)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get a list of user area volumes
        /// </summary>
        public virtual string[] GetUserAreaIncludeDirs()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - perform a live shelve of the registry hive
        /// </summary>
        public virtual void ShelveCurrentSystem(IPivotDrafter pivotDrafter, IPathTranslator stagingPathTranslator)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived class - log hives of a restore operation, into the <see cref="Ralsalia.Common.Constants.SoftwareRestoreTroveFileName"/> and <see cref="Ralsalia.Common.Constants.SystemRestoreTroveFileName"/>.
        /// </summary>
        public virtual void LogRestoreHiveIngredients(string hiveName, string orig, string future)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived class - upgrade myself by executing the current bundle
        /// </summary>
        public virtual void SelfUpgrade()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get orphan paths without their roots that are open for some operation.
        /// </summary>
        public virtual List<String> GetOrphanPaths(IEnumerable<string> paths)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a data dir root on a drive letter. This function does not create the required data directories though.
        /// </summary>
        public virtual string CreateDataDirRoot(char driveLetter)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create core data dir areas
        /// </summary>
        public virtual void CreateDataDirAreas()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - reset the scratch pad.
        /// </summary>
        public virtual void ResetScratchPad()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - wait for plug and play to stabilize
        /// </summary>
        public virtual void WaitForPnpRelaxation()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - collect windows updates from the registry
        /// </summary>
        public virtual List<AddRemoveProgram> CollectWindowsUpdateList()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - collect programs used during last boot (%windir%\prefetch)
        /// </summary>
        public virtual WindowsPrefetchStats CollectWindowsPrefetchStats()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived classes - rebuild the cat root 2.
        /// </summary>
        public virtual void RebuildCatRoot2()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes: read the file and retrieve files name
        /// </summary>
        public virtual PrefetchProcessStats ParseStatsFromFile(String vssPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a streaming conductor based on image information and settings.
        /// </summary>
        public virtual IStreamingConductor CreateStreamingConductor(IStreamingManifest manifest, IMacroExpander macroExpander)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a streaming controller by windows prefetch 
        /// </summary>
        public virtual IStreamingConductor CreateWindowsPrefetchStreamingConductor()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a streaming controller by last modified 
        /// </summary>
        public virtual IStreamingConductor CreateLastModifiedStreamingConductor(IStreamingManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a streaming controller by user paths 
        /// </summary>
        public virtual IStreamingConductor CreatePathStreamingConductor(IMacroExpander macroExpander)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a last access streaming conductor 
        /// </summary>
        public virtual IStreamingConductor CreateLastAccessStreamingConductor()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - ignite the mirage hives in the background. Can be used by test processes.
        /// </summary>
        public virtual void IgniteInBackground()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - unload the hives belonging to the current thread.
        /// </summary>
        public virtual void UnloadAllMirageHives()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - takes a good guess at the process executable image, but can give null for obvious reasons.
        /// </summary>
        public virtual String GetProcessFullPath(uint pid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates a minimal set timer
        /// </summary>
        public virtual IMinimalSet CreateMinimalSet(int intervalMs, IMinimalSetPurveyor purveyor)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates a minimal set purveyor
        /// </summary>
        public virtual IMinimalSetPurveyor CreateMinimalSetPurveyor()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates a file access audits
        /// </summary>
        public virtual IFileAccessAuditor CreateFileAccessAuditor()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - uploads cvd files in the disk
        /// </summary>
        public virtual void UploadCvdObjects()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - uploads basic cvd objects in the disk
        /// </summary>
        public virtual void UploadBasicCvdObjects()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - gets a proxy to the PST lore singleton
        /// </summary>
        public virtual IPstLore GetPstLore()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - calculates a <see cref="Ralsalia.Common.Signatures.Signature"/> using a <see cref="Ralsalia.Desktop.Common.PstReader"/>
        /// </summary>
        public virtual Signature CalculatePstSignature(string pstPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived class - gets a proxy to the singleton of <see cref="Ralsalia.Desktop.Service.VerisimilitudeImpl"/>
        /// </summary>
        public virtual IVerisimilitude GetVerisimilitude()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived class - test two add-remove program arrays for equality
        /// </summary>
        public virtual bool AddRemoveProgramsEqual(
            AddRemoveProgram[] left,
            AddRemoveProgram[] right)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// In derived class - create a swan song object.
        /// </summary>
        public virtual ISwanSong CreateSwanSong()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - populate registry prioritization object
        /// </summary>
        public virtual IStreamingManifest BoostRegistryPriority(IManifest manifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create an object that holds private information about the <see cref="Ralsalia.Common.SerializedObjects.ImageIngredient.cvd">cvd</see> database
        /// </summary>
        public virtual void CreateRegistryPrep()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// Query the singleton of registry prep object. Create a registry prep object with <see cref="CreateRegistryPrep"/>.
        /// </summary>
        public virtual IRegistryPrep GetRegistryPrep()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - reset the native software registry event.
        /// </summary>
        public virtual void ResetQuitRegistryEvent()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a performance counter.
        /// </summary>
        public virtual IPerformanceCounter CreatePerformanceCounter(String categoryName, string counterName, string instanceName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a performance counter category.
        /// </summary>
        public virtual IPerformanceCounterCategory CreatePerformanceCounterCategory(String categoryName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create the various singleton objects that are shared between the store-extender management assemblies
        /// </summary>
        public virtual void CreateDesktopServiceSingletons()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes an IManifest even though the parameter is named streamingManifest. The base
        /// version throws.
        /// </summary>
        public virtual void PurgeOfflineFiles(IManifest streamingManifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - translate device class guids into their respective names
        /// </summary>
        public virtual void TranslateDeviceClass(string guid, out string className, out string displayClassName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Service.ImageMolder"/> object
        /// </summary>
        public virtual IImageMolder CreateImageMolder(
            IImageIngredients cvd, 
            IImageIngredients oldBi, IImageIngredients[] oldLayers,                  
            IImageIngredients newBi, IImageIngredients[] newLayers,   
            IImageIngredients changeSetBi, IImageIngredients[] changeSetLayers,                                  
            DesktopPolicy policy)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Transforms a key name to its invariant name if it worked as an install from a loader package that compresses
        /// its descriptor to 24 characters.
        /// </summary>
        public virtual string TransformUninstallId(string subKeyName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="Service.UpgradeCodeMap"/> object
        /// </summary>
        public virtual IUpgradeCodeMap CreateUpgradeCodeMap(string softwareKeyPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a hive cocoon object
        /// </summary>
        public virtual IHiveCocoon CreateHiveCocoon()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates an <see cref="Ralsalia.Desktop.Tee.IImageIngredients"/> object. These types of ingredients have no base image.
        /// </summary>
        public virtual IImageIngredients CreateRestoreIngredients()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - creates an <see cref="Ralsalia.Desktop.Tee.IImageIngredients"/> object. These types of ingredients have no base image.
        /// </summary>
        public virtual IImageIngredients CreateLocalIngredients()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Creates a <see cref="IBaseImageIngredients"/> with <paramref name="cvdIngredients"/> with CVD as base image.
        /// </summary>
        public virtual IBaseImageIngredients GetBaseImageIngredientsForDownloadImage(IImageIngredients cvdIngredients)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Creates a <see cref="IBaseImageIngredients"/> image for migrations.
        /// </summary>
        public virtual IBaseImageIngredients GetBaseImageIngredientsForMigration()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Retrieves a manifest object that represents the driver library of the agent.
        /// </summary>
        public virtual IManifest GetDriverLibraryManifest()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create an hive launchpad object
        /// </summary>
        public virtual IHiveLaunchpad CreateHiveLaunchpad()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a metadata disseminator with relevant information
        /// </summary>
        public virtual IMetaDataDisseminator CreateMetaDataDisseminator(FileSystemId id, IPathTranslator stagingPathTranslator)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the metadata disseminator
        /// </summary>
        public virtual IMetaDataDisseminator GetMetaDataDisseminator()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a staging area file opener/translator object.
        /// </summary>
        public virtual IPathTranslator CreateStagingAreaDemux()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a staging area file opener/translator object.
        /// </summary>
        public virtual IPathTranslator CreateStagingAreaDemux(bool vssFallback)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Separate a total prefetch manifest into a download and a cached part. Download part only contains the images/layers
        /// mentioned in the border manifest. Pass highest-wins for correct results.
        /// </summary>
        public virtual void SplitPrefetchByImage(IStreamingManifest total,
         IStreamingManifest border,
         ISievePredicate highestWins,
         out IStreamingManifest download,
         out IStreamingManifest remainder)
        {
            // Both out manifests must be assigned on every successful path. The correct split
            // depends on passing the highest-wins predicate.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get a carver for a client.
        /// </summary>
        public virtual IDownloadCarver CreateDownloadCarverWithImages(IStreamingManifest totalImageDownload,
            IBaseImageIngredients ingredients,
            IImageMolder imageMolder,
            IStreamingManifest newDriverLibrary,
            bool sieveBaseImage)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get a carver for a client.
        /// </summary>
        public virtual IDownloadCarver CreateDownloadCarverNoImages(IStreamingManifest prefetchManifest,
            ImageInfo cvdInfo, IStreamingManifest newDriverLibrary)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Wrap a <see cref="IFileStream"/> with an object that doesn't update last access bit.
        /// </summary>
        public virtual IFileStream CreateFileStreamForSignatures(IFileStream inner)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Set the meta information about local image areas (CVD and BI):
        /// Set them read-only + Hide them + hide the scratch pad area. Then set the folders in the meta name space to have appropriate ACLs.
        /// </summary>
        public virtual void SetScratchPadAcls()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Do the appropriate settings for the time setting a new image
        /// </summary>
        public virtual void StoreNewImage()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - inject driver library into a newMachine manifest
        /// </summary>
        public virtual IStreamingManifest InjectDriverLibraryToManifest(IStreamingManifest newLocalManifest,
            IStreamingManifest driverStoreManifest, IStreamingManifest localSievedManifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Perform hive layer superimpositions at a selected point
        /// </summary>
        public virtual void SuperimposeImages(string logicalPath, LayerSetContext layerSetContext, 
            Service.HivePathFunction hivePath, ImageIdentifier bi, ImageIdentifier[] layers, string outputPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Perform hive layer superimpositions at a selected point
        /// </summary>
        public virtual void SuperimposeImagesWithoutBi(string logicalPath, LayerSetContext layerSetContext, 
            Service.HivePathFunction hivePath, ImageIdentifier[] layers, string outputPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Get the driver library's driver inf files and translate the <see cref="Ralsalia.Common.SerializedObjects.DllProductId"/>. 
        /// It never returns a null array, but can return an empty one.
        /// </summary>
        public virtual DllProductId[] CollectDllProductIdsMap()
        {
            // Must never return null. An empty array means no product ids were found.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get an established link to the manifest cache object.
        /// </summary>
        public virtual IManifestCache GetManifestCache()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Graft non-matching children from a source directory to the target directory.
        /// </summary>
        public virtual void GraftChildren(DirectoryEntry source, DirectoryEntry target)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Return the display name of a service
        /// </summary>
        public virtual String LookupServiceDisplayName(String serviceName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Select the next action to perform while the agent is operating. The caller should both retrieve the action and sleep for the outputed
        /// sleep interval in milliseconds.
        /// </summary>
        public virtual Action SelectNextActionOnline(out Int32 interval)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived class - return the action when the machine is offline, and the corresponding interval. The caller is responsible to make the wait.
        /// </summary>
        public virtual Action SelectNextActionOffline(out Int32 interval)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the singleton file coronation object
        /// </summary>
        public virtual IFileCoronation GetFileCoronation()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Get a list of windows volumes from a <see cref="DesktopPolicy"/> object.
        /// </summary>
        public virtual List<string> BuildPolicyVolumesList(DesktopPolicy policy)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get the file version number
        /// </summary>
        public virtual ulong GetFileVersion(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - returns the current time zone id used by the operating system
        /// </summary>
        public virtual String GetTimeZoneId()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Verify the trust of a file by catalog.
        /// </summary>
        public virtual string VerifyTrustByCatalog(string filePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Use WinVerifyTrust API to test if the file contains an embedded signature.
        /// </summary>
        public virtual bool VerifyTrustByEmbeddedSignature(string filePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - clear the boot block cache, to require it from the server at the next call. May throw.
        /// </summary>
        public virtual void ClearBootBlock()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - Combines two machine area policies. Doesn't perform sanity on predictor file data.
        /// </summary>
        public virtual RegistryHive CombineRegistryPolicy(RegistryHive left, RegistryHive right)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Return the predictor file data of the policy + local merge on a specified logical path.
        /// </summary>
        public virtual RegistryHive HiveRules(string logicalPath, HiveSieveRulesType rulesType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a user drawer
        /// </summary>
        public virtual IUserDrawer CreateUserDrawer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - mine for add_remove programs.
        /// </summary>
        public virtual AddRemoveProgram[] MineAddRemoveProgram(string hivePrefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Handle an upload error.
        /// </summary>
        public virtual void HandleUploadError(ServerError error)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Handle a download error.
        /// </summary>
        public virtual void HandleDownloadError(ServerError error)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Deliver the driver library in-line (while the agent is running).
        /// </summary>
        public virtual void LiveDeliverDriverLibrary(out bool shouldReboot)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - clear a file or directory recursively while ignoring hard link memebers
        /// </summary>
        public virtual void NukePath(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Evict a path, or add it to the delete list.
        /// </summary>
        public virtual void EvictPath(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Evict a path to the pivot, or add it to the delete list.
        /// </summary>
        public virtual void EvictPath(string path, IPivotDrafter pivotDrafter, out bool shouldReboot)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Create a GUID
        /// </summary>
        public virtual Guid CreateGuid()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Assign driver library or add it to the device registry path.
        /// </summary>
        public virtual void AddDriverLibraryToDevicePath(string softwareKeyPrefix, IStreamingManifest newLocalManifest, bool isXp)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Collect a sysreport of the machine.
        /// </summary>
        public virtual string CollectSysreport()
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// In derived classes - Get a simple file opener object of type <see cref="Ralsalia.Common.FileSystem.SimpleFileOpener"/>.
        /// </summary>
        public virtual IFileOpener GetSimpleFileOpener()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Get a simple file creator object of type <see cref="Ralsalia.Common.FileSystem.SimpleFileCreator"/>.
        /// </summary>
        public virtual IFileCreator GetSimpleFileCreator()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Return the sysreport type from the token value.
        /// </summary>
        public virtual SysreportType GetSysreportType(long sysreportToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - pull the files from the agent / snapshot area (old version) to the staging area.
        /// </summary>
        public virtual void PortLocalHiveCacheIfNeeded(PvdInfo localCvdInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - pull the files from the agent / snapshot area (old version) to the staging area.
        /// </summary>
        public virtual bool PortStagingAreaHiveCacheIfNeeded(string path, out string portedPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - perform next commit operation port if needed from old machine.
        /// </summary>
        public virtual void PortNextCommitOperationIfNeeded()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - evict files from the staging area (old version)
        /// </summary>
        public virtual void EvictV2HiveCache(IPivotDrafter pivotDrafter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - test if a path is in the V2 staging / snapshot area assumption
        /// </summary>
        public virtual bool IsInV2HiveCache(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create manifest on the underlying data stream from the file creator
        /// </summary>
        public virtual IStreamingWriteManifest CreateBinaryStreamingWriteManifest(IFileCreator fileCreator, string path)
        {
            throw new NotImplementedException();
        }
                
        /// <summary>
        /// In derived classes - create the future system on the pivot drive
        /// </summary>
        public virtual void CreateFutureSystem(IMacroExpander macroExpander, SecurityIdentifier machineSid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - get the future system singleton
        /// </summary>
        public virtual IFutureSystem GetFutureSystem()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - compute the current save progress
        /// </summary>
        public virtual uint GetProgressPercent(DesktopSupplementState state, DesktopTransferProgress progress)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - compare two pvd objects
        /// </summary>
        public virtual Boolean PvdInfoAreEquivalent(PvdInfo x, PvdInfo y)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - compare and exchange
        /// </summary>
        public virtual Object CompareExchange(ref Object location1, Object value, Object comparand)
        {
            // Follows the Interlocked.CompareExchange contract: location1 is replaced only when it
            // equals comparand, and the previous value is returned.
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Get installed security products list
        /// </summary>
        public virtual SecurityProducts CollectSecurityProducts()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Create a scrambler for the machine
        /// </summary>
        public virtual IScrambler CreateScrambler()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - Collect validation criteria
        /// </summary>
        public virtual ValidationData CollectValidationData()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A wrapper to <see cref="System.Runtime.InteropServices.Marshal.StringToHGlobalUni(string)"/>
        /// </summary>
        public virtual IntPtr StringToHGlobalUni(string s)
        {
            // Memory returned here is unmanaged and must be released with FreeHGlobal, or it
            // leaks.
            throw new NotImplementedException();
        }

        /// <summary>
        /// A wrapper to <see cref="System.Runtime.InteropServices.Marshal.PtrToStructure(IntPtr, Type)"/>.
        /// </summary>
        public virtual object PtrToStructure(IntPtr ptr, Type structureType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A wrapper to <see cref="System.Runtime.InteropServices.Marshal.FreeHGlobal(IntPtr)"/>
        /// </summary>
        public virtual void FreeHGlobal(IntPtr hglobal)
        {
            throw new NotImplementedException();
        }

         /// <summary>
         /// A wrapper to <see cref="System.Runtime.InteropServices.Marshal.SizeOf(Type)">Marshal.SizeOf(System.IntPtr.GetType())</see>.
         /// </summary>
         public virtual int IntPtrSize()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Determines whether this machine is in domain or not.
         /// </summary>
         public virtual Boolean InDomain()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// A wrapper to a function that returns true when the mode of communication is a trusted channel.
         /// </summary>
         public virtual Boolean TrustedChannel()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Deserialize the offline file map from the serialized manifest object.
         /// </summary>
         public virtual Dictionary<Int64, ManifestNode> DeserializeOfflineFileMap(IManifest streamingManifest)
         {
             throw new NotImplementedException();
         }


         /// <summary>
         /// In derived classes - resolve LicenseDescription from a Windows XP pid.
         /// </summary>
         public virtual string XpLicenseDescription(string pid)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Retrieve a manifest node from a <paramref name="manifest"/>.
         /// If not found returns null.
         /// </summary>
         public virtual ManifestNode GetNodeFromManifest(IStreamingManifest manifest, string path)
         {
             // Returns null when path is not in the manifest, so callers must check the result.
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Collect defined license status statuses from installed office products.
         /// </summary>
         public virtual OfficeLicenseStatus[] CollectOfficeLicenseStatus()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Collect both legacy and new information about the OS license
         /// </summary>
         public virtual WindowsLicenseStatus CollectWindowsLicenseStatus()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get the latest WindowsLicenseStatus.
         /// </summary>
         public virtual WindowsLicenseStatus GetCachedWindowsLicenseStatus()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Set the thread execution state to prevent system sleep.
         /// See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa373208(v=vs.85).aspx.
         /// </summary>
         public virtual void PreventSystemSleep(string shouldPreventConfigKey)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Call this function to restore default thread execution state.
         /// </summary>
         public virtual void AllowSystemSleep()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Create file opener and path translator lists, for each file system. No directory objects are created,
         /// map is in the <b>fileSystems</b> array at the matching index.
         /// </summary>
         public virtual void CreateFileOpenersAndTranslators(
             out List<IFileOpener> fileOpeners,
             out List<IPathTranslator> pathTranslators,
             out List<FileSystemId> fileSystems)
         {
             // The three lists are parallel. The entries at index i of fileOpeners and
             // pathTranslators belong to fileSystems[i].
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived clases - Set the value of an environment variable
         /// </summary>
         public virtual void SetEnvironmentVariable(string variable, string value)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Preserve a file's meta data (if needed) into a specific area.
         /// </summary>
         public virtual void PreserveOffstageMeta(string realPath, string offstageAreaPath)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Force the short name of a file
         /// </summary>
         public virtual void ForceShortName(string path, string shortName)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Send an event to remote management when the disk needs more space.
         /// </summary>
         public virtual void ReportNotEnoughDiskSpace(NotEnoughDiskSpaceError error, DesktopState state)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Gets a proxy to the "foul snitch" singleton.
         /// </summary>
         public virtual IFoulSnitch GetFoulSnitch()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get EFS usernames
         /// </summary>
         public virtual EfsInfo QueryEfsUsers(string path)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - collect certificate bundle
         /// </summary>
         public virtual CertificateBundle CollectCertificateBundle()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Collect driver library inf-related certificate bundle
         /// </summary>
         public virtual DriverBundle CollectDriverBundle()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Collect certificate data from EFS or trust store
         /// </summary>
         public virtual CertificateItem FetchCertificateData(string certificatePath)
         {
             throw new NotImplementedException();
         }
        
         /// <summary>
         /// In derived classes - Collect the dynamic encryption status of a file
         /// </summary>
         public virtual void FinalizeEncryptionStatus(string path, ManifestNode manifestNode, ICertificateStore certificateStore)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Add an SID to a file's EFS ACL
         /// </summary>
         public virtual void AddUserToEfsFile(string path, SecurityIdentifier sid, byte[] certificateBlob)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Remove an SID from a file's EFS ACL
         /// </summary>
         public virtual void RemoveUserFromEfsFile(string path, List<byte[]> hashBlobs)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get LSASS.exe pid number.
         /// </summary>
         public virtual int GetLsassProcessId()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get pids of processes which are supposedly not harmful to writes when evaluating &amp;IsModifiedFile.
         /// </summary>
         public virtual List<uint> GetSafeListProcessesIds()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get pids of processes in the fail list.
         /// </summary>
         public virtual List<uint> GetFailListProcessesIds()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Create a ICertificateStore from a bundle object.
         /// </summary>
         public virtual ICertificateStore CreateCertificateBundleMap(CertificateBundle bundle)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Create an empty certificate bundle ready to be populated.
         /// </summary>
         public virtual CertificateBundle CreateEmptyCertificateBundle()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get the singleton <see cref="ILocalFilesCacheIndexer"/>
         /// </summary>
         public virtual ILocalFilesCacheIndexer GetAgentLocalFilesCacheIndexer()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Add a bundle of certificates to the store-extender's own trusted stores.
         /// </summary>
         public virtual void ImportCertificatesToTrusted(CertificateItem[] items)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Translate display name (friendly name used in EFS users) into SID of the user.
         /// </summary>
         public virtual SecurityIdentifier TranslateDisplayName(string displayName)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Returns the system SID EFS hash in <b>base64</b>, in the
         /// format <c>"SID:hash-value"</c>.
         /// </summary>
         public virtual string GetSystemBase64EfsHash()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Calculate a simple manifest signature.
         /// </summary>
         public virtual Signature CalculateManifestSignature(IStreamingManifest manifest)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Test if a certificate has the "Encrypting File System" Enhanced Key Usage.
         /// </summary>
         public virtual bool IsEfsCertificate(byte[] data)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get IDE/SCSI driver info for drive letter.
         /// </summary>
         public virtual void GetControllerHardwareIdsForDrive(char drive, out string busDescription, out string busService, out string[] busIds, out string controllerDescription, out string controllerService, out string[] controllerIds)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Returns the bus of the drive, i.e. SCSI/IDE.
         /// </summary>
         public virtual string GetDriveBus(char drive)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Evict Windows.old after boot.
         /// </summary>
         public virtual void EvictWindowsOldAfterBoot(IPivotDrafter pivotDrafter)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Creates an instance of <see cref="Ralsalia.Desktop.Service.DeployImageOperationParamsImpl"/> for migration purposes.
         /// </summary>
         public virtual IDeployImageOperationParams CreateMigrationOperationParams()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Creates an instance of <see cref="Ralsalia.Desktop.Service.DeployImageOperationParamsImpl"/> for provisioning of new computers purposes.
         /// </summary>
         public virtual IDeployImageOperationParams CreateProvisioningOperationParams()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Fixes acls for the actual path. Used to protect scripts in the scratch pad.
         /// </summary>
         public virtual void FixScriptDirectorySecurity(IPivotDrafter pivotDrafter)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Supply credentials to the desktop service
         /// </summary>
         public virtual void SupplyCredentials(string sid, string userName, string password, AuthenticateType type)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Wait until the web access specified by the users is active
         /// </summary>
         public virtual void CheckWebAccessActivation(string sid)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Created a new instance of the SetDriverLibraryOperation object
         /// </summary>
         public virtual ISetDriverLibraryOperation CreateSetDriverLibraryOperation()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Created a new UploadOperation object
         /// </summary>
         public virtual IUploadOperation CreateUploadOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get the steady state singleton
         /// </summary>
         public virtual ISteadyState GetSteadyState()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - run the scripts at the driver library root path according to <paramref name="op" />.
         /// Only files with a specific pattern are executed.
         /// </summary>
         public virtual void RunScriptsInDriverLibrary(string op, string pattern, EventCodes.MajorCode eventCode)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get a sysreport operation
         /// </summary>
         public virtual ISysreportOperation CreateSysreportOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Get a layer recording operation
         /// </summary>
         public virtual ILayerRecordingOperation CreateLayerRecordingOperation()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - create live app delivery operation
         /// </summary>
         public virtual ILiveAppDeliveryOperation CreateLiveAppDeliveryOperation()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - create a manifest operations augmentor object
         /// </summary>
         public virtual IManifestOps CreateManifestOps()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - subtract two arrays
         /// </summary>
         public virtual K[] SubtractArrays<K>(K[] newArray, K[] oldArray)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - create an instance of the hybrid file system
         /// </summary>
         public virtual IHybridFileSystem CreateHybridFileSystem()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - subtract two hives while keeping the original hive
         /// </summary>
         public virtual void SubtractRegistryHivesInPlace(string newHive, string oldHive, IHiveSieve hiveSieve)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - figure out if the current container operation is made up of changes in the layer list or in the bi.
         /// </summary>
         public virtual Boolean ShouldPerformLayerChanges(IContainer container)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - return the layers change set
         /// </summary>
         public virtual ImageIdentifier[] GetLayersChangeSet(IContainer container)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - figure out if bi is changed
         /// </summary>
         public virtual bool IsBiInChangeSet(IContainer container)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - collect a delta from the registered machine inventory
         /// </summary>
         public virtual MachineInventory CollectDeltaMachineInventory()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - collect a delta from the registered validation criteria
         /// </summary>
         public virtual ValidationData CollectDeltaValidationData()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - return total hard link map without sites, layers or images from layers
         /// </summary>
         public virtual HardLinkVolumeMap CalculateTotalImageHardLinkMap(IBaseImageIngredients imageIngredients, bool treatBaseLayerAsMachine)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - delta a set of hard links to "make" and assign them as delta from current hard link set
         /// </summary>
         public virtual void CalculateHardLinkDelta(HardLinkVolumeMap desiredHardLinkMap, string logPrefix)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Update the credential provider
         /// </summary>
         public virtual void UpdateCredentialProvider(DesktopServiceStatus status)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Get the status buffer to be sent to the credential provider.
         /// </summary>
         public virtual byte[] GetCredentialProviderStatusBuffer(DesktopServiceStatus status)
         {
             // Builds the buffer that UpdateCredentialProvider sends, from the same status object.
             throw new NotImplementedException();
         }

         /// <summary>
         /// In derived classes - Re-encrypt directories that need re-encryption
         /// </summary>
         public virtual void ReEncryptDirectoriesForVista(IStreamingManifest manifest)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Factory to create a <see cref="IRestoreOperation"/>.
         /// </summary>
         public virtual IRestoreOperation CreateRestoreOperation(IDesktopService desktopService, ISteadyState steadyState, IContainer container)
         {
             throw new NotImplementedException();
         } 
         
         /// <summary>
         /// Allows one to set a registry value with a buffer.
         /// </summary>
         public virtual void SetRegistryValue(IntPtr key, string subkeyPath, NativeRegistryValue value)
         {
             throw new NotImplementedException();
         } 
        
         /// <summary>
         /// Factory to create an empty <see cref="Ralsalia.Desktop.Common.IHiveSieve"/> object.
         /// </summary>
         public virtual IHiveSieve CreateEmptyHiveSieve()
         {
             throw new NotImplementedException();
         } 

        /// <summary>
        /// Proxy for calling the SignatureMap singleton object.
        /// </summary>
         public virtual ISignatureMap GetSignatureMap()
         {
             throw new NotImplementedException();
         }

        /// <summary>
        /// Proxy for calling the WMI fixer singleton object.
        /// </summary>
         public virtual IWMIFixer GetWMIFixer()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Get the log level name from intermediate mode to string value.
         /// </summary>
         public virtual String GetLogLevelName()
         {
             throw new NotImplementedException();
         }

         /// <summary>
        /// Collect sub-key names recursively of a specified registry path (left to right, does 
        /// not include parent key inside list).
         /// </summary>
         public virtual List<string> CollectSubKeyNamesRecursively(string parentKeyPath)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Collect sub-key names recursively of a specified registry path (left to right, does 
         /// not include parent key inside list).
         /// </summary>
         public virtual List<string> CollectSubKeyNamesRecursively(string parentKeyPath, Func<string, bool> predicate)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Try to resolve the "no files copied" bug.
         /// </summary>
         public virtual bool FixVss()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Read the installed components registry key and create a hash of the install components
         /// </summary>
         public virtual String GetHashForInstalledComponents()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Saves an event to send it later
         /// </summary>
         public virtual void SaveUnsentEvent(SingleEvent saveEvent)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Resends saved events if needed and destroy them.
         /// </summary>
         public virtual void SendSavedEvents()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Factory to create an IUploadOperationStrategy object.
         /// </summary>
         public virtual IUploadOperationStrategy CreateUploadOperationStrategy()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Get an instance of download image operation.
         /// </summary>
         public virtual IDownloadImageOperation CreateDownloadImageOperation(IDesktopService desktopService, ISteadyState steadyState, IContainer container)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Get an instance of migration operation.
         /// </summary>
         public virtual IMigrationOperation CreateMigrationOperation(IDesktopService desktopService, ISteadyState steadyState, IContainer container)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// List directory, file only.
         /// </summary>
         public virtual String[] GetFiles(string path, string searchPattern, SearchOption searchOption)
         {
             throw new NotImplementedException();
         }
         
         /// <summary>
         /// Reconfigure logging.
         /// </summary>
         public virtual void ReconfigureLogging()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Parse inf using setupAPI
         /// </summary>
         public virtual InfInfo ParseInf(string path)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Create an instance of ISetupApi.
         /// </summary>
         public virtual ISetupApi CreateSetupApi()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Retrieve the drive letter for the system volume.
         /// </summary>
         public virtual string GetSystemPartitionPathVistaOrHigher()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Test if the OS is 64 bit or not.
         /// </summary>
         public virtual bool IsX64Cpu()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Rebuild the windows search index.
         /// </summary>
         public virtual void RebuildWindowsSearchIndex()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Deliver driver library and reboot
         /// </summary>
         public virtual void LiveDeliverDeltaFiles()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Determine if BI and CVD need commiting, if so commit only the specific logs as M_COMMIT operation and perform delta actions for
         /// bi
         /// </summary>
         public virtual void LiveCommitBiAndCvd()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Link application logs from driver library to disk
         /// </summary>
         public virtual void LinkAppFromLocalDisk()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Fix junctions for softwarePolicies key.
         /// </summary>
         public virtual void FixPoliciesSymbolicLink()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Loads the driver library dll.
         /// </summary>
         public virtual void LoadDriverStoreLib(string libraryPath)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Preforms an offline driver package installation.
         /// </summary>
         public virtual void OfflineInstallDriverPackage(string volumeRootPath, string infPath, bool isInbox, bool is64)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Preforms an offline driver package uninstallation.
         /// </summary>
         public virtual void OfflineUninstallDriverPackage(string volumeRootPath, string infInOfflineFileRepository, bool isInbox)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Publishes an inbox driver offline.
         /// </summary>
         public virtual void OfflinePublishInboxDriver(string volumeRootPath, string infInOfflineFileRepository)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Unpublishes an inbox driver offline.
         /// </summary>
         public virtual void OfflineUnpublishInboxDriver(string volumeRootPath, string infInOfflineFileRepository)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Deletes the <paramref name="path"/> registry key path from the registry hive.
         /// </summary>
         public virtual void NukeRegistryKey(string path)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Delete a <paramref name="valueName"/> under the key path <paramref name="keyPath"/>.
         /// </summary>
         public virtual void NukeRegistryValue(string keyPath, string valueName)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Runs some commit-op-specific actions.
         /// </summary>
         public virtual void RunShutdownActions(CommitOperation? commitOperation, ShutdownType shutdownType)
         {
             // commitOperation is nullable, so the shutdown actions must also handle a shutdown
             // with no commit operation.
             throw new NotImplementedException();
         }

         /// <summary>
         /// Logs the hives on shutdown.
         /// </summary>
         public virtual void LogHivesOnShutdown()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets the DeltaMCRepellant used to prevent deltaMC while NMR is in progress
         /// </summary>
         public virtual IDeltaMCRepellant GetDeltaMCRepellant()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Validates the data on the vss scratch pad.
         /// </summary>
         public virtual void ValidateVssHives()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Wraps <see cref="Microsoft.Win32.RegistryKey"/>.OpenSubKey and GetValue.
         /// </summary>
         public virtual String GetRegistryStringValue(IntPtr key, string subkeyPath, String valueName)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Takes a pre-shutdown VSS snapshot, in case VSS is supported and enabled.
         /// </summary>
         public virtual void TakePreShutdownPersistentVssSnapshot()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Makes a deep clone of the key, leaving it in all of its properties
         /// </summary>
         public virtual void CloneSubtree(string sourceKeyPath, string targetKeyPath)
         {
             throw new NotImplementedException();
         }
         
         /// <summary>
         /// Makes a deep clone of the key, leaving it in all of its properties
         /// </summary>
         public virtual void CloneSubtree(IntPtr key, String sourceKeyPath, String targetKeyPath)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Makes a deep clone of the values only under the key, leaving the key and its subkeys in all of its properties
         /// </summary>
         public virtual void CloneValues(string sourceKeyPath, string targetKeyPath)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Clones a timpstamped value in registry
         /// </summary>
         public virtual void CloneValue(string sourceKeyPath, string targetKeyPath, String valueName)
         {
             throw new NotImplementedException();
         }
         
         /// <summary>
         /// Clones a time-stamped value in registry
         /// </summary>
         public virtual void CloneValue(IntPtr key, string sourceKeyPath, string targetKeyPath, String valueName)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Removes all entries from installer registry, that are not in windows update
         /// </summary>
         public virtual void CleanWindowsUpdates()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Removes registry changes that are irrelevant.
         /// </summary>
         public virtual void ScrubRegistryChanges()
         {
             throw new NotImplementedException();
         }
        
         /// <summary>
         /// Gets the quit event of the desktop service
         /// </summary>
         public virtual IQuitEvent GetQuitEvent()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets the registry quit event of the desktop service
         /// </summary>
         public virtual IQuitEvent GetRegistryQuitEvent()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Returns the existing connecteur, as opposed to CreateConnecteur below. It throws in the
         /// base world.
         /// </summary>
         public virtual IConnecteur GetConnecteur()
         {
             throw new NotImplementedException();
         }

         public virtual IConnecteur CreateConnecteur()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Get an instance of desktop statistics
         /// </summary>
         public virtual IDesktopStatistics GetDesktopStatistics()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Calculates a single hash for all the registry subkeys
         /// </summary>
         public virtual string CalculateHashForRegistrySubkeys(string[] subkeys)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets whether the current OS supports persistent VSS, and has it enabled on the system level (regardless of its partition support).
         /// </summary>
         public virtual bool IsPersistentVssSupportedAndEnabled()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Creates the single <see cref="PersistentVssSolidifierImpl"/> object of the Desktop service.
         /// </summary>
         public virtual void CreatePersistentVssSolidifier()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets the <see cref="Tee.PersistentVssSolidifierImpl"/> object.
         /// </summary>
         public virtual IPersistentVssSolidifier GetPersistentVssSolidifier()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets information on persistent VSS volumes, if exist.
         /// </summary>
         public virtual bool GetPersistentVssInfo(out string snapshotSetId, out VSS_VOLUME[] volumes)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets an instance of the <see cref="Tee.VssApiImpl"/> object
         /// </summary>
         public virtual IVssApi GetVssApi()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets an instance of the <see cref="Tee.VssSnapshotTakerImpl"/> object
         /// </summary>
         public virtual IVssSnapshotTaker GetVssSnapshotTaker(VSS_VOLUME[] volumes, bool forceSystemProvider, bool persistent)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Factory with no documentation. It throws until a derived world overrides it.
         /// </summary>
         public virtual INoSignaturePredicateWithDeleteSanity CreateNoSignaturePredicateWithDeleteSanity()
         {
             throw new NotImplementedException();
         }

         public virtual IVmInstanceIdentifier GetVmInstanceIdentifier()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Retrieve the Windows pre-installation environment version (WinPE ver.) from the running environment.
         /// E.g. "Microsoft Windows [Version 6.0.6002]\r\n" .
         /// </summary>
         public virtual string GetWinPeVersion()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets whether the current machine is installed by a bare metal mirage OS
         /// </summary>
         public virtual bool IsBareMetalMirage()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets whether the machine is using it's battery
         /// </summary>
         public virtual bool IsUsingBatteryPower()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Return whether or not the computer is WePOS
         /// </summary>
         public virtual bool IsWePos()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Checks whether or not the system we are managing is WEPOS or WEPOS RS. This comparison is direct string 
	     /// comparison with the value returned from the WMI call.
         /// </summary>
         public virtual bool IsPosReady2009()
         {
             throw new NotImplementedException();
         }

         public virtual IManagementObject CreateManagementObject(ManagementScope scope, string path)
         {
             throw new NotImplementedException();
         }

         public virtual IWMIObject CreateWmiObject(object inner)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Runs any external post-operation tools
         /// </summary>
         public virtual void RunPostOperationExternalTools(CommitOperation commitOperation)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Runs some external inline tools that could have beeen used in the pivot, but couldn't for technical reasons
         /// </summary>
         public virtual void RunPivotInline()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Recommend on a volume for the future OS boot, avoiding active partitions and reserved ones
         /// </summary>
         public virtual String RecommendVolumeForFutureOs(IWin32FileSystem win32FileSystem)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Try to swap volume letters
         /// </summary>
         public virtual bool SwapVolumeLetters(char sourceLetter, char targetLetter)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Assign C: to the future mount volume, if possible
         /// </summary>
         public virtual bool AssignLetterToFutureOsVolume()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Creates a file opened with pst support. If no support is found - the function
         /// returns the same file opener it was handed with.
         /// </summary>
         public virtual IFileOpener CreateFileOpenerWithPstSupport(IFileOpener innerOpener)
         {
             // Must return innerOpener unchanged when there is no pst support, so the result is
             // never a worse opener than the input.
             throw new NotImplementedException();
         }

         public virtual IWinPeApi GetWinPeApi()
         {
             throw new NotImplementedException();
         }
        
         /// <summary>
         /// Setup a page file for Win PE, where no page file is available
         /// </summary>
         public virtual bool CreatePageFile()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Fetches installation-related data from the registry
         /// </summary>
         public virtual IInstallationDetails GetInstallationDetails(string hivePrefix)
         {
             throw new NotImplementedException();
         }

         public virtual IBcdWmiUtils CreateBcdWmiUtils()
         {
             throw new NotImplementedException();
         }

         public virtual IManagementClass CreateManagementClass(string scope, string path)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets the disk numbers where all the future OS volumes are residing on
         /// </summary>
         public virtual uint RecommendDiskForFutureOs()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets the disk number where the boot partition resides, or a substitue disk number if that disk doesn't exist
         /// </summary>
         public virtual uint GetBootDiskOrSubstitute()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Searched for a volume on a disk which is suitable for system volume usage
         /// </summary>
         public virtual char SearchForSuitableVolumeOnDisk(uint diskNumber)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Gets a list of physical drives
         /// </summary>
         public virtual PhysicalDisk[] CollectPhysicalDisks()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Has no parameters, so the disk to repartition is chosen by the override. It throws in
         /// the base world.
         /// </summary>
         public virtual void RepartitionDisk()
         {
             throw new NotImplementedException();
         }

         public virtual void ReassignLogsToSystemVolume(DateTime timestamp)
         {
             throw new NotImplementedException();
         }


         public virtual IStorageWmiUtils GetStorageWmiUtils()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Routine called before a download is made for the first time on the machine
         /// </summary>
         public virtual void SetupEnvironmentForDownload()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Is this drive fit for collecting its info within installer operation
         /// </summary>
         public virtual bool ShouldCollectFixedDriveInfo(IDriveInfo info)
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Local-time counterpart of UtcNow, kept overridable so time can be controlled through
         /// the world.
         /// </summary>
         public virtual DateTime DateTimeNow()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Opens up the data directory for the administrator user
         /// </summary>
         public virtual void UnlockDataDirectory()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Checks whether or not the system we are running on is a Server OS
         /// </summary>
         public virtual bool IsServerOs()
         {
             throw new NotImplementedException();
         }
        
         /// <summary>
         /// Records log hives for the layers without bi
         /// </summary>
         public virtual void GenerateBiHivesForLayersWithoutBi()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// This function makes sure the default policy file exists in the data directory, for restore operations.
         /// </summary>
         public virtual void CopyDefaultPolicyToDataDir()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Creates the special path translator needed for explorer skeleton tree use
         /// </summary>
         public virtual IPathTranslator CreateBeeNucPathTranslator()
         {
             throw new NotImplementedException();
         }

         /// <summary>
         /// Creates ingredients without a base BI image underneath
         /// </summary>
         public virtual IImageIngredients CreateNoBiImageIngredients()
         {
             throw new NotImplementedException();
        }

        /// <summary>
        /// Given a sieve, create the complementary sieve
        /// </summary>
        public virtual ISieve CreateComplementarySieve(ISieve sieve)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sum a manifest to a sparse ephemeral manifest
        /// </summary>
        public virtual IStreamingManifest SumManifestToEphemeral(IStreamingManifest manifest, IStreamingManifest delta)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Remove deleted items from a given manifest to a given ephemeral manifest
        /// </summary>
        public virtual IStreamingManifest RemoveDeletedFromManifestToEphemeral(IStreamingManifest manifest, IStreamingManifest delta)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Diff between manifest to ephemeral manifest
        /// </summary>
        public virtual IStreamingManifest DeltaManifestToEphemeral(IStreamingManifest newer, IStreamingManifest older)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Prune with lineage operator to ephemeral manifest
        /// </summary>
        public virtual IStreamingManifest PruneWithLineageToEphemeral(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Prune from manifest op to ephemeral manifest
        /// </summary>
        public virtual IStreamingManifest PruneFromManifestToEphemeral(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Complete nop entries to an ephemeral manifest
        /// </summary>
        public virtual IStreamingManifest CompleteNopEntriesToEphemeral(IStreamingManifest target, IStreamingManifest source)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Create an ephemeral manifest
        /// </summary>
        public virtual IEphemeralManifest CreateEphemeralManifest()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a sieve which is a composition of the CVD sieve (predictor) and the prevs sieve
        /// </summary>
        public virtual ISieve CreateDllRedeemerSieve(IImageIngredients cvd, IImageIngredients[] previousLayers)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inteligently choose the correct platform string, according to our logic
        /// </summary>
        public virtual string ParsePlatform(string platform)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Clean conflicting pvd containers and files from a newManifest, that when copied over
        /// collide with oldManifest nodes.  Such occurences can happen when we 
        /// change image data only, and shift entries on the shortname space
        /// </summary>
        public virtual IStreamingManifest CleanConflictingShortNames(IStreamingManifest newManifest,
            IStreamingManifest oldManifest)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Create an empty manifest
        /// </summary>
        public virtual IManifest CreateManifest()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Given the certificate's full data, return a cert data stripped of a signature and other useless things
        /// </summary>
        public virtual byte[] ExtractCertificateRawData(byte[] fullCertificate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Updates the local notification settings in the local hive and in the persistent pushed policy location
        /// </summary>
        public virtual void UpdateNotificationPersistentConfiguration()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Do we want to treat this restore with a bare metal package
        /// </summary>
        public virtual bool NeedDayZero(IContainer container)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Remove invalid surrogate pairs from a string slice
        /// </summary>
        public virtual string FilterInvalidSurrogateCharacters(string input)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - associate the current process with the license CVD file
        /// </summary>
        public virtual void CreateLicenseBoard()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - register boot block cache frontend
        /// </summary>
        public virtual void RegisterBootBlock(string softwareHivePrefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - unregister boot block cache frontend
        /// </summary>
        public virtual void UnregisterBootBlock(string softwareHivePrefix)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fetch dynamic data from the WindowsUpdate database
        /// </summary>
        public virtual IWindowsUpdateInterviewer GetWindowsUpdateInterviewer()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes - create a <see cref="IStagingPathMangler"/> object.
        /// </summary>
        public virtual IStagingPathMangler CreateStagingPathMangler()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get a list of pending windows updates from the state repository
        /// </summary>
        public virtual IEnumerable<IPendingWindowsUpdate> GetPendingWindowsUpdates()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Yield an updated object, excluding layer capture foul deletes.
        /// </summary>        
        public virtual HiveDeleteList PruneFromDeleteList(HiveDeleteList deleteList, IHiveSieve layerCaptureSieve)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classess - find changes skewed in favor of the older manifest
        /// </summary>
        public virtual IStreamingManifest DeltaForLayerRecording(IStreamingManifest newer, IStreamingManifest older)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In derived classes creates a <see cref="IBranchReflectorAnomalyMonitor"/>.
        /// </summary>
        public virtual IBranchReflectorAnomalyMonitor GetBranchReflectorAnomalyMonitor()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
