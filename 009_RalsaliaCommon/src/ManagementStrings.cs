/*
 * Supplies the fixed English wording of a management console and its server-side messages, each as
 * a static method of one class. Most methods return a literal unchanged. The rest build a sentence
 * from caller values such as counts, names, ids, dates and flags, using string.Format or
 * concatenation, and a few return a template that still holds {0}-style placeholders for the
 * caller to fill. Some methods reuse other members (DoYouWishToContinue, CvdPolicyWithColon,
 * RecommendDeployingTheLayerAtMinimumToASingleCvd, GetRemovedNameString), so editing one of those
 * also changes the messages built on it. No call stores or changes anything; GetRemovedNamePostfix
 * also reads the clock, and inserted numbers and dates follow the current culture.
 */
namespace Ralsalia.Common
{
  using Ralsalia.Common.SerializedObjects;
  using System;

  /// <summary>
  /// A stateless holder of display text: each method takes only the values it inserts and returns a
  /// string built in code, and no member reads a resource file. Every message is therefore in
  /// English whatever the culture. Numbers and dates passed through string.Format are still
  /// formatted with the current thread culture, so the same call can give different digits or date
  /// order on different machines.
  /// </summary>
  public static class ManagementStrings
  {
    /// <summary>
    /// Unlike the methods below, these three are public const fields. C# copies a const value into
    /// every assembly that reads it when that assembly is built, so changing one of these texts
    /// only reaches other assemblies after they are rebuilt. Any code that compares against these
    /// names must use exactly the same characters, including the ampersand and spacing.
    /// </summary>
    public const string WinTenFlowName = "Windows 10";
    public const string WinEightFlowName = "Windows 8.0 & 8.1";
    public const string VistaSevenFlowName = "Windows 7";

    /// <summary>
    /// Returns the same two letters as TransactionId() further down. The two are separate literals,
    /// so changing the wording of one leaves the other as it is.
    /// </summary>
    public static string Id()
    {
      return "ID";
    }

    public static string Up()
    {
      return "Up";
    }

    public static string Down()
    {
      return "Down";
    }

    public static string On()
    {
      return "On";
    }

    public static string Off()
    {
      return "Off";
    }

    public static string Allow()
    {
      return "Allow";
    }

    /// <summary>
    /// VolumeUserState_Block() returns the same word from its own literal; changing one does not
    /// change the other.
    /// </summary>
    public static string Block()
    {
      return "Block";
    }

    public static string VersionMismatch()
    {
      return "Version mismatch";
    }

    public static string MongoIsDown()
    {
      return "Mongo service is down";
    }

    public static string MongoNotEnoughDiskSpace()
    {
      return "MongoDB is disabled because not enough disk space is available";
    }

    public static string UploadsSuspended()
    {
      return "Uploads are suspended, due to lack of disk space";
    }

    /// <summary>
    /// Both counts are longs written with the default general format, so there is no digit
    /// grouping: (3, 10) gives "3 of 10 licenses". Neither value is checked against the other, so a
    /// count above the total is printed as given.
    /// </summary>
    public static string N_Of_M_Licenses(long count, long total)
    {
      return string.Format("{0} of {1} licenses", count, total);
    }

    public static string ConnectionToServerFailed()
    {
      return "Connection to server failed";
    }

    public static string ServerAlreadyExists()
    {
      return "Server already exists";
    }

    public static string ConfigurationError()
    {
      return "Configuration error";
    }

    public static string UnknownHost()
    {
      return "Unknown Host";
    }

    /// <summary>
    /// The sentences are joined with Environment.NewLine, which is "\r\n" on Windows, and two of
    /// them come before the recommendation so that a blank line separates it. eventCount fills {0}
    /// and dayCount fills {1}: (4, 7) opens with "4 storage disconnects have been detected in the
    /// past 7 days."
    /// </summary>
    public static string InstallSecondManagementForHighAvailabilityDueToVolumeLoad(int eventCount, int dayCount)
    {
      return string.Format("{0} storage disconnects have been detected in the past {1} days." + Environment.NewLine + "Storage disconnects may cause data loss." + Environment.NewLine + Environment.NewLine + "EvteTo recommends installing multiple management servers and volumes for fault tolerance and data integrity.", eventCount, dayCount);
    }

    public static string InstallSecondManagementForHighAvailabilityDueToVolumeLoadTitle()
    {
      return "EvteTo Mirage might be at risk";
    }

    public static string EvtetoMirage()
    {
      return "EvteTo Mirage";
    }

    /// <summary>
    /// The quotes around the menu item are typographic single quotes, not ASCII apostrophes, so
    /// code that searches this text for a plain quote character will not find one.
    /// </summary>
    public static string AddServerExplanation()
    {
        return "In order to add a system, right click on the EvteTo Mirage node, and select ‘Add System’.";
    }

    public static string GettingStarted()
    {
      return "Getting Started";
    }

    public static string Remove()
    {
      return "Remove";
    }

    public static string RemoveFailed()
    {
      return "Remove Failed";
    }

    /// <summary>
    /// Ends with a space so that an action word can be added directly: YouAreAboutTo() + "remove"
    /// reads "You are about to remove". The follow-up question comes from DoYouWishToContinue, so
    /// callers usually join the two themselves.
    /// </summary>
    public static string YouAreAboutTo()
    {
      return "You are about to ";
    }

    /// <summary>
    /// CvdsHaveAssignmentsInProgress and YouAreGoingToAssignCvdPolicyForImageManagementOnly both
    /// append this text, so changing the wording here changes those two messages as well.
    /// </summary>
    public static string DoYouWishToContinue()
    {
      return "Do you wish to continue?";
    }

    /// <summary>
    /// count fills {0} and name fills {1} with one space between them, so (5, "CVDs") opens with
    /// "You are about to start migration on 5 CVDs." The rest uses "\n" breaks, leaves a blank line
    /// before the warning, and ends by saying what Yes and No will do, so the text only makes sense
    /// in a dialog that offers those two answers.
    /// </summary>
    public static string ApplyMigrationDescription(int count, string name)
    {
      return string.Format("You are about to start migration on {0} {1}.\n\nWARNING: Not all CVDs have completed the image download. Do you wish to start migration only on CVDs which have completed image download?\n\nChoose Yes to migrate CVDs which have completed image download.\nChoose No to migrate all CVDs.", count, name);
    }

    /// <summary>
    /// Like YouAreAboutTo, ends with a space so that an action word can follow directly, e.g.
    /// FailedTo() + "remove" gives "Failed to remove".
    /// </summary>
    public static string FailedTo()
    {
      return "Failed to ";
    }

    /// <summary>
    /// This method and the next differ only in their closing phrase: restore for the DR form,
    /// migrate to a new device for the HW form. The same DR/HW split runs through the summary
    /// methods below.
    /// </summary>
    public static string PleaseSelectACvdToDR()
    {
      return "Please select the CVD you would like to restore";
    }

    public static string PleaseSelectACvdToHW()
    {
      return "Please select the CVD you would like to migrate to a new device";
    }

    /// <summary>
    /// Both names are put inside single quotes. string.Format writes a null argument as empty text,
    /// so a missing device name shows as '' rather than throwing. OverwriteSummaryHW below differs
    /// only in the verb.
    /// </summary>
    public static string OverwriteSummaryDR(string cvdName, string deviceName)
    {
      return string.Format("CVD '{0}' will be restored to device '{1}'", cvdName, deviceName);
    }
    
    public static string OverwriteSummaryHW(string cvdName, string deviceName)
    {
      return string.Format("CVD '{0}' will be migrated to device '{1}'", cvdName, deviceName);
    }

    /// <summary>
    /// The BiLess pair adds a clause saying the target Windows image is kept. The BiLessUOnly pair
    /// further down limits the sentence to user data and settings. Each pair comes in a restore
    /// (DR) and a migrate (HW) form.
    /// </summary>
    public static string BiLessSummaryDR(string cvdName, string deviceName)
    {
      return string.Format("CVD '{0}' will be restored to device '{1}' while keeping target windows image", cvdName, deviceName);
    }

    public static string BiLessSummaryHW(string cvdName, string deviceName)
    {
      return string.Format("CVD '{0}' will be migrate to device '{1}' while keeping target windows image", cvdName, deviceName);
    }

    /// <summary>
    /// Only user data and settings are named here; the CVD and device names still go in single
    /// quotes through {0} and {1}, as in the other summaries.
    /// </summary>
    public static string BiLessUOnlySummaryDR(string cvdName, string deviceName)
    {
      return string.Format("CVD '{0}' user data and settings will be restored to device '{1}'", cvdName, deviceName);
    }

    public static string BiLessUOnlySummaryHW(string cvdName, string deviceName)
    {
      return string.Format("CVD '{0}' user data and settings will be migrated to device '{1}'", cvdName, deviceName);
    }

    /// <summary>
    /// Ends with a colon and a space because it is a label, and the chosen value is written right
    /// after it.
    /// </summary>
    public static string UseBaseLayer()
    {
      return "Use Base Layer: ";
    }
    
    /// <summary>
    /// Takes a single device name. The plural form below takes one string already holding all the
    /// names and adds no separators itself, so the caller must join the names first.
    /// </summary>
    public static string DeviceActivatedAndAssignedToANewCvd(string deviceName)
    {
      return string.Format("The device: {0}, will be activated and assigned to a new CVD", deviceName);
    }

    /// <summary>
    /// devicesNames is inserted as it is, so "PC-1, PC-2" gives "The devices: PC-1, PC-2, will be
    /// activated and assigned to a new CVD".
    /// </summary>
    public static string DevicesActivatedAndAssignedToANewCvd(string devicesNames)
    {
      return string.Format("The devices: {0}, will be activated and assigned to a new CVD", devicesNames);
    }

    public static string FollowingDevicesActivatedAndAssignedToANewCvd()
    {
      return "The following device(s) will be activated and assigned to a new CVD";
    }

    /// <summary>
    /// The count is inserted with no singular branch: 3 gives "3 devices will be activated and
    /// assigned to a new CVD".
    /// </summary>
    public static string MultipleDevicesActivatedAndAssignedToANewCvd(int numOfDevices)
    {
      return string.Format("{0} devices will be activated and assigned to a new CVD", numOfDevices);
    }

    public static string FollowingDevicesActivatedAndAssignedToANewReferenceCvd()
    {
      return "The following device(s) will be activated and assigned to a new reference CVD";
    }

    public static string MultipleDevicesActivatedAndAssignedToANewReferenceCvd(int numOfDevices)
    {
      return string.Format("{0} devices will be activated and assigned to a new reference CVD", numOfDevices);
    }

    /// <summary>
    /// Says "device" in the singular, unlike the two reference-CVD messages above that say
    /// "device(s)".
    /// </summary>
    public static string FollowingDevicesActivatedAndAssignedToANewReferenceCvdForAppCapture()
    {
      return "The following device will be activated and assigned to a new reference CVD for App Layer capture";
    }

    public static string CvdPolicy()
    {
      return "CVD Policy";
    }

    public static string A()
    {
      return "CVD Policy";
    }

    /// <summary>
    /// Also used as the prefix of the policy line in
    /// ReferenceCvdWillBeCreatedFromLayerWithDeviceAndPolicy, so changing the text here changes
    /// that message too.
    /// </summary>
    public static string CvdPolicyWithColon()
    {
      return "CVD Policy: ";
    }
    
    /// <summary>
    /// The "WithColon" labels all end in a colon and a space so that a value can be added directly:
    /// BaseLayerWithColon() + "Win10" reads "Base layer: Win10".
    /// </summary>
    public static string BaseLayerWithColon()
    {
      return "Base layer: ";
    }

    public static string VolumeWithColon()
    {
      return "Volume: ";
    }

    public static string PleaseSelectACvdPolicy()
    {
      return "Please select a CVD Policy to assign";
    }

    public static string SelectDefaultCvdPolicyToAssign()
    {
      // The tab name is wrapped in typographic quotes, like the text in AddServerExplanation.
      return "Please select a Default CVD Policy in ‘General’ tab.";
    }

    public static string PleaseSelectABaseLayer()
    {
      return "Please select a Base Layer";
    }

    public static string PleaseSelectABaseLayerBeforeCapture()
    {
      return "Please select a base layer to be assigned to the reference CVD";
    }

    public static string MaintainCurrentBaseLayer()
    {
      return "Maintain current Base Layer";
    }

    public static string PriorAssignmentIsAlreadyInProgress()
    {
      return "Prior assignment is already in progress.";
    }

    public static string AssignError()
    {
      return "Assign Error";
    }

    public static string AssignDevice()
    {
      return "Assign device";
    }

    /// <summary>
    /// The action name is inserted between single quotes, so "Assign" gives "...monitor the
    /// progress of the 'Assign' action?".
    /// </summary>
    public static string WouldYouLikeToSwitchToTheTaskListView(string action)
    {
      return string.Format("Would you like to switch to the Task List view to monitor the progress of the '{0}' action?", action);
    }

    public static string TheSelectedLayerIsInUseAndCannotBeRemoved()
    {
      return "The selected layer is in use and cannot be removed";
    }

    public static string RemoveLayer()
    {
      return "Remove Layer";
    }

    public static string TheSelectedLayersAreInUseAndCannotBeRemoved()
    {
      return "The selected layers are in use and cannot be removed";
    }

    public static string NoUpdatesRequired()
    {
      return "No updates required.";
    }
    
    /// <summary>
    /// The PvdId is written by string.Format, which uses the type's IFormattable or ToString
    /// output, so the id appears in whatever form that type produces. A null id leaves an empty gap
    /// after "CVD".
    /// </summary>
    public static string CvdCannotBeRemovedWhileTheAssignedDeviceIsSuspended(PvdId id)
    {
      return string.Format("CVD {0} cannot be removed while its assigned device is suspended.", id);
    }

    public static string RemoveError()
    {
      return "Remove Error";
    }

    public static string DeleteCvd()
    {
      return "Delete CVD";
    }

    /// <summary>
    /// Three lines split by "\n": the status, the effect of removing, and the question. The id is
    /// formatted the same way as in CvdCannotBeRemovedWhileTheAssignedDeviceIsSuspended.
    /// </summary>
    public static string TheDeviceAssociatedWithCvdIsBeingRestored(PvdId id)
    {
      return string.Format("Restore is in progress for CVD: {0}.\nRemoving the CVD will abort the restore.\nDo you wish to continue with the removal?", id);
    }

    public static string UpgradeCvdPolicy()
    {
      return "Upgrade CVD Policy";
    }

    public static string TheSelectedCvdPolicyIsInUseAndCannotBeRemoved()
    {
      return "The selected CVD Policy is in use and cannot be removed";
    }

    public static string RemoveCvdPolicy()
    {
      return "Remove CVD Policy";
    }

    public static string TheSelectedCvdPoliciesAreInUseAndCannotBeRemoved()
    {
      return "The selected CVD policies are in use and cannot be removed";
    }

    public static string LayerVersionFormatIsIncorrect()
    {
      return "Layer version format is incorrect";
    }

    public static string CaptureBaseLayer()
    {
      return "Capture Base Layer";
    }

    public static string CaptureAppLayer()
    {
      return "Capture App Layer";
    }

    public static string RunReport()
    {
      return "Run Report";
    }

    public static string StartAppLayerCapture()
    {
      return "Start App Layer capture";
    }

    public static string FinalizeAppLayerCapture()
    {
      return "Finalize App Layer Capture";
    }

    /// <summary>
    /// The folder is inserted first, then a literal backslash path. "C:\App" gives "...please see
    /// log: C:\App\logs\console.log for details."; a folder that already ends in a backslash gives
    /// a doubled separator.
    /// </summary>
    public static string ConsoleErrorOccurredSeeLogForDetails(string installationDirPath)
    {
      return string.Format("Console error occurred, please see log: {0}\\logs\\console.log for details.", installationDirPath);
    }

    public static string ApplicationError()
    {
      return "Application Error";
    }

    public static string AssignedSince()
    {
      return "Assigned Since";
    }

    public static string SuspendNetworkOperations()
    {
      return "Suspend Network Operations";
    }

    public static string ResumeNetworkOperations()
    {
      return "Resume Network Operations";
    }

    public static string GoToCvd()
    {
      return "Go to CVD";
    }

    public static string Activity()
    {
      return "Activity";
    }

    public static string Cvd()
    {
      return "CVD";
    }

    public static string CvdOrDevice()
    {
      return "CVD or device";
    }

    /// <summary>
    /// Ends with a space because it is a prefix: Old() + "Base Layer" reads "Old Base Layer".
    /// </summary>
    public static string Old()
    {
      return "Old ";
    }

    /// <summary>
    /// Colon, Space and Comma return single punctuation characters. None of them carries a trailing
    /// space, so callers add Space() themselves where they want one.
    /// </summary>
    public static string Colon()
    {
      return ":";
    }

    public static string Space()
    {
      return " ";
    }

    /// <summary>
    /// Joining names with this alone gives "a,b". The spaced form needs Comma() + Space().
    /// </summary>
    public static string Comma()
    {
      return ",";
    }

    public static string Download()
    {
      return "Download";
    }

    /// <summary>
    /// The Download and Upload headings follow the same "Name - Detail" pattern with a spaced
    /// hyphen, and the two groups match item by item (total size, size completed, total files,
    /// files completed).
    /// </summary>
    public static string DownloadTotalSize()
    {
      return "Download - Total Size";
    }

    public static string DownloadSizeCompleted()
    {
      return "Download - Size Completed";
    }

    public static string DownloadTotalFiles()
    {
      return "Download - Total Files";
    }

    public static string DownloadFilesCompleted()
    {
      return "Download - Files Completed";
    }

    public static string LastDownloadTime()
    {
      return "Last Download Time";
    }

    public static string Upload()
    {
      return "Upload";
    }

    public static string UploadTotalSize()
    {
      return "Upload - Total Size";
    }

    public static string UploadSizeCompleted()
    {
      return "Upload - Size Completed";
    }

    public static string UploadTotalFiles()
    {
      return "Upload - Total Files";
    }

    public static string UploadFilesCompleted()
    {
      return "Upload - Files Completed";
    }

    public static string NumberOfCvds()
    {
      return "Number of CVDs";
    }

    public static string UpdateCvdPolicy()
    {
      return "Update CVD Policy";
    }

    /// <summary>
    /// Two lines: the effect on CVDs that use older versions, then the standard question after a
    /// "\n" break.
    /// </summary>
    public static string YouAreAboutToUpdateAllCvdsWhichUsePreviousVersionsOfThisPolicy()
    {
      return "You are about to update all CVDs which use previous versions of this CVD Policy.\nDo you wish to continue?";
    }

    public static string CvdPolicies()
    {
      return "CVD Policies";
    }

    public static string Delete()
    {
      return "Delete";
    }

    public static string UpdateCvdsWithThisPolicyVersion()
    {
      return "Update CVDs to this Policy Version";
    }

    public static string AddCvdPolicy()
    {
      return "Add a CVD Policy";
    }

    public static string Name()
    {
      return "Name";
    }

    public static string Version()
    {
      return "Version";
    }

    public static string MongoVolumePath()
    {
      return "MongoDB Volume Path";
    }

    public static string Description()
    {
      return "Description";
    }

    public static string MoreDetails()
    {
      return "More Details";
    }

    public static string NumberOfAssignedCvds()
    {
      return "Number of Assigned CVDs";
    }

    public static string NumberOfAssignments()
    {
      return "Number of Layer Assignments";
    }

    public static string Edit()
    {
      return "Edit";
    }

    public static string Add()
    {
      return "Add";
    }

    /// <summary>
    /// The alarm texts from here to BrCacheMalfunctionAlarm are full sentences with no trailing
    /// punctuation, except where a period sits inside the text.
    /// </summary>
    public static string ClientNotEnoughDiskSpaceAlarm()
    {
      return "The endpoint does not have enough disk space";
    }

    public static string VssAlarm()
    {
      return "VSS is not working properly";
    }

    public static string NotEnoughDiskSpaceOnVolumeAlarm()
    {
      return "The client upload cannot be completed. Insufficient disk space in the storage";
    }

    public static string DownloadFailureAlarm()
    {
      return "The download operation has failed several times";
    }

    public static string UploadFailureAlarm()
    {
      return "The upload operation has failed several times";
    }

    public static string BrCacheMalfunctionAlarm()
    {
      return "Branch reflector cache location change failed";
    }

    public static string UpdateCvdsWithThisLayerVersion()
    {
      return "Update CVDs to this layer version";
    }

    public static string UpdateBaseLayer()
    {
      return "Update Base Layer";
    }

    public static string UpdateAppLayer()
    {
      return "Update App Layer";
    }

    public static string AssignBaseLayer()
    {
      return "Assign Base Layer";
    }

    public static string AssignAppLayers()
    {
      return "Assign App Layers";
    }

    public static string AssignBaseLayerToACollection()
    {
      return "Assign Base Layer to a Collection";
    }

    public static string AssignLayerToACollection()
    {
      return "Assign App Layer to a Collection";
    }

    public static string AssignCvdPolicy()
    {
      return "Assign CVD Policy";
    }

    public static string AssignCvdPolicyToACollection()
    {
      return "Assign CVD Policy to a Collection";
    }

    public static string DeleteACollection()
    {
      return "Delete a Collection";
    }

    public static string EditCollectionInfo()
    {
      return "Edit Collection Info";
    }

    public static string RemoveFromThisCollection()
    {
      return "Remove from this Collection";
    }

    public static string AddACollection()
    {
      return "Add a Collection";
    }

    /// <summary>
    /// The Dots variants return the same wording as their plain counterparts with three periods
    /// added: AssignBaseLayer(), UpdateAppLayers() and AssignCvdPolicy() give the same words
    /// without them.
    /// </summary>
    public static string AssignBaseLayerDots()
    {
      return "Assign Base Layer...";
    }
    
    public static string UpdateAppLayersDots()
    {
      return "Update App Layers...";
    }

    public static string AssignCvdPolicyDots()
    {
         return "Assign CVD Policy...";
    }

    /// <summary>
    /// entity is inserted as it is: "Layer" gives "Assign Layer to a Collection". A null entity
    /// gives "Assign  to a Collection", with two spaces.
    /// </summary>
    public static string AssignToACollection(string entity)
    {
      return string.Format("Assign {0} to a Collection", entity);
    }

    public static string RemoveFromCollection()
    {
      return "Remove from Collection";
    }

    /// <summary>
    /// Both collection prompts keep the question on the same line, separated by a space, unlike
    /// most confirmation texts here, which use "\n".
    /// </summary>
    public static string YouAreAboutToRemoveCvdsFromACollection()
    {
      return "You are about to remove CVDs from a collection. Do you wish to continue?";
    }

    public static string YouAreAboutToDeleteACollection()
    {
      return "You are about to delete a collection. Do you wish to continue?";
    }

    public static string GoToDevice()
    {
      return "Go to Device";
    }

    public static string DeleteFromInventory()
    {
      return "Delete from Inventory";
    }

    public static string Properties()
    {
      return "Properties";
    }

    public static string Collections()
    {
      return "Collections";
    }

    public static string Dynamic()
    {
      return "Dynamic";
    }

    public static string Static()
    {
      return "Static";
    }

    public static string AddToCollections()
    {
      return "Add to Collections";
    }

    public static string ManageCollections()
    {
      return "Manage Collections";
    }

    public static string TotalFiles()
    {
      return "Total Files";
    }

    public static string ChangedFiles()
    {
      return "Changed Files";
    }

    public static string MachineVersion()
    {
      return "Machine Version";
    }

    public static string DeleteAllAuditEvents()
    {
      return "Delete all Audit Events";
    }

    /// <summary>
    /// Two lines split by "\n"; the other delete-all prompts for system events follow the same
    /// shape.
    /// </summary>
    public static string YouAreAboutToDeleteAllAuditEvents()
    {
      return "You are about to delete all audit events.\nDo you wish to continue?";
    }

    public static string Time()
    {
      return "Time";
    }

    public static string Operation()
    {
      return "Operation";
    }

    public static string Details()
    {
      return "Details";
    }

    public static string UserName()
    {
      return "User Name";
    }

    public static string ShowEvent()
    {
      return "Show Event";
    }

    public static string Acknowledge()
    {
      return "Acknowledge";
    }

    public static string Reinstate()
    {
      return "Reinstate";
    }

    public static string DeleteEvents()
    {
      return "Delete Events";
    }

    public static string YouAreAboutToDeleteAllSystemEvents()
    {
      return "You are about to delete all system events.\nDo you wish to continue?";
    }

    public static string Count()
    {
      return "Count";
    }

    public static string Acknowledged()
    {
      return "Acknowledged";
    }

    public static string FirstSeen()
    {
      return "First Seen";
    }

    /// <summary>
    /// Capitalised "Device Id", while CvdId() returns "CVD Id"; both differ from the all-capital
    /// "ID" given by Id().
    /// </summary>
    public static string DeviceId()
    {
      return "Device Id";
    }

    public static string CvdId()
    {
      return "CVD Id";
    }

    public static string Severity()
    {
      return "Severity";
    }

    public static string Source()
    {
      return "Source";
    }

    public static string Type()
    {
      return "Type";
    }

    public static string ReportType()
    {
      return "Report Type";
    }

    public static string ReportTemplateType()
    {
      return "Report Template Type";
    }

    public static string Pending()
    {
      return "Pending";
    }

    public static string PendingDevices()
    {
      return "Pending Devices";
    }

    public static string ProblematicCvds()
    {
      return "Problematic CVDs";
    }

    /// <summary>
    /// The address is inserted unchanged and is not checked, so any host text or an empty string
    /// can appear after "address:".
    /// </summary>
    public static string ServerCommunicationError(string serverIp)
    {
      return string.Format("Server communication error, address: {0}", serverIp);
    }

    public static string ServerConnection()
    {
      return "Server Connection";
    }

    public static string AccessIsDenied()
    {
      return "Access is denied.";
    }

    public static string SecurityError()
    {
      return "Security error";
    }

    /// <summary>
    /// The name goes inside parentheses after a fixed label. A null name gives empty parentheses,
    /// because string.Format writes null as empty text.
    /// </summary>
    public static string EvteToMirageServerName(string name)
    {
        return string.Format("EvteTo Mirage System ({0})", name);
    }
    
    /// <summary>
    /// The leading " - " is there because this is a suffix appended to a server display name, for
    /// example EvteToMirageServerName(x) + CommunicationError(). The same applies to
    /// AuthorizationError, ServerDown and Connecting.
    /// </summary>
    public static string CommunicationError()
    {
      return " - Communication Error";
    }

    public static string AuthorizationError()
    {
      return " - Authorization Error";
    }

    public static string ServerDown()
    {
      return " - Server Down";
    }

    public static string Devices()
    {
      return "Devices";
    }

    /// <summary>
    /// The label form of Devices(), with a colon and a trailing space so that a list of names can
    /// follow.
    /// </summary>
    public static string DevicesWithColon()
    {
      return "Devices: ";
    }

    public static string AssignedDevices()
    {
      return "Assigned Devices";
    }

    public static string TaskMonitoring()
    {
      return "Task Monitoring";
    }

    public static string EventLog()
    {
      return "Event Log";
    }

    public static string Logs()
    {
      return "Logs";
    }

    public static string UsersAndRoles()
    {
      return "Users and Roles";
    }

    public static string Cvds()
    {
      return "CVDs";
    }

    public static string Inventory()
    {
      return "Inventory";
    }

    public static string ImageComposer()
    {
      return "Image Composer";
    }

    public static string ReferenceCvds()
    {
      return "Reference CVDs";
    }

    public static string TransactionLog()
    {
      return "Transaction Log";
    }

    public static string CvdPolicyName()
    {
      return "CVD Policy Name";
    }

    public static string TotalSize()
    {
      return "Total Size";
    }

    public static string LastUploadTime()
    {
      return "Last Upload Time";
    }

    public static string ConnectionState()
    {
      return "Connection State";
    }

    public static string AlarmState()
    {
      return "Alarm State";
    }

    public static string UpdateCvds()
    {
      return "Update CVDs";
    }
    
    public static string UpdateCvd()
    {
      return "Update CVD";
    }

    public static string RemoveServer()
    {
        return "Remove System";
    }

    public static string Dashboard()
    {
      return "Dashboard";
    }

    public static string ManagerJournal()
    {
      return "Manager Journal";
    }

    public static string Rejected()
    {
      return "Rejected";
    }

    public static string RejectedDevices()
    {
      return "Rejected Devices";
    }

    public static string LastConnectionTime()
    {
      return "Last Connection Time";
    }

    public static string Guid()
    {
      return "GUID";
    }

    public static string Hal()
    {
      return "HAL";
    }

    public static string Model()
    {
      return "Model";
    }

    public static string SerialNumber()
    {
      return "Serial Number";
    }

    public static string MirageId()
    {
      return "Mirage ID";
    }

    public static string Vendor()
    {
      return "Vendor";
    }

    public static string PendingSince()
    {
      return "Pending Since";
    }

    public static string Assign()
    {
      return "Assign";
    }

    public static string Reject()
    {
      return "Reject";
    }

    public static string Restore()
    {
      return "Restore";
    }

    public static string ConfirmRestore()
    {
      return "Confirm Restore";
    }

    public static string ForceUpload()
    {
      return "Force Upload";
    }

    /// <summary>
    /// The same words as ForceUpload() in lower case, for use inside a sentence; it is a separate
    /// literal and does not follow changes to ForceUpload().
    /// </summary>
    public static string ForceUpload_lowerCase()
    {
      return "force upload";
    }

    public static string PendingState()
    {
      return "Pending State";
    }

    public static string PendingAssignment()
    {
      return "Pending assignment";
    }

    public static string PendingToken()
    {
      return "Pending token";
    }

    public static string PendingRegistration()
    {
      return "Pending registration";
    }

    public static string PendingCvdCreation()
    {
      return "Pending CVD creation";
    }

    public static string PendingRestore()
    {
      return "Pending restore";
    }

    public static string LayerCaptureIsAlreadyInProgress()
    {
      return "Layer capture is already in progress";
    }

    public static string CvdRemovalIsInProgress()
    {
      return "CVD removal is in progress";
    }

    public static string RejectedSince()
    {
      return "Rejected Since";
    }

    /// <summary>
    /// The singular warning; the next method is the plural form for several groups. Both end with
    /// the same sentence about authentication being disabled.
    /// </summary>
    public static string WarningThisIsTheLastGroupConfiguredForTheAdministratorRole()
    {
      return "WARNING: This is the last group configured for the Administrator role. If removed, management authentication will be DISABLED.";
    }

    public static string WarningTheseAreLastGroupsConfiguredForTheAdministratorRole()
    {
      return "WARNING: These are the last groups configured for the Administrator role. If removed, management authentication will be DISABLED.";
    }

    public static string AddAGroup()
    {
      return "Add a Group";
    }

    public static string AddSystem()
    {
        return "Add System";
    }

    public static string AddLocalHostSystem()
    {
        return "Add System on localhost";
    }

    public static string Status()
    {
      return "Status";
    }

    public static string StatusType()
    {
      return "Status Type";
    }

    public static string Entity()
    {
      return "Entity";
    }

    public static string Progress()
    {
      return "Progress";
    }

    public static string OpenTime()
    {
      return "Open Time";
    }

    public static string CloseTime()
    {
      return "Close Time";
    }

    public static string StartTime()
    {
      return "Start Time";
    }

    public static string EndTime()
    {
      return "End Time";
    }

    public static string Duration()
    {
      return "Duration";
    }

    public static string Size()
    {
      return "Size";
    }

    public static string DataTransferred()
    {
      return "Data Transferred";
    }

    public static string BrTransfer()
    {
      return "Branch Reflector Transfer";
    }

    public static string MajorVersion()
    {
      return "Major Version";
    }

    public static string MinorVersion()
    {
      return "Minor Version";
    }

    public static string Savings()
    {
      return "Savings";
    }

    public static string Equals()
    {
      return "Equals";
    }

    public static string GreaterThan()
    {
      return "Greater than";
    }

    public static string Contains()
    {
      return "Contains";
    }

    public static string LessThan()
    {
      return "Less than";
    }

    public static string DoesntContain()
    {
      return "Doesn't contain";
    }

    public static string DoesntEqual()
    {
     return "Doesn't equal";
    }

    public static string BeginsWith()
    {
      return "Begins with";
    }

    public static string EndsWith()
    {
      return "Ends with";
    }

    public static string GreaterThanOrEquals()
    {
      return "Greater than or equals";
    }

    public static string LessThanOrEquals()
    {
      return "Less than or equals";
    }

    /// <summary>
    /// Lower-case, unlike most state words here, so it can stand inside a sentence.
    /// </summary>
    public static string suspended()
    {
      return "suspended";
    }
    
    public static string Connected()
    {
      return "Connected";
    }

    public static string Disconnected()
    {
      return "Disconnected";
    }

    public static string AlarmOn()
    {
      return "Alarm On";
    }

    /// <summary>
    /// Returns "No Alarm", not the words in its name, while AlarmOn() returns "Alarm On".
    /// </summary>
    public static string AlarmOff()
    {
      return "No Alarm";
    }

    public static string InProgress()
    {
      return "In Progress";
    }

    public static string RestorePrefetch()
    {
      return "Restore - Prefetch";
    }

    public static string RestoreStreaming()
    {
      return "Restore - Streaming";
    }

    public static string UploadIncrementalChanges()
    {
      return "Upload Incremental Changes";
    }

    public static string Internal()
    {
      return "Internal";
    }

    public static string AssignAnExistingCvdToDevice()
    {
      return "Assign an existing CVD to device";
    }

    public static string RemovalOfTheSelectedGroupsWillLockYouOut()
    {
      return "Removal of the selected groups will lock you out of management access. Operation aborted.";
    }

    public static string GoToTransactions()
    {
      return "Go to Transactions";
    }

    public static string DeleteAllAcknowledged()
    {
      return "Delete all Acknowledged";
    }

    public static string YouAreAboutToDeleteAllAcknowledgedSystemEvents()
    {
      return "You are about to delete all acknowledged system events.\nDo you wish to continue?";
    }

    public static string CvdPolicyVersion()
    {
      return "CVD Policy Version";
    }

    public static string ImportCvdPolicy()
    {
      return "Import CVD Policy";
    }

    public static string CouldNotReadFromFileSeeLogForErrors()
    {
      return "Could not read from file. See log for errors";
    }

    public static string PendingBaseLayer()
    {
      return "Pending Base Layer";
    }

    public static string PendingBaseLayerName()
    {
      return "Pending Base Layer Name";
    }

    public static string PendingBaseLayerVersion()
    {
      return "Pending Base Layer Version";
    }

    public static string CentralizeEndpoint()
    {
      return "Centralize Endpoint";
    }

    public static string AddCollection()
    {
      return "Add Collection";
    }

    public static string CreateCvdCollection()
    {
      return "Create CVD collection";
    }

    public static string CreateANewCvdPolicy()
    {
      return "Create a new CVD Policy";
    }

    /// <summary>
    /// In the C# literal "\\" is one backslash, so the user sees DOMAIN\group.
    /// </summary>
    public static string AddAnActiveDirectoryGroupToThisRole()
    {
      return "Add an Active Directory group to this role. Use name format: DOMAIN\\group";
    }

    public static string PleaseChooseTheCollectionsToAddTheSelectedCvdsTo()
    {
      return "Please choose the collections to add the selected CVDs to:";
    }

    public static string EditLayerInfo()
    {
      return "Edit Layer Info";
    }

    public static string ChangeLayerNameOrDescription()
    {
      return "Change layer name or description";
    }

    public static string ChangeCollectionNameOrDescription()
    {
      return "Change collection name or description";
    }

    public static string EditCvdPolicyPropertiesOrCreateANewVersionOfThisCvdPolicy()
    {
      return "Edit CVD Policy properties or create a new version of this CVD Policy";
    }

    public static string CvdPolicyDetails()
    {
      return "CVD Policy Details";
    }

    public static string LicenseHasExpired()
    {
      return "License has expired";
    }

    public static string ConfigureEvteToMirageManagementServerDetails()
    {
        return "Configure EvteTo Mirage Management Server Details";
    }

    public static string ServerConfiguration()
    {
      return "Server Configuration";
    }

    public static string GatewayServerConfiguration()
    {
      return "Mirage Gateway Configuration";
    }

    public static string ThereAreEmptyInvalidFields()
    {
      return "There are empty/invalid fields";
    }

    public static string Failed()
    {
      return "Failed";
    }

    public static string Failing()
    {
      return "Failing";
    }

    public static string OneOfTheSelectedPoliciesIsInUseAndCannotBeRemoved()
    {
      return "One of the selected policies is in use and cannot be removed";
    }

    public static string SomeOfTheSelectedPoliciesAreInUseAndCannotBeRemoved()
    {
      return "Some of the selected policies are in use and cannot be removed";
    }

    public static string OneOfTheSelectedLayersIsInUseAndCannotBeRemoved()
    {
      return "One of the selected layers is in use and cannot be removed";
    }

    public static string SomeOfTheSelectedLayersAreInUseAndCannotBeRemoved()
    {
      return "Some of the selected layers are in use and cannot be removed";
    }

    public static string CvdHasNotCompletedEndpointCentralization()
    {
      return "CVD has not completed endpoint centralization.\nPlease remove the CVD or wait for the process to complete.";
    }

    public static string SyncDevice()
    {
      return "Sync Device";
    }

    public static string RestartDevice()
    {
      return "Restart Device";
    }

    public static string LicenseCapacityReached()
    {
      return "License capacity reached";
    }

    public static string FileLevelRestore()
    {
      return "File Level Restore";
    }

    /// <summary>
    /// Every part is a literal joined with +, so the whole notice is one constant string.
    /// Paragraphs are split by "\n\n", and some sentences carry their own "\n" in the middle, so
    /// line breaks are fixed in the text rather than left to word wrap. The text also contains
    /// typographic quotes and apostrophes.
    /// </summary>
    public static string LicenseNotice()
    {
        return "Important notice:\n\n" +
            "The Evaluation License has expired and the Management features of this sample product are now disabled.\n" +
            "In order to extend the evaluation period and obtain access to continued use of this sample product, please contact " +
            "EvteTo support at: http://www.vendor.example/go/mirage/support.\n" +
            "Alternatively, you may purchase the license to continue using the commercial version of the product by contacting EvteTo sales at: " +
            "http://www.vendor.example/contact/contact_sales.html.\n\n" +
            "If the evaluation period is not extended and you do not purchase a license to use the commercial version of the software,\n" +
            "you must uninstall the sample product from all user’s computers, servers and system and otherwise comply with the other " +
            "provisions of the End User License Agreement relating to termination agreement.\n\n" +
            "EvteTo will not be responsible in any manner, under any theory of law or in equity, for any damages of any nature caused to " +
            "user and/or to its computers,\nservers and/or systems due to user’s failure to comply with the End User License Agreement and/or due to cessation" +
            " of the functioning of the “Management” features of this sample product.";
    }

    public static string EnforceAllLayers()
    {
      return "Enforce All Layers";
    }

    /// <summary>
    /// Starts a run of View/Support/Manage permission labels. Their capitalisation differs ("View
    /// CVDs" against "View devices", "Manage security roles"), so text compared against them must
    /// match exactly.
    /// </summary>
    public static string ViewCvds()
    {
      return "View CVDs";
    }

    public static string SupportCvds()
    {
      return "Support CVDs";
    }

    public static string ManageCvds()
    {
      return "Manage CVDs";
    }

    public static string ViewDevices()
    {
      return "View devices";
    }

    public static string SupportDevices()
    {
      return "Support devices";
    }

    public static string ManageDevices()
    {
      return "Manage devices";
    }

    public static string ViewLayers()
    {
      return "View Layers";
    }

    public static string ManageLayers()
    {
      return "Manage Layers";
    }

    public static string ViewCvdPolicies()
    {
      return "View CVD policies";
    }

    public static string ManageCvdPolicies()
    {
      return "Manage CVD policies";
    }

    public static string ViewEvents()
    {
      return "View events";
    }

    public static string ManageEvents()
    {
      return "Manage events";
    }

    public static string ViewTransactions()
    {
      return "View transactions";
    }

    public static string ManageTransactions()
    {
      return "Manage transactions";
    }

    public static string ViewUsersAndRoles()
    {
      return "View users and roles";
    }

    public static string ManageSecurityRoles()
    {
      return "Manage security roles";
    }

    public static string ManageSecurityGroups()
    {
      return "Manage security groups";
    }

    public static string ViewTasks()
    {
      return "View tasks";
    }

    public static string ManageTasks()
    {
      return "Manage tasks";
    }

    public static string ViewConfiguration()
    {
      return "View configuration";
    }

    public static string ManageConfiguration()
    {
      return "Manage configuration";
    }

    public static string ViewMinimalRestoreSet()
    {
      return "View minimal restore set";
    }

    public static string ManageMinimalRestoreSet()
    {
      return "Manage minimal restore set";
    }

    public static string ViewDashboard()
    {
      return "View dashboard";
    }

    public static string ViewServerStatus()
    {
      return "View server status";
    }

    public static string ManageCollectionCvds()
    {
      return "Manage collection CVDs";
    }

    public static string ConnectingToActiveDirectoryPleaseWait()
    {
      return "Connecting to Active Directory. Please wait...";
    }

    public static string AddARole()
    {
      return "Add a Role";
    }

    public static string Save()
    {
      return "Save";
    }

    public static string Revert()
    {
      return "Revert";
    }

    public static string EditRole()
    {
      return "Edit Role";
    }

    /// <summary>
    /// The warning and the question are on separate lines, split by "\n".
    /// </summary>
    public static string PermissionsYouChangedWereNotSaved()
    {
      return "Permissions you've changed were not saved and will be lost.\nDo you wish to continue?";
    }

    public static string PermissionsWereChanged()
    {
      return "Permissions were changed.\nWhould you like to save them?";
    }

    public static string NumberOfPendingCvds()
    {
      return "Number of Pending CVDs";
    }

    public static string Date()
    {
      return "Date";
    }

    public static string ReportDate()
    {
      return "Date Created";
    }

    public static string MachineName()
    {
      return "Machine Name";
    }

    /// <summary>
    /// Each Version is written through its ToString, which prints only the parts that were set: new
    /// Version(5, 9) shows as '5.9'. A null Version shows as ''. The two versions sit on their own
    /// lines after a blank line.
    /// </summary>
    public static string ConsoleAndServerVersionsDoNotMatch(Version consoleVersion, Version serverVersion)
    {
        return string.Format("Console and Server versions do not match.\n\nConsole version '{0}'\nServer version '{1}'", consoleVersion, serverVersion);
    }

    public static string CanceledByUser()
    {
      return "Canceled by user";
    }

    public static string PleaseSelectPendingDevicesForCentralization()
    {
      return "Please select pending devices for centralization";
    }

    public static string PleaseSelectPendingDeviceForTheNewReferenceCVD()
    {
      return "Please select pending device for the new reference CVD";
    }

    public static string CommonWizards()
    {
      return "Common Wizards";
    }

    public static string WebConsole()
    {
        return "New Web Console";
    }

    /// <summary>
    /// Uses Environment.NewLine between its three sentences; the second sentence keeps a space
    /// before its line break.
    /// </summary>
    public static string WebConsoleExplanation()
    {
        return "Check out the new EvteTo Mirage Web Management Console." + Environment.NewLine +
            "To take advantage of new features and enjoy an improved user experience, install the EvteTo Mirage Web Management Console. " + Environment.NewLine +
            "For additional information about the new EvteTo Mirage Web Management Console refer to the EvteTo Mirage Web Manager Guide.";
    }

    public static string Wizards()
    {
      return "Wizards";
    }

    public static string Refresh()
    {
      return "Refresh";
    }

    public static string DeleteRole()
    {
      return "Delete Role";
    }

    public static string SelectARoleToDelete()
    {
      return "Select a role to delete";
    }

    public static string RoleToDelete()
    {
      return "Role to delete:";
    }

    public static string SelectARoleToEdit()
    {
      return "Select a role to edit";
    }

    public static string RoleToEdit()
    {
      return "Role to edit:";
    }

    public static string SetFactoryPolicy()
    {
      return "Set factory policy";
    }

    public static string ViewReferenceCvds()
    {
      return "View reference CVDs";
    }

    public static string ManageReferenceCvds()
    {
      return "Manage reference CVDs";
    }

    public static string PleaseSelectADeviceHW()
    {
      return "Please select the device you would like to migrate the CVD to. Only devices compatible with the selected CVD will be listed below.";
    }

    public static string PleaseSelectADeviceDRNewDevice()
    {
      return "Please select the device you would like to restore the CVD to. Only devices to which the CVD can be restored to are listed.";
    }

    public static string PleaseSelectADeviceDRExistingDevice()
    {
      return "Please select the device you would like to proceed with for the restore operation. Only devices that are recognized as connected to CVDs and are pending restore will be listed below.";
    }

    public static string PleaseSelectADeviceFromThePendingList()
    {
      return "Please select a device from the pending list";
    }

    public static string PleaseSelectAReferenceCvd()
    {
      return "Please select a reference CVD";
    }

    public static string PleaseChooseWhetherToCreateANewLayerOrUpdateAnExistingLayer()
    {
      return "Please choose whether to create a new layer or update an existing layer";
    }

    public static string ALayerWillBeCapturedFromANewReferenceCvd()
    {
      return "A layer will be captured from a new reference CVD";
    }

    public static string ALayerWillBeCapturedFromAnExistingReferenceCvd()
    {
      return "A layer will be captured from an existing reference CVD";
    }

    public static string CvdWithColon()
    {
      return "CVD: ";
    }

    public static string ErrorCapturingLayer()
    {
      return "Error capturing Layer";
    }

    public static string CvdHistory()
    {
      return "CVD History";
    }

    public static string ViewHistory()
    {
      return "View History";
    }

    public static string Connecting()
    {
      return " - Connecting";
    }

    public static string CompareProgramsWithLayers()
    {
      return "Compare programs with Layers";
    }

    public static string SelectALayer()
    {
      return "Please select a Layer";
    }

    public static string SelectALayerToCompareProgramsWith()
    {
      return "Compare program files with layer";
    }

    public static string RevertToSnapshot()
    {
      return "Revert to Snapshot...";
    }

    public static string RevertCvdToSnapshot()
    {
      return "Revert CVD to snapshot";
    }

    public static string NoSnapshotsAvailableForThisCvd()
    {
      return "No snapshots available for this CVD";
    }

    public static string SelectASnapshotToRevertTheCvdTo()
    {
      return "Select a snapshot to revert the CVD to";
    }

    public static string AddLayerRules()
    {
      return "Add Layer Rules";
    }

    public static string LayerRulesDetails()
    {
      return "Layer Rules Details";
    }

    public static string ViewLayerRules()
    {
      return "View Layer rules";
    }

    public static string ManageLayerRules()
    {
      return "Manage Layer rules";
    }

    public static string RevertCvd()
    {
      return "Revert CVD";
    }

    public static string Default()
    {
      return "Default";
    }

    public static string Draft()
    {
      return "Draft";
    }

    public static string Obsolete()
    {
      return "Obsolete";
    }

    public static string LayerRules()
    {
      return "Layer Rules";
    }

    public static string LayerRulesColon()
    {
      return "Layer Rules: ";
    }

    public static string UseTheFollowingSummaryToCompareDriveVolumes()
    {
      return "Use the following summary to compare drive volumes and capacities between the current endpoint and the configuration saved at the CVD";
    }

    public static string SetAsDefault()
    {
      return "Set As Default";
    }

    public static string AddARulesDraft()
    {
      return "Add a Rules Draft";
    }

    public static string CvdAndDeviceMismatchesFound()
    {
      return "CVD and Device mismatches found";
    }

    public static string TestRulesDraft()
    {
      return "Test Rules Draft";
    }

    public static string WaitForLayerDownload()
    {
      return "Wait for the Layer download to complete";
    }

    public static string Cleaning()
    {
      return "Cleaning";
    }

    public static string Done()
    {
      return "Done";
    }

    /// <summary>
    /// The three names are each in single quotes, and the sentence ends without a period.
    /// AndAppLayer below returns a clause that starts with a space, so it can be added directly
    /// after this one.
    /// </summary>
    public static string YouAreAboutToTestRulesDraftNWithCvdAndBaseLayer(string rulesDraftName, string cvdName, string baseImageName)
    {
      return string.Format("You are about to test rules draft '{0}' with CVD '{1}' and Base Layer '{2}'", rulesDraftName, cvdName, baseImageName);
    }
    
    /// <summary>
    /// "App1" gives " and App Layer 'App1'", with the leading space included.
    /// </summary>
    public static string AndAppLayer(string appName)
    {
      return string.Format(" and App Layer '{0}'", appName);
    }

    public static string CvdPolicyNameCannotBeEmpty()
    {
      return "CVD Policy name cannot be empty";
    }

    public static string UploadIntervalShouldBeNumeric()
    {
      return "Upload interval should be numeric";
    }

    public static string VolumesAreNotInTheCorrectFormat()
    {
      return "Volumes are not in the correct format";
    }

    public static string Or()
    {
      return "OR";
    }

    public static string And()
    {
      return "AND";
    }

    public static string YouAreAboutToDeleteAllSystemEventsMatchingTheSelectedFilters()
    {
      return "You are about to delete all system events matching the selected filters.\nDo you wish to continue?";
    }

    public static string Nor()
    {
      return "NOR";
    }

    public static string Nand()
    {
      return "NAND";
    }

    /// <summary>
    /// Returns "Unique files", not the words in its name.
    /// </summary>
    public static string TotalFilesAfterDedup()
    {
      return "Unique files";
    }

    public static string DataSizeAfterFileDedup()
    {
      return "Size After File Dedup";
    }

    public static string DataSizeAfterBlockDedup()
    {
      return "Size After Block Dedup";
    }

    public static string Build()
    {
      return "Build";
    }

    /// <summary>
    /// The single-CVD form puts the name with no quotes. The next method takes a count instead and
    /// always uses the plural "CVDs".
    /// </summary>
    public static string YouAreAboutToEnforceAllLayersOnCvdN(string cvdName)
    {
      return string.Format("You are about to enforce all Layers on CVD {0}", cvdName);
    }

    /// <summary>
    /// 3 gives "You are about to enforce all Layers on 3 CVDs".
    /// </summary>
    public static string YouAreAboutToEnforceAllLayersOnNCvds(int cvdsCount)
    {
      return string.Format("You are about to enforce all Layers on {0} CVDs", cvdsCount);
    }

    public static string CurrentBaseLayer()
    {
      return "Current Base Layer: ";
    }

    public static string CurrentAppLayer()
    {
      return "Current App Layer: ";
    }

    public static string RevertError()
    {
      return "Revert Error";
    }

    public static string LayerVerification()
    {
      return "Layer Verification";
    }

    public static string LayerCaching()
    {
      return "Layer Caching";
    }

    public static string TransactionTypeDriversAndToolsCachingCaching()
    {
        return "Branch Reflector caching drivers and tools.";
    }

    public static string DeviceVersion()
    {
      return "Device Version";
    }

    public static string DeviceModel()
    {
      return "Device Model";
    }

    public static string DeviceVendor()
    {
      return "Device Vendor";
    }

    public static string DeviceOs()
    {
      return "Device OS";
    }

    public static string YouAreAboutToEnforceAllLayersToAllCvdsInTheCollection()
    {
      return "You are about to enforce all Layers to all CVDs in the collection";
    }

    public static string Clone()
    {
      return "Clone";
    }

    public static string RecommendDeployingTheLayerAtMinimumToASingleCvd()
    {
      return "EvteTo recommends that you successfully test the layer on at least one CVD, before deploying it to a larger set";
    }

    /// <summary>
    /// Adds ", " a "\n" break and the question to the sentence above, so the result reads
    /// "...before deploying it to a larger set, " then a new line with "Do you wish to continue?".
    /// The space before the break is kept in the text.
    /// </summary>
    public static string RecommendDeployingTheLayerAtMinimumToASingleCvdDoYouWishToContinue()
    {
      return RecommendDeployingTheLayerAtMinimumToASingleCvd() + ", \nDo you wish to continue?";
    }

    public static string CollectionIsEmpty()
    {
      return "Collection is empty";
    }

    public static string ChooseCollectionToAddRemoveTheCvdFrom()
    {
      return "Choose collection to add/remove the CVD from";
    }

    public static string RunningValidationsDots()
    {
      return "Running Validations...";
    }

    public static string RunningValidations()
    {
      return "Running Validations";
    }

    /// <summary>
    /// The machine name goes in single quotes: "PC-7" gives "Restore Device 'PC-7'".
    /// </summary>
    public static string RestoreDevice(string machineName)
    {
      return string.Format("Restore Device '{0}'", machineName);
    }

    /// <summary>
    /// The DateTime is written with its default general format in the current culture, so the order
    /// of day, month and time, and the separators, depend on the machine. The method does not
    /// convert between UTC and local time; it shows the value as passed.
    /// </summary>
    public static string RevertCvdToSnapshotFrom(string cvdName, DateTime snapshotDateTime)
    {
      return string.Format("Revert CVD '{0}' to snapshot from {1}", cvdName, snapshotDateTime);
    }

    public static string SelectCvdToUseForTestingLayerRules()
    {
      return "Select CVD to use for testing Layer Rules draft";
    }

    public static string SelectBaseLayerToUseForTestingLayerRulesDraft()
    {
      return "Select a Base Layer to use for testing Layer Rules draft";
    }

    public static string SelectAppLayerToUseForTestingLayerRulesDraft()
    {
      return "Select an App Layer to use for testing Layer Rules draft";
    }

    public static string CancelPendingLayers()
    {
      return "Cancel Pending Layers";
    }

    /// <summary>
    /// Ends with ",\n" before the question, so the question starts on a new line after a trailing
    /// comma. The count form below has the same shape.
    /// </summary>
    public static string YouAreAboutToCancelAllLayersDownloadOnCvdN(string cvdName)
    {
      return string.Format("You are about to cancel all Layer downloads on CVD {0},\nDo you wish to continue?", cvdName);
    }

    public static string YouAreAboutToCancelAllLayersDownloadOnNCvds(int cvdsNum)
    {
      return string.Format("You are about to cancel all Layer downloads on {0} CVDs,\nDo you wish to continue?", cvdsNum);
    }

    public static string CreateANewReferenceCvd()
    {
      return "Create a new Reference CVD";
    }

    public static string ReAssignAnExistingCvd()
    {
      return "Re-assign an existing CVD";
    }

    public static string ChooseWhetherYouWouldLikeToChangeTheCollections()
    {
      return "Choose whether you would like to change the collections";
    }

    public static string LayerRulesNameCannotBeEmpty()
    {
      return "Layer rules name cannot be empty";
    }

    public static string ImportLayerRules()
    {
      return "Import Layer Rules";
    }

    public static string CreateANewLayerRules()
    {
      return "Create new Layer rules";
    }

    public static string EditLayerRulesDetails()
    {
      return "Edit Layer rules details";
    }

    public static string EditRegistryKey()
    {
      return "Edit Registry Key";
    }

    public static string EditRegistryKeyToDelete()
    {
      return "Edit Registry Key to Delete";
    }

    /// <summary>
    /// basePath is inserted just before the final period on the second line; a path that ends with
    /// a period gives two periods.
    /// </summary>
    public static string EditThePathToTheRegistryKeyToDeletepathShouldBeRelativeTo(string basePath)
    {
      return string.Format("Edit the path of the registry key to delete.\nPath should be relative to {0}.", basePath);
    }

    public static string EditRegistryValue()
    {
      return "Edit Registry Value";
    }

    public static string EditRegistryValueToDelete()
    {
      return "Edit Registry Value to Delete";
    }

    /// <summary>
    /// Same pattern as the key form above, but the second line speaks of expressions rather than a
    /// path.
    /// </summary>
    public static string EditThePathToTheRegistryValueToDeleteExpressionsShouldBeRelativeTo(string basePath)
    {
      return string.Format("Edit the path of the registry value to delete.\nExpressions should be relative to {0}.", basePath);
    }

    public static string KeyExpressionShouldNotBeEmpty()
    {
      return "Key expression should not be empty";
    }

    public static string ValueExpressionShouldNotBeEmpty()
    {
      return "Value expression should not be empty";
    }

    public static string ChooseCollectionsToAddTheNewlyCreatedCvdTo()
    {
      return "Choose Collections to add the newly created CVD to";
    }

    /// <summary>
    /// Both arguments are strings already formatted by the caller; the method only places them and
    /// adds the final period.
    /// </summary>
    public static string YouAreAboutToAssignTheBaseLayerNtoM(string biString, string cvdString)
    {
      return string.Format("You are about to assign Base Layer {0} to {1}.", biString, cvdString);
    }

    /// <summary>
    /// Same as the base-layer form but with "App Layers", and the layer string is inserted
    /// unchanged.
    /// </summary>
    public static string YouAreAboutToAssignTheAppLayersNtoM(string biString, string cvdString)
    {
      return string.Format("You are about to assign App Layers {0} to {1}.", biString, cvdString);
    }

    /// <summary>
    /// Builds the sentence from seven parts. The "add" header appears only when addedString has
    /// text, the "remove" header only when removedString has text, and "\nand" only when both do.
    /// The last word is "from" whenever something is removed and "to" otherwise. For ("L1", "L2",
    /// "CVD A") the result is "You are about to add App Layers:\nL1\nand remove App
    /// Layers:\nL2\nfrom CVD A."
    /// </summary>
    public static string YouAreAboutToModifyTheAppLayersXandYtoN(string addedString, string removedString, string cvdString)
    {
      // IsNullOrEmpty treats null the same as "", and string.Format writes a null string as empty,
      // so passing null for either list is the same as passing an empty one.
      bool isAddedNotEmpty = !string.IsNullOrEmpty(addedString);
      bool isRemovedNotEmpty = !string.IsNullOrEmpty(removedString);
      // For ("L1", "", "CVD A") the parts are " add App Layers:\n", "L1", "", "", "", "\nto " and
      // "CVD A", giving "You are about to add App Layers:\nL1\nto CVD A.". When both lists are
      // empty the text becomes "You are about to" followed by "\nto ", the CVD text and a period.
      return string.Format("You are about to{0}{1}{2}{3}{4}{5}{6}.",
        isAddedNotEmpty ? " add App Layers:\n" : "", addedString, isAddedNotEmpty && isRemovedNotEmpty ? "\nand" : "",
        isRemovedNotEmpty ? " remove App Layers:\n" : "", removedString, isRemovedNotEmpty ? "\nfrom " : "\nto ", cvdString);
    }

    /// <summary>
    /// The same header logic as the method above, but with no target CVD and no final period. ("",
    /// "L2") gives "You are about to remove App Layers:\nL2".
    /// </summary>
    public static string YouAreAboutToModifyTheAppLayersXandY(string addedString, string removedString)
    {
      bool isAddedNotEmpty = !string.IsNullOrEmpty(addedString);
      bool isRemovedNotEmpty = !string.IsNullOrEmpty(removedString);
      // The "\nand" joiner appears only when both lists have text, so a single list never leaves a
      // dangling "and".
      return string.Format("You are about to{0}{1}{2}{3}{4}",
        isAddedNotEmpty ? " add App Layers:\n" : "", addedString,
        isAddedNotEmpty && isRemovedNotEmpty ? "\nand" : "",
        isRemovedNotEmpty ? " remove App Layers:\n" : "", removedString);
    }

    public static string AuditEventProperties()
    {
      return "Audit Event Properties";
    }

    public static string ImportingDataWillOverrideExistingConfiguration()
    {
      return "Importing data will override existing configuration.\nDo you wish to continue?";
    }

    public static string ViewAssignments()
    {
      return "View Assignments";
    }

    public static string OS()
    {
      return "OS";
    }

    /// <summary>
    /// layerType is the label put before the layer's OS value, so ("Base Layer", "Win7", "Win10")
    /// gives "OS Mismatch. Base Layer: 'Win7' Device: 'Win10'".
    /// </summary>
    public static string OsMismatchLayerAndDevice(string layerType, string layerOs, string deviceOs)
    {
      return string.Format("OS Mismatch. {0}: '{1}' Device: '{2}'", layerType, layerOs, deviceOs);
    }

    /// <summary>
    /// The second argument fills the App Layer slot of the message, whatever name the caller gives
    /// it.
    /// </summary>
    public static string OsMismatchBaseImageAppLayer(string layerOs, string deviceOs)
    {
      return string.Format("OS Mismatch. Base Layer: '{0}' App Layer: '{1}'", layerOs, deviceOs);
    }

    /// <summary>
    /// Four labelled lines, each ending in "\n", including the last one, so several results can be
    /// joined one after another without adding separators.
    /// </summary>
    public static string MissingDeviceDriverDetails(string deviceClassDescription, string deviceName, string deviceDescription, string devicePnPId)
    {
      return string.Format("Device Class: '{0}'\nDevice Name: '{1}'\nDevice Description: '{2}'\nPNPDeviceID: '{3}'\n", deviceClassDescription, deviceName, deviceDescription, devicePnPId);
    }

    /// <summary>
    /// Picks the wording from the count: exactly 1 gives the singular sentence, and any other
    /// value, including 0 or a negative number, goes through the plural format.
    /// </summary>
    public static string MissingDeviceDriverDescription(long numOfWarnings)
    {
      if (numOfWarnings == 1)
      {
        // The format string has no placeholders or braces, so string.Format returns it unchanged.
        // Adding a brace to this text without escaping it would make the call throw
        // FormatException.
        return string.Format("A device does not have a matching driver");

      }
      // 5 gives "5 devices do not have matching drivers"; 0 gives "0 devices do not have matching
      // drivers".
      return string.Format("{0} devices do not have matching drivers", numOfWarnings);
    }

    /// <summary>
    /// Starts with two "\n" so that it can be appended after another message with a blank line
    /// between them. The count appears in parentheses: 2 gives "(2 files)".
    /// </summary>
    public static string ImportBadInfDescription(int numOfWarnings)
    {
      return string.Format("\n\nThe following Inf files ({0} files) have incorrect format and cannot be parsed:", numOfWarnings);
    }

    public static string ImportPath(string path)
    {
      return string.Format("Import Path: {0}", path);
    }

    public static string Laptop()
    {
      return "Laptop";
    }

    public static string Desktop()
    {
      return "Desktop";
    }

    public static string Unknown()
    {
      return "Unknown";
    }    
    
    public static string Visible()
    {
      return "Visible";
    }

    public static string Visibility()
    {
      return "Visibility";
    }    
    
    public static string Hidden()
    {
      return "Hidden";
    }

    public static string Compliance()
    {
      return "Compliance";
    }

    public static string SelectBaseLayerFromList()
    {
      return "Select Base Layer from list";
    }

    public static string WarningBaseLayerChangeInARestoreOperation()
    {
      return "Warning: Base Layer change in a restore operation";
    }

    /// <summary>
    /// Unlike OsMismatchLayerAndDevice, the label is always "Layer", so the caller does not say
    /// which kind of layer.
    /// </summary>
    public static string OSMismatchLayerAndDevice(string layerOS, string containerOS)
    {
      return string.Format("OS Mismatch. Layer: '{0}' Device: '{1}'", layerOS, containerOS);
    }

    public static string EditRegistryKeyNotToOverride()
    {
      return "Edit Not-To-Override Registry Key";
    }

    public static string EditThePathToTheRegistryKeyNotToOverridePathShouldBeRelativeTo(string basePath)
    {
      return string.Format("Edit the path of Not-To-Override registry key.\nPath should be relative to {0}.", basePath);
    }

    public static string EditRegistryValueNotToOverride()
    {
      return "Edit Not-To-Override Registry Value";
    }

    public static string EditThePathToTheRegistryValueNotToOverrideExpressionsShouldBeRelativeTo(string basePath)
    {
      return string.Format("Edit the path of Not-To-Override registry value.\nExpressions should be relative to {0}.", basePath);
    }

    public static string CvdsPassedValidation()
    {
      return "CVDs passed validation";
    }

    public static string DevicesPassedValidation()
    {
      return "Devices passed validation";
    }

    /// <summary>
    /// type is the label for the layer side, as in OsMismatchLayerAndDevice. The parts are
    /// separated by a comma, while the OS mismatch texts use a plain space.
    /// </summary>
    public static string DeviceTypeMismatchLayerAndDevice(string type, string layerType, string deviceType)
    {
      return string.Format("Chassis Type Mismatch. {0}: '{1}', Device: '{2}'", type, layerType, deviceType);
    }

    public static string ChangeCollectionNameDescriptionOrFilter()
    {
      return "Change Collection name, description or filter";
    }

    /// <summary>
    /// The arguments are shown as the CVD's and the device's OS values, in the order given, each in
    /// single quotes.
    /// </summary>
    public static string OSMismatchCvdAndDevice(string cvdVendor, string containerVendor)
    {
      return string.Format("OS Mismatch. CVD: '{0}' Device: '{1}'", cvdVendor, containerVendor);
    }

    public static string OSMismatchCvdAndBI(string cvdVendor, string biVendor)
    {
      return string.Format("OS Mismatch. CVD: '{0}' Base Layer: '{1}'", cvdVendor, biVendor);
    }

    /// <summary>
    /// The message shows the two OS versions as given, in quotes, with the CVD first.
    /// </summary>
    public static string OperationOnOSNotSupportedCvdAndDevice(string cvdOsVersion, string containerosVersion)
    {
      return string.Format("Operation is not supported for this OS combination. CVD: '{0}' Device: '{1}'", cvdOsVersion, containerosVersion);
    }

    public static string OperationOnOsNotSupportedDevice(string deviceOsVersion)
    {
      return string.Format("Operation is not supported for this operating system. Device: '{0}'", deviceOsVersion);
    }

    public static string OperationOnOSNotSupportedLayer(string layerOsVersion)
    {
      return string.Format("Operation is not supported for this OS. Layer: '{0}'", layerOsVersion);
    }

    /// <summary>
    /// Same layout as OSMismatchCvdAndDevice, with "OS Downgrade." as the prefix.
    /// </summary>
    public static string OSDowngradeCvdAndDevice(string cvdVendor, string containerVendor)
    {
      return string.Format("OS Downgrade. CVD: '{0}' Device: '{1}'", cvdVendor, containerVendor);
    }

    public static string DeviceTypeMismatchCvdAndDevice(string cvdType, string deviceType)
    {
      return string.Format("Chassis Type Mismatch. CVD: '{0}', Device: '{1}'", cvdType, deviceType);
    }

    /// <summary>
    /// Returns a template, not a finished message: {0} and {1} are still in it. The caller must
    /// pass it to string.Format with at least two arguments. Fewer arguments throw FormatException,
    /// and showing the text directly shows the braces.
    /// </summary>
    public static string DriveMismatchCvdAndDevice()
    {
      return "Drive Letter Mismatch. CVD: '{0}', Device: '{1}'";
    }

    /// <summary>
    /// Also a two-placeholder template; only the label of the first value differs from the CVD
    /// form.
    /// </summary>
    public static string DriveMismatchBaseLayerAndDevice()
    {
      return "Drive Letter Mismatch. Base Layer: '{0}', Device: '{1}'";
    }

    public static string DriveMismatchAppLayerAndDevice()
    {
      return "Drive Letter Mismatch. App Layer: '{0}', Device: '{1}'";
    }

    /// <summary>
    /// The Drive Number templates have the same two placeholders as the Drive Letter ones and must
    /// be filled the same way.
    /// </summary>
    public static string DriveNumberMismatchCvdAndDevice()
    {
      return "Drive Number Mismatch. CVD: '{0}', Device: '{1}'";
    }

    public static string DriveNumberMismatchBaseLayerAndDevice()
    {
      return "Drive Number Mismatch. Base Layer: '{0}', Device: '{1}'";
    }

    public static string DriveNumberMismatchAppLayerAndDevice()
    {
      return "Drive Number Mismatch. App Layer: '{0}', Device: '{1}'";
    }

    /// <summary>
    /// Two-placeholder template for the size check; the caller decides how the sizes are written
    /// before filling it.
    /// </summary>
    public static string DriveSizeMismatchCvdAndDevice()
    {
      return "Drive Size Mismatch. CVD: '{0}', Device: '{1}'";
    }

    /// <summary>
    /// Exactly 1 gives a fixed singular sentence. Any other count goes through the format, so 0
    /// gives "...on 0 drives".
    /// </summary>
    public static string NotEnoughDiskSpaceTitle(int numOfProblematicDrives)
    {
      if (numOfProblematicDrives == 1)
      {
        return "Not enough disk space for base layer on one drive";
      }
      return string.Format("Not enough disk space for base layer on {0} drives", numOfProblematicDrives);
    }

    /// <summary>
    /// When diskFound is false the disk number is ignored and a fixed sentence is returned, so
    /// callers can pass any number in that case.
    /// </summary>
    public static string NotEnoughPhysicalDiskSpaceTitle(bool diskFound, int diskNumber)
    {
      if (!diskFound)
      {
        return "Target disk was not found";
      }

      return string.Format("Not enough space for base layer on physical disk {0}", diskNumber);
    }

    /// <summary>
    /// Returns a three-placeholder template: {0} is the drive, {1} the available space and {2} the
    /// required space, in that order. The last two lines start with a tab after their "\n".
    /// </summary>
    public static string NotEnoughDiskSpaceRequiredAndAvailableSpace()
    {
      return "Not enough disk space for base layer on drive {0}\n\tAvailable disk space: {1}.\n\tRequired disk space: {2}.";
    }

    /// <summary>
    /// When diskFound is false the result has no placeholders. Formatting it with the usual three
    /// arguments is still harmless, because string.Format ignores extra arguments.
    /// </summary>
    public static string NotEnoughPhysicalDiskSpaceRequiredAndAvailableSpace(bool diskFound)
    {
      if (!diskFound)
      {
        return "Target disk was not found";
      }

      return "Not enough space for base layer on disk {0}\n\tAvailable disk space: {1}.\n\tRequired disk space: {2}.";
    }

    /// <summary>
    /// The error text comes first, then a space and the re-partition sentence, so an error that
    /// already ends with a period reads as two sentences.
    /// </summary>
    public static string NotEnoughDiskSpaceDiskWillBeRePartitioned(string error)
    {
      return string.Format("{0} The target device disk will be re-partitioned", error);
    }

    /// <summary>
    /// The argument is inserted as the disk label: "1" gives "Disk 1 will be formatted.".
    /// </summary>
    public static string DiskWillBeRePartitionedTitle(string error)
    {
      return string.Format("Disk {0} will be formatted.", error);
    }

    public static string DiskWillBeRePartitionedDescription()
    {
      return "The target device disk will be formatted. All the data stored on the disk will be lost.";
    }

    public static string AntiVirusProductMismatch()
    {
      return "AntiVirus Product Mismatch.";
    }

    public static string AntiSpywareProductMismatch()
    {
      return "AntiSpyware Product Mismatch.";
    }

    public static string FirewallProductMismatch()
    {
      return "Firewall Product Mismatch.";
    }

    public static string ValidationFailedInternalError()
    {
      return "Validation failed due to internal error";
    }

    public static string LayerExists(string name)
    {
      return string.Format("Layer '{0}' already exists", name);
    }

    public static string AuditEvent()
    {
      return "Audit Event";
    }

    public static string Event()
    {
      return "Event";
    }

    public static string TransactionStart()
    {
      return "Transaction Start";
    }

    public static string TransactionEnd()
    {
      return "Transaction End";
    }

    public static string AlarmOpened()
    {
      return "Alarm Opened";
    }

    public static string AlarmClosed()
    {
      return "Alarm Closed";
    }

    public static string Starting()
    {
      return "Starting";
    }

    public static string BranchReflector()
    {
      return "Branch Reflector";
    }

    public static string BranchReflectors()
    {
      return "Branch Reflectors";
    }

    public static string TransactionTypeDriversAndTools()
    {
      return "Drivers and Tools";
    }

    /// <summary>
    /// The Proxy methods return Branch Reflector wording, as do ProxyConfiguration and the
    /// ProxyState labels.
    /// </summary>
    public static string EnableProxy()
    {
      return "Enable Branch Reflector";
    }

    public static string EnableGatewayCustomizeLogonMessage()
    {
      return "Enable Gateway Customize Logon Message";
    }

    public static string DisableProxy()
    {
      return "Disable Branch Reflector";
    }

    public static string ShowPotentialBrs()
    {
      return "Show Potential Branch Reflectors";
    }

    public static string GoToProxy()
    {
      return "Go to current Branch Reflector";
    }

    public static string RejectPeers()
    {
      return "Reject Peers";
    }

    public static string RebuildLocalBranchReflectorCache()
    {
      return "Rebuild Local Cache";
    }

    public static string AcceptPeers()
    {
      return "Accept Peers";
    }

    public static string Connections()
    {
      return "Connections";
    }

    public static string MaxConnections()
    {
      return "Max Connections";
    }

    public static string CacheSize()
    {
      return "Cache Size (GB)";
    }

    public static string CacheDrive()
    {
      return "Cache Location (drive)";
    }

    public static string Server()
    {
      return "Server";
    }

    public static string Servers()
    {
      return "Servers";
    }

    public static string ManagementServer()
    {
      return "ManagementServer";
    }

    public static string SystemConfiguration()
    {
      return "System Configuration";
    }

    public static string EditSystemSettings()
    {
      return "Edit system settings";
    }

    public static string ExportSystemSettings()
    {
      return "Export system settings";
    }

    public static string ImportSystemSettings()
    {
      return "Import system settings";
    }

    public static string Configure()
    {
      return "Configure";
    }
    
    public static string Settings()
    {
      return "Settings";
    }

    public static string Volumes()
    {
      return "Volumes";
    }

    public static string Volume()
    {
      return "Volume";
    }

    public static string Path()
    {
      return "Path";
    }

    public static string Capacity()
    {
      return "Capacity";
    }

    public static string FreeSpace()
    {
      return "Free Space";
    }

    public static string AddAVolume()
    {
      return "Add a Volume";
    }

    public static string EditVolume()
    {
      return "Edit Volume Info";
    }

    public static string StartServer()
    {
      return "Start Server Service";
    }

    public static string StopServer()
    {
      return "Stop Server Service";
    }

    public static string Start()
    {
      return "Start";
    }

    public static string Stop()
    {
      return "Stop";
    }

    public static string ErrorOccurred()
    {
      return "Error Occurred";
    }

    public static string AdGroup()
    {
      return "Active Directory Group";
    }

    public static string AdOrganizationalUnit()
    {
      return "Active Directory Organizational Unit";
    }

    public static string AdDomain()
    {
      return "Active Directory Domain";
    }

    public static string MoveCvdToADifferentVolume()
    {
      return "Move CVD to a different volume";
    }

    public static string MoveToADifferentVolume()
    {
      return "Move to a Different Volume";
    }

    public static string MoveToADifferentVolumeDots()
    {
      return "Move to a Different Volume...";
    }

    public static string MoveCvdsToADifferentVolume()
    {
      return "Move CVDs to a different volume";
    }

    public static string PrepareLayer()
    {
      return "Prepare Layer";
    }

    public static string AutomaticallySelected()
    {
      return "Volume automatically selected";
    }

    public static string Automatic()
    {
      return "Automatic";
    }

    public static string Archive()
    {
      return "Archive";
    }

    /// <summary>
    /// Returns the same word as Enabled() from its own literal, so a change to one does not reach
    /// the other.
    /// </summary>
    public static string ProxyStateEnabled()
    {
      return "Enabled";
    }

    public static string ProxyStateDisabled()
    {
      return "Disabled";
    }

    public static string ProxyStatePaused()
    {
      return "Paused";
    }

    /// <summary>
    /// Returns "Assign to a device", not the words in its name.
    /// </summary>
    public static string UnArchive()
    {
      return "Assign to a device";
    }

    public static string Reference()
    {
      return "Reference";
    }

    public static string ProxyConfiguration()
    {
      return "Branch Reflector Configuration";
    }

    public static string CPU()
    {
      return "CPU";
    }

    public static string UsedMemory()
    {
      return "Used Memory (committed)";
    }

    public static string PhysicalMem()
    {
      return "Physical Memory";
    }

    /// <summary>
    /// The ClusterWindow_ labels end with a colon because each one sits in front of an input field.
    /// </summary>
    public static string ClusterWindow_ArchivingTitle()
    {
      return "Snapshots:";
    }

    public static string ClusterWindow_HourlyMaxSnapshots()
    {
      return "Number of snapshots at 1 hour intervals:";
    }

    public static string ClusterWindow_DailyMaxSnapshots()
    {
      return "Number of snapshots at 1 day intervals:";
    }

    public static string ClusterWindow_WeeklyMaxSnapshots()
    {
      return "Number of snapshots at 1 week intervals:";
    }

    public static string ClusterWindow_MonthlyMaxSnapshots()
    {
      return "Number of snapshots at 1 month intervals:";
    }

    public static string ClusterWindow_DiskSpaceTitle()
    {
      return "Volumes:";
    }

    public static string ClusterWindow_WarningServerUsedDiskThreshold()
    {
      // The "(%)" and "(seconds)" units are part of the label text, so the field next to it is
      // read in those units.
      return "Volume capacity - warning threshold (%):";
    }

    public static string ClusterWindow_CriticalServerUsedDiskThreshold()
    {
      return "Volume capacity - critical threshold (%):";
    }

    public static string ClusterWindow_ReadDiskSpaceIntervals()
    {
      return "Volume capacity check interval (seconds):";
    }

    public static string ClusterWindow_CVDSizeWarningThreshold()
    {
      return "CVD size warning threshold (MB):";
    }

    public static string ClusterWindow_HorizonViewLayerConcurrencyLimitWarning()
    {
      return "Horizon View concurrent layer updates:";
    }

    /// <summary>
    /// The field name goes in single quotes: "Port" gives "Field: 'Port' cannot be empty".
    /// </summary>
    public static string FieldCannotBeEmpty(string field)
    {
      return string.Format("Field: '{0}' cannot be empty", field);
    }

    /// <summary>
    /// min and max are strings, so the caller chooses how the bounds are written; they are quoted
    /// in the message in that order.
    /// </summary>
    public static string FieldMustBeBetween(string field, string min, string max)
    {
      return string.Format("Field: '{0}' must be between '{1}' and '{2}'", field, min, max);
    }

    public static string FieldMustBePositive(string field)
    {
      return string.Format("Field: '{0}' must be positive", field);
    }

    /// <summary>
    /// Returns the same word as Block() from its own literal.
    /// </summary>
    public static string VolumeUserState_Block()
    {
      return "Block";
    }

    public static string VolumeUserState_Blocked()
    {
      return "Blocked";
    }

    public static string VolumeUserState_Unblock()
    {
      return "Unblock";
    }

    /// <summary>
    /// Returns "Unblocked", not the word in its name.
    /// </summary>
    public static string VolumeUserState_Ok()
    {
      return "Unblocked";
    }

    public static string VolumeState()
    {
      return "Volume State";
    }

    public static string VolumeType()
    {
      return "Volume Type";
    }

    public static string VolumeState_Mounted()
    {
      return "Mounted";
    }

    public static string VolumeState_Unmounted()
    {
      return "Unmounted";
    }

    public static string VolumeState_Malfunctioned()
    {
      return "Malfunctioned";
    }

    public static string VolumeState_Mount()
    {
      return "Mount";
    }

    public static string VolumeState_Removing()
    {
      return "Removing";
    }

    public static string VolumeState_ForceRemoving()
    {
      return "Force-Removing";
    }

    public static string CreateReferenceCVDFromLayerDots()
    {
      return "Create Reference CVD from layer...";
    }

    /// <summary>
    /// The third value is built before formatting by putting CvdPolicyWithColon() in front of the
    /// policy name; a null policy name adds nothing to it. The three parts are split with
    /// Environment.NewLine.
    /// </summary>
    public static string ReferenceCvdWillBeCreatedFromLayerWithDeviceAndPolicy(string layerString, string containerString, string policyString)
    {
      // ("L1 v2", "PC-7", "Default") gives three lines: "A new Reference CVD will be created from
      // layer: L1 v2", "Device: PC-7" and "CVD Policy: Default".
      return string.Format("A new Reference CVD will be created from layer: {0}"+Environment.NewLine+"Device: {1}"+Environment.NewLine+"{2}", layerString, containerString, CvdPolicyWithColon()+policyString);
    }

    public static string ReferenceCvdFromLayerCreation()
    {
      return "Reference CVD from layer creation";
    }

    public static string DemoVersion()
    {
      return "Demo Version";
    }

    /// <summary>
    /// The second sentence starts on a new line after the colon because of the "\n" in the text.
    /// </summary>
    public static string RestrictedOperationAssignLayerToNonVMOnDemo()
    {
      return "Operation is not available with EvteTo Mirage demo version:\nLayers may only be assigned to virtual machines.";
    }

    public static string RestrictedOperationRebaseOnDemo()
    {
      return "Operation is not available with EvteTo Mirage demo version:\nExisting CVDs may only be reassigned to virtual machines.";
    }

    public static string NoSubTransactionAvailable()
    {
      return "Sub-transactions for this transaction are no longer available";
    }

    public static string DeviceOperations()
    {
      return "Device Operations";
    }

    public static string RemoveVolume()
    {
      return "Remove volume";
    }

    public static string StatusDuration()
    {
      return "Status Duration";
    }

    public static string BranchReflectorStatus()
    {
      return "Branch Reflector Status";
    }

    public static string CreateReferenceCVDFromLayer()
    {
      return "Create Reference CVD from layer";
    }

    public static string CopyingFilesFromLayerToCVD()
    {
      return "Copying files from layer to CVD";
    }

    public static string SettingProperties()
    {
      return "Setting properties";
    }

    public static string ResumingDeviceOperations()
    {
      return "Resuming device operations";
    }

    public static string YouAreAboutToRestartAllDevicesInTheCollection()
    {
      return "You are about to restart all devices in the collection. Do you wish to continue?";
    }

    public static string PleaseSelectAVolume()
    {
      return "Please select a volume.";
    }

    public static string ServerStorage()
    {
        return "Server Storage";
    }

    public static string Reports()
    {
      return "Reports";
    }

    public static string ManageReports()
    {
      return "Manage Reports";
    }

    public static string ViewReports()
    {
      return "View Reports";
    }

    public static string ViewReport()
    {
      return "View Report";
    }

    public static string LayerDry_Run_Modules()
    {
      return "Layer Dry-Run (Conflicts)";
    }

    public static string StorageUsage()
    {
      return "Storage Usage";
    }

    public static string StorageUsageReport()
    {
      return "Storage Usage Report";
    }

    public static string SelectTheVolumesForTheReport()
    {
      return "Select the volumes on which you would like to get the report";
    }

    public static string SelectTheDevicesForTheReport()
    {
      return "Select the devices on which you would like to get the report";
    }

    public static string ReportName()
    {
      return "Report Name";
    }

    public static string ReportContainerId()
    {
      return "Report Template ID";
    }

    public static string ReportContainerName()
    {
      return "Report Template Name";
    }

    public static string ReportContainerSchedule()
    {
      return "Schedule";
    }

    public static string CreatedBy()
    {
      return "Created By";
    }

    public static string CreatedDate()
    {
      return "Created Time";
    }

    public static string LastModifiedDate()
    {
      return "Last Modified Time";
    }

    public static string ReportNameShouldNotBeEmpty()
    {
      return "Report name should not be empty";
    }

    public static string SelectAtLeastOneVolume()
    {
      return "You should select at least one volume";
    }

    public static string DownloadingPeers()
    {
      return "Downloading Peers";
    }

    public static string WaitingPeers()
    {
      return "Waiting Peers";
    }

    public static string WindowsOsMigration()
    {
      return "Windows OS Migration";
    }
    
    public static string GenerateReport()
    {
      return "Generate Report";
    }

    public static string CvdProgramFileInventoy()
    {
      return "CVD Program Files Inventory";
    }

    public static string LayerDry_Run_Programs()
    {
      return "Layer Dry-Run (Programs)";
    }

    public static string LayerDry_Run_ProgramsReport()
    {
      return "Layer Dry-Run (Programs) Report";
    }

    public static string LayerDry_Run_ModulesReport()
    {
      return "Layer Dry-Run (Conflicts) Report";
    }

    public static string DeviceHardwareReport()
    {
      return "Device Hardware Report";
    }

    public static string CvdIntegrityReport()
    {
      return "CVD Integrity Report";
    }

    public static string LayerIntegrityReport()
    {
      return "Layer Integrity Report";
    }

    public static string SystemTemplateReport()
    {
      return "System Report (Experimental)";
    }

    public static string CEProgressReport()
    {
      return "Centralization Progress Report";
    }

    public static string OSMigrationProgressReport()
    {
      return "OS Migration Progress Report";
    }

    public static string DataProtectionReport()
    {
      return "Data Protection Report";
    }

    /// <summary>
    /// maxReports fills {0}, and {1} is Environment.NewLine, so 100 gives "...number of reports
    /// cannot exceed 100." and then "Please delete previous reports" on the next line.
    /// </summary>
    public static string ExceedMaxReports(int maxReports)
    {
      return string.Format("Failed to generate report, number of reports cannot exceed {0}.{1}Please delete previous reports", maxReports, Environment.NewLine);
    }

    /// <summary>
    /// The dialog form puts each sentence on its own line and ends with a question, so it needs a
    /// yes/no prompt.
    /// </summary>
    public static string XofSelectedDevicesHasPartialIdentifier_ForDialog(int numOfDevices)
    {
      return string.Format("{0} of the selected devices are missing either BIOS serial number or UUID.\nIt is not recommended to activate these devices due to potential identity conflicts.\nPlease consult with the manufacturer for remediation.\nDo you wish to continue?", numOfDevices);
    }

    /// <summary>
    /// The wizard form keeps the first two sentences on one line and has no question or final
    /// period.
    /// </summary>
    public static string XofSelectedDevicesHasPartialIdentifier_ForWizard(int numOfDevices)
    {
      return string.Format("{0} of the selected devices are missing either BIOS serial number or UUID. It is not recommended to activate these devices due to potential identity conflicts.\nPlease consult with the manufacturer for remediation", numOfDevices);
    }

    /// <summary>
    /// The single-device form quotes the device name and, like the dialog form, ends with a
    /// question.
    /// </summary>
    public static string XHasPartialIdentifier(string deviceName)
    {
      return string.Format("'{0}' is missing either BIOS serial number or UUID.\nIt is not recommended to activate this device due to potential identity conflicts. Please consult with the manufacturer for remediation.\nDo you wish to continue?", deviceName);
    }

    /// <summary>
    /// 50 gives "Total number of snapshots should not exceed 50".
    /// </summary>
    public static string ClusterWindow_TotalMaxSnapshots(int max)
    {
      return string.Format("Total number of snapshots should not exceed {0}", max);
    }

    public static string UnmountVolume()
    {
      return "Unmount";
    }

    public static string ForceRemove()
    {
      return "Force Remove";
    }    
    
    public static string MarkUnusableLayersAsObsolete()
    {
      return "Mark unusable layers as obsolete";
    }    
    
    public static string DisconnectDevices()
    {
      return "Disconnect devices";
    }

    public static string DisconnectDevice()
    {
      return "Disconnect device";
    }

    public static string RemoveUnusableCvds()
    {
      return "Remove unusable CVDs";
    }

    public static string RemovePendingLayerReferences()
    {
      return "Remove pending layer references";
    }

    public static string Programs()
    {
      return "Programs";
    }
    
    public static string Device()
    {
      return "Device";
    }

    public static string ManageCvd()
    {
      return "Manage CVD";
    }

    public static string History()
    {
      return "History";
    }

    public static string TimeLine()
    {
      return "Timeline";
    }

    /// <summary>
    /// A fixed marker with underscores on both sides. GetRemovedNamePostfix builds on it, so code
    /// that looks for removed names can search for this text.
    /// </summary>
    public static string GetRemovedNameString()
    {
      return "_Removed_on_";
    }

    /// <summary>
    /// Adds the current UTC time by string concatenation, which calls DateTime.ToString() and so
    /// uses the current culture's general date and time pattern. The result changes on every call
    /// and differs between cultures, and it may contain spaces, '/' or ':', depending on that
    /// pattern.
    /// </summary>
    public static string GetRemovedNamePostfix()
    {
      return GetRemovedNameString() + DateTime.UtcNow;
    }

    /// <summary>
    /// The word is wrapped in parentheses, unlike Obsolete(), which returns the bare word.
    /// </summary>
    public static string GetHiddenNameString()
    {
      return "(Obsolete)";
    }    
    
    public static string DeviceProperties()
    {
      return "Device Properties";
    }

    public static string AssignADevice()
    {
      return "Assign to Device";
    }

    public static string WaitForDeviceUpload()
    {
      return "Wait for device upload";
    }

    public static string WaitForCvdFlattening()
    {
      return "Wait for CVD flattening";
    }

    public static string MovingFiles()
    {
      return "Moving files";
    }

    /// <summary>
    /// Returns a one-placeholder template; the caller must fill {0} with string.Format before
    /// showing it.
    /// </summary>
    public static string DisconnectDevicesForCvdX()
    {
      return "Disconnect devices assigned to CVD {0}";
    }

    public static string CloneLayerX(string layerName)
    {
      return string.Format("Clone layer: {0}", layerName);
    }

    public static string CompleteCloneLayerX(string layerName)
    {
      return string.Format("Complete cloning layer: {0}", layerName);
    }

    /// <summary>
    /// This overload fills the id itself. The overload with no parameters below returns the same
    /// sentence as an unfilled template.
    /// </summary>
    public static string CopyCVDFiles(PvdId pvdId)
    {
      return string.Format("Copying files of CVD {0}", pvdId);
    }

    /// <summary>
    /// The same text as the PvdId overload, but with {0} left in, for callers that format it
    /// themselves.
    /// </summary>
    public static string CopyCVDFiles()
    {
      return "Copying files of CVD {0}";
    }

    /// <summary>
    /// One-placeholder template, like the parameterless CopyCVDFiles.
    /// </summary>
    public static string DeleteCVDFiles()
    {
      return "Deleting files of CVD {0}";
    }

    public static string DeleteVolume()
    {
      return "Delete volume";
    }

    public static string CopySnapshot()
    {
      return "Copy snapshot";
    }

    public static string RemoveData()
    {
      return "Remove data";
    }

    public static string ForceRemoveVolume()
    {
      return "Force Remove Volume";
    }

    public static string DeletingVolume()
    {
      return "Deleting Volume";
    }

    public static string SaveReport()
    {
      return "Save Report";
    }

    public static string SaveDetailedReport()
    {
      return "Save Detailed Report";
    }

    public static string True()
    {
      return "True";
    }

    public static string False()
    {
      return "False";
    }

    public static string SomeInformationIsMissingBecauseTheCVDVolumeIsOffline()
    {
      return "Some information is missing because the Layer volume is offline.";
    }

    public static string DisablBranchReflectorConfirmationAction()
    {
      return "Disabling the Branch Reflector role will remove the device from the Branch Reflector list and will clear its cache. Do you wish to continue?";
    }

    /// <summary>
    /// The id is formatted as in the other PvdId messages. CleanTargetBiFiles below takes a layer
    /// name string instead.
    /// </summary>
    public static string CleanTargetCvdFiles(PvdId cvdId)
    {
      return string.Format("Clean CVD {0} target location", cvdId);
    }

    public static string CleanTargetBiFiles(string layerName)
    {
      return string.Format("Clean Layer: {0} target location", layerName);
    }

    public static string Total()
    {
      return "Total";
    }

    public static string Blocked()
    {
      return "Blocked";
    }

    public static string PendingLayerCopy()
    {
      return "Preparing layer";
    }

    public static string Canceled()
    {
      return "Canceled";
    }
    
    public static string Canceling()
    {
      return "Canceling";
    }

    public static string Throttled()
    {
      return "Throttled";
    }

    public static string Downloading()
    {
      return "Downloading";
    }

    public static string Committing()
    {
      return "Committing";
    }
    
    /// <summary>
    /// The format string has no placeholders, so the call returns the text as it is. A bare brace
    /// added later would make it throw.
    /// </summary>
    public static string WaitingForLayerClone()
    {
      return string.Format("Waiting for required layers to be cloned.");
    }

    public static string Comment()
    {
      return "Comment";
    }

    public static string ThereIsNoDataToShow()
    {
      return "There is no data to show";
    }

    public static string System()
    {
      return "System";
    }

    public static string ArchivingCVD()
    {
      return "Archiving CVD";
    }

    public static string ArchiveCvd()
    {
      return "Archive CVD";
    }

    public static string ManageDriverLibrary()
    {
      return "Manage Driver Library";
    }

    public static string ViewDriverLibrary()
    {
      return "View Driver Library";
    }

    public static string DriverLibrary()
    {
      return "Driver Library";
    }

    public static string Folders()
    {
      return "Folders";
    }

    public static string Folder()
    {
      return "Folder";
    }

    public static string All()
    {
      return "All";
    }

    public static string AllCVDs()
    {
      return "All CVDs";
    }

    /// <summary>
    /// Lower-case singular; Drivers() is the lower-case plural. Neither matches the capitalised
    /// "Drivers" used in other labels.
    /// </summary>
    public static string Driver()
    {
        return "driver";
    }

    public static string Drivers()
    {
        return "drivers";
    }

    public static string ImportDrivers()
    {
      return "Import Drivers";
    }

    public static string DriverProperties()
    {
      return "Driver Properties";
    }

    public static string DriverStorePathDescription()
    {
      return "Please enter a UNC path to import drivers from";
    }

    public static string Class()
    {
      return "Class";
    }

    public static string ImportDate()
    {
      return "Import Date";
    }

    public static string Provider()
    {
      return "Provider";
    }

    public static string Platforms()
    {
      return "Platforms";
    }

    public static string AppLayerWithColon()
    {
      return "App layer: ";
    }

    public static string AddedLayersWithColon()
    {
      return "Added layers: ";
    }

    public static string RemovedLayersWithColon()
    {
      return "Removed layers: ";
    }

    public static string AssigningAppLayersWithoutAssigningBaseIsNotSupported()
    {
      return "Assigning app layers to a device without assigning a base layer is not supported";
    }

    public static string Layer()
    {
      return "Layer";
    }

    /// <summary>
    /// Returns the same "ID" as Id() from its own literal.
    /// </summary>
    public static string TransactionId()
    {
      return "ID";
    }

    public static string Layers()
    {
      return "Layers";
    }

    public static string AppLayer()
    {
      return "App Layer";
    }

    public static string LayerName()
    {
      return "Layer name";
    }

    public static string LayerVersion()
    {
      return "Layer version";
    }

    public static string AppLayerName()
    {
      return "App Layer name";
    }

    public static string AppLayerVersion()
    {
      return "App Layer version";
    }

    public static string SearchingDrivers()
    {
      return "Searching for drivers";
    }

    public static string ImportingDrivers()
    {
      return "Importing driver packages";
    }

    public static string ImportingUsmt()
    {
      return "Importing USMT packages";
    }

    public static string SelectBaseLayer()
    {
      return "Select Base Layer";
    }

    public static string BaseLayerList()
    {
      return "Base Layer List";
    }

    public static string SelectedBaseLayerProperties()
    {
      return "Selected Base Layer properties";
    }

    public static string SelectAppLayer()
    {
      return "Select App Layer";
    }

    public static string NoAppLayer()
    {
      return "No App Layer";
    }

    public static string NoAppLayersAdded()
    {
      return "No App Layers Added";
    }

    public static string NoAppLayersRemoved()
    {
      return "No App Layers Removed";
    }

    public static string AppLayerList()
    {
      return "App Layer List";
    }

    public static string SelectedAppLayerProperties()
    {
      return "Selected App Layer properties";
    }

    public static string UpdateAppLayers()
    {
      return "Update App Layers";
    }

    public static string InfName()
    {
      return "Inf Name";
    }

    public static string Logout()
    {
      return "logout";
    }

    public static string Modified()
    {
      return "Modified";
    }

    public static string CreationDate()
    {
      return "Creation Date";
    }

    public static string ApplyDriverLibrary()
    {
      return "Apply Driver Library";
    }

    public static string AppLayersWithColon()
    {
      return "App layers: ";
    }

    /// <summary>
    /// The lower-case form of AppLayersWithColon(), for use inside a sentence.
    /// </summary>
    public static string applayersWithColon()
    {
      return "app layers: ";
    }

    public static string None()
    {
      return "None";
    }

    public static string none()
    {
      return "none";
    }

    /// <summary>
    /// None(), none() and noneWithBrackets() are three separate literals that differ only in case
    /// and parentheses.
    /// </summary>
    public static string noneWithBrackets()
    {
      return "(none)";
    }

    public static string Migration()
    {
      return "Migration";
    }

    public static string Base()
    {
      return "Base";
    }

    public static string App()
    {
      return "App";
    }

    public static string BaseLayer()
    {
      return "Base Layer";
    }

    public static string BaseLayerName()
    {
      return "Base Layer name";
    }

    public static string BaseLayerVersion()
    {
      return "Base Layer version";
    }

    public static string BaseLayers()
    {
      return "Base Layers";
    }

    public static string AppLayers()
    {
      return "App Layers";
    }

    public static string AddFolder()
    {
      return "Add Folder";
    }

    public static string UncPath()
    {
      return "UNC Path:";
    }

    public static string RemoveFolder()
    {
      return "Remove Folder";
    }

    public static string RenameFolder()
    {
      return "Rename Folder";
    }

    public static string AddDrivers()
    {
      return "Add drivers";
    }

    public static string RemoveDriversFolderFolder()
    {
      return "Remove drivers";
    }

    public static string SelectAddDriversToFolder()
    {
      return "Select the drivers to add to the folder";
    }
    
    public static string DeleteDriver()
    {
      return "Delete drivers";
    }

    public static string NoBaseLayerWasAssigned()
    {
      return "A layer must be assigned to the CVD to enforce a core image.";
    }

    public static string DriverWillBeRemovedFromFolders()
    {
      return "The driver will be removed from all associated folders.";
    }

    public static string DriversWillBeRemovedFromFolders()
    {
      return "The drivers will be removed from all associated folders.";
    }

    public static string ChildFoldersAndDriversWillBeDeleted()
    {
      return "Any drivers and folders belonging to the folder will also be removed.";
    }

    public static string PleaseSelectAnAppLayer()
    {
      return "Please select an App Layer. App Layers are experimental in this release.";
    }

    public static string MaintainCurrentAppLayer()
    {
      return "Maintain current App Layer";
    }

    public static string SelectAppLayerFromList()
    {
      return "Select App Layer from list";
    }

    public static string UseAppLayer()
    {
      return "Use App Layer: ";
    }

    public static string BootCritical()
    {
      return "Boot Critical";
    }

    public static string ProfileColon()
    {
      return "Profile: ";
    }

    /// <summary>
    /// The three values are joined with commas in the order provider, class, version.
    /// </summary>
    public static string DriverDetails(string provider, string className, string version)
    {
      return string.Format("Driver: {0}, {1}, {2}", provider, className, version);
    }

    /// <summary>
    /// The date uses its default general format in the current culture, so it includes the time,
    /// unlike LastUpdated below, which shows only the short date.
    /// </summary>
    public static string LastUpdatedBy(string name, DateTime date)
    {
      return string.Format("Last updated by {0} on {1}", name, date);
    }

    /// <summary>
    /// The date part comes from ToShortDateString, which follows the current culture's short date
    /// pattern, and the name is inserted unchanged. Whatever separators those two contain end up in
    /// the resulting name.
    /// </summary>
    public static string HwReport(string name, DateTime date)
    {
      return string.Format("Hardware_{0}_{1}", name, date.ToShortDateString());
    }

    /// <summary>
    /// Same pattern as HwReport with a "Storage_" prefix; the Programs and Conflicts forms below
    /// differ only in their prefix.
    /// </summary>
    public static string StorageReport(string name, DateTime date)
    {
      return string.Format("Storage_{0}_{1}", name, date.ToShortDateString());
    }

    public static string ProgramsReport(string name, DateTime date)
    {
      return string.Format("Programs_{0}_{1}", name, date.ToShortDateString());
    }

    public static string ConflictsReport(string name, DateTime date)
    {
      return string.Format("Conflicts_{0}_{1}", name, date.ToShortDateString());
    }

    /// <summary>
    /// Expired puts "EXPIRED" in capitals, while Expires below uses normal case. Both write the
    /// full date and time in the current culture.
    /// </summary>
    public static string Expired(DateTime date)
    {
      return string.Format("EXPIRED: {0}", date);
    }

    public static string Expires(DateTime date)
    {
      return string.Format("Expires: {0}", date);
    }

    public static string MissingLicense()
    {
      return "Missing License";
    }

    public static string PerpetualLicense()
    {
      return "Perpetual License";
    }

    public static string profile()
    {
      return "profile";
    }

    public static string profiles()
    {
      return "profiles";
    }

    public static string Profiles()
    {
      return "Profiles";
    }

    public static string License()
    {
      return "License";
    }

    public static string LicenseRequired()
    {
      return "License Required";
    }

    public static string UpdateLicenseInformation()
    {
      return "Update License Information";
    }

    /// <summary>
    /// The count goes before "CVDs" with no singular form: 250 gives "250 CVDs".
    /// </summary>
    public static string LicenseCapacity(int count)
    {
      return string.Format("{0} CVDs", count);
    }

    public static string RemoveServiceFilesFromDestinationVolume()
    {
      return "Removing Driver Library and USMT files from destination volume";
    }

    public static string CheckServiceFilesExistance()
    {
      return "Checking if Driver Library and USMT files exist";
    }

    public static string CopyServiceFilesToDestinationVolume()
    {
      return "Copying Driver Library and USMT files to destination volume";
    }

    public static string MoveServiceFilesToDestinationVolume()
    {
      return "Committing Driver Library and USMT files to destination volume";
    }

    public static string MoveServiceFiles()
    {
      return "Move Driver Library and USMT files";
    }

    public static string CollectSysreports()
    {
      return "Collect sysreports";
    }

    /// <summary>
    /// The volume name goes at the end with no quotes and no final period.
    /// </summary>
    public static string ChangeServiceFilesVolume(string volumeName)
    {
      return string.Format("Changing Driver Library and USMT files volume to {0}", volumeName);
    }

    public static string RemoveServiceFilesOnSourceVolume()
    {
      return "Removing Driver Library and USMT files from source volume";
    }

    public static string AddProfile()
    {
      return "Add Profile";
    }

    public static string CreateANewProfile()
    {
      return "Create a new profile";
    }

    public static string ProfileProperties()
    {
      return "Profile Properties";
    }

    public static string EditProfile()
    {
      return "Edit Profile";
    }

    public static string EditProfileProperties()
    {
      return "Edit profile properties";
    }

    public static string IdentifyingNum()
    {
      return "Identifying Number";
    }

    public static string BiosVer()
    {
      return "BIOS Version";
    }

    public static string BiosMan()
    {
      return "BIOS Manufacturer";
    }

    public static string BiosDesc()
    {
      return "BIOS Description";
    }

    public static string BiosCap()
    {
      return "BIOS Caption";
    }

    public static string BiosName()
    {
      return "BIOS Name";
    }

    public static string Cancel()
    {
      return "Cancel";
    }

    public static string cancel()
    {
      return "cancel";
    }

    public static string Pause()
    {
      return "Pause";
    }

    public static string Resume()
    {
      return "Resume";
    }

    public static string ServiceFilesVolume()
    {
      return "Driver Library and USMT files volume: ";
    }

    public static string MoveServiceFilesToaDifferentVolume()
    {
      return "Move Driver Library and USMT files to a different volume";
    }

    public static string MonitorMoveServiceFilesTask()
    {
      return "You can monitor the 'Move Driver Library and USMT files' task progress from the 'Task Monitoring' view";
    }

    public static string DeleteProfile()
    {
      return "Delete Profile";
    }

    public static string delete()
    {
      return "delete";
    }
    
    public static string LayerAssignments()
    {
      return "Layer Assignments";
    }

    public static string TaskId()
    {
      return "Task ID";
    }

    public static string TaskName()
    {
      return "Task Name";
    }

    /// <summary>
    /// Returns "Contains one of", not the word in its name.
    /// </summary>
    public static string In()
    {
      return "Contains one of";
    }

    public static string SameApplication()
    {
      return "Same application";
    }

    public static string OSComponent()
    {
      return "OS component";
    }

    public static string OSAndApplication()
    {
      return "OS and application";
    }

    public static string DifferentApplication()
    {
      return "Different application";
    }

    public static string ApplicationAndOS()
    {
      return "Application and OS";
    }

    public static string RemoveAppLayer()
    {
      return "Remove App Layer";
    }

    public static string RemoveBaseLayer()
    {
      return "Remove Base Layer";
    }

    public static string UnknownProgram()
    {
      return "Unknown program";
    }
    
    /// <summary>
    /// Returns fixed sample text with a comma and a space, not values from any input.
    /// </summary>
    public static string InPreview()
    {
      return "value1, value2";
    }

    /// <summary>
    /// Uses ToShortDateString, so only the date appears, in the current culture's short pattern.
    /// </summary>
    public static string LastUpdated(DateTime date)
    {
      return string.Format("Last updated: {0}", date.ToShortDateString());
    }

    public static string To()
    {
      return "to";
    }

    public static string AddDriversToFolder()
    {
      return "Add drivers to folders";
    }

    public static string SelectFoldersToAddDrivers()
    {
      return "Select the folders to add drivers to";
    }

    public static string PnpIds()
    {
      return "Pnp IDs";
    }

    /// <summary>
    /// The plural form; the next method is the singular one. Both put the question on a second line
    /// after "\n".
    /// </summary>
    public static string RemoveDriversCompletly()
    {
      return "The selected drivers will be removed from this folder but kept in the Driver Library and other folders.\nDo you wish to completely remove these drivers from the Driver Library?";
    }

    public static string RemoveDriverCompletly()
    {
      return "The selected driver will be removed from this folder but kept in the Driver Library and other folders.\nDo you wish to completely remove this driver from the Driver Library?";
    }

    /// <summary>
    /// The lower-case change words from here to Upgrade() are separate literals for use inside
    /// sentences.
    /// </summary>
    public static string Changed()
    {
      return "changed";
    }

    public static string Downgrade()
    {
      return "downgrade";
    }

    public static string MajorDowngrade()
    {
      return "major downgrade";
    }

    public static string MajorUpgrade()
    {
      return "major upgrade";
    }

    public static string Unchanged()
    {
      return "unchanged";
    }

    public static string Upgrade()
    {
      return "upgrade";
    }

    public static string remove()
    {
      return "remove";
    }

    public static string Paused()
    {
      return "Paused";
    }

    public static string Running()
    {
      return "Running";
    }

    public static string FailedToOpenReport()
    {
      return "Failed to open report";
    }

    public static string ReportInProgress()
    {
      return "Report is still in progress.";
    }

    public static string ReportWasNotGenerated()
    {
      return "Report was not generated due to failure.";
    }

    public static string UpgradeLayer()
    {
      return "Upgrade Layer";
    }

    public static string YouDoNotHavePermissionsToAssignBaseLayerToReferenceCvds()
    {
      return "Reference CVDs using this Base Layer will not be upgraded. Your account doesn't have permission to assign a Base Layer to Reference CVDs.";
    }

    public static string YouDoNotHavePermissionsToAssignAppLayerToReferenceCvds()
    {
      return "Reference CVDs using this App Layer will not be upgraded. Your account doesn't have permission to assign an App Layer to Reference CVDs.";
    }

    public static string DontUseBaseLayer()
    {
      return "Don't use a Base Layer";
    }

    public static string Enabled()
    {
      return "Enabled";
    }

    public static string EnableDriver()
    {
      return "Enable Driver";
    }

    public static string DisableDriver()
    {
      return "Disable Driver";
    }

    /// <summary>
    /// Lower-case verbs, unlike EnableDriver() and DisableDriver(), which return capitalised
    /// labels.
    /// </summary>
    public static string Enable()
    {
      return "enable";
    }

    public static string Disable()
    {
      return "disable";
    }

    /// <summary>
    /// The action is made lower case and an "s" is added when plural is true. ("Enable", true)
    /// gives "This will enable the drivers in all associated folders", and ("DISABLE", false) gives
    /// "This will disable the driver in all associated folders".
    /// </summary>
    public static string ThiswillEnableDriverInAllAssociatedFolders(string action, bool plural)
    {
      // ToLower() uses the current culture, and calling it on a null action throws
      // NullReferenceException. Enable() and Disable() already return lower case, so for them it
      // changes nothing.
      return string.Format("This will {0} the driver{1} in all associated folders", action.ToLower(), plural ? "s" : "");
    }

    public static string UseSsl()
    {
      return "Use SSL";
    }

    public static string Port()
    {
      return "Port";
    }

    public static string CertificateSubject()
    {
      return "Certificate Subject";
    }

    public static string CertificateIssuer()
    {
      return "Certificate Issuer";
    }

    public static string CertificateSubjectError()
    {
      return "Certificate not found";
    }

    public static string GeneralConfiguration()
    {
      return "General Configuration";
    }

    public static string TransportConfiguration()
    {
      return "Transport Configuration";
    }

    public static string AuthenticationConfiguration()
    {
      return "Authentication Configuration";
    }

    public static string TransportType()
    {
      return "Transport Type";
    }

    public static string TCP()
    {
      return "TCP";
    }
    
    public static string SSL()
    {
      return "SSL";
    }

    /// <summary>
    /// Returns "No change to target Base Layer", not the words in its name; UseCvdAppLayer below
    /// has the same shape.
    /// </summary>
    public static string UseCvdBaseLayer()
    {
      return "No change to target Base Layer";
    }

    public static string UseCvdAppLayer()
    {
      return "No change to target App Layer";
    }    
    
    public static string WebAccessForCvds()
    {
         return "Access CVDs via Admin File Portal";
    }

    public static string NoDriverProfileFound()
    {
      return "No matching driver profile was found";
    }

    public static string AssignmentTypeChange()
    {
      return "Mixing layer assignment download options";
    }

    public static string KeepFolderHeirarchy()
    {
      return "Keep original folder hierarchy";
    }

    public static string NotifyingDevices()
    {
      return "Notifying devices";
    }

    public static string NotifyingServer()
    {
      return "Notifying server";
    }

    public static string WaitForSysReportUpload()
    {
      return "Wait for sysreport(s)";
    }

    public static string CollectSysReport()
    {
      return "Generate System Report";
    }

    public static string CollectSysReportDesc()
    {
      return "Select a destination path and type for the System Report";
    }

    public static string YouAreAboutToApplyDriverLibraryOnNCvds(int num)
    {
      return string.Format("You are about to apply Driver Library to {0} CVDs,\nDo you wish to continue?", num);
    }
    
    public static string YouAreAboutToApplyDriverLibraryOnCvdN(string name)
    {
      return string.Format("You are about to apply Driver Library to CVD {0},\nDo you wish to continue?", name);
    }    
    
    public static string YouAreAboutToApplyDriverLIbraryToAllCvdsInTheCollection()
    {
      return "You are about to apply Driver Library to all CVDs in the collection,\nDo you wish to continue?";
    }

    public static string WebAccessBlocked()
    {
      return "File Portal Blocked";
    }

    public static string WebAccess()
    {
      return "File Portal";
    }

    public static string BlockWebAccess()
    {
      return "Block File Portal";
    }

    public static string AllowWebAccess()
    {
      return "Allow File Portal";
    }

    public static string CVDCurrentBaseLayer()
    {
      return "CVD's Current Base Layer";
    }

    public static string CVDCurrentAppLayer()
    {
      return "CVD's Current App Layer";
    }

    public static string HwType()
    {
      return "HW Type";
    }

    public static string SnapshotTimeZone()
    {
      return "Snapshot Time Zone: ";
    }

    public static string Current()
    {
      return "Current";
    }

    public static string CVDCommentChanged()
    {
      return "CVD comment has changed";
    }

    public static string CVDCommentChangedWouldYouLikeToSave()
    {
      return "Would you like to save the CVD comment?";
    }

    public static string BaseLayerDownloadOnly()
    {
      return "Base Layer Download";
    }

    public static string BaseLayerRemoveDownloadOnly()
    {
      return "Base Layer Remove Download";
    }

    public static string AppLayerDownloadOnly()
    {
      return "App Layer Download";
    }

    public static string AppLayerRemoveDownloadOnly()
    {
      return "App Layer Remove Download";
    }

    public static string ApplyLayers()
    {
      return "Apply Layers";
    }

    public static string SystemSettings()
    {
      return "System settings";
    }

    public static string DeviceProvisioningDownloadOnly()
    {
      return "Device Provisioning Download";
    }

    public static string MigrationDownloadOnly()
    {
      return "Migration Download";
    }

    public static string ValidationResultsDescEnforce()
    {
      return "Enforce All Layers validation results:";
    }

    public static string ValidationResultsDescLayer()
    {
      return "Layer assignment validation results:";
    }

    public static string ValidationResultsDescRemoveApp()
    {
      return "Remove layer validation results:";
    }

    public static string ValidationResultsDescDriver()
    {
      return "Apply Driver Library validation results:";
    }

    public static string AppLayering()
    {
      return "App Layering";
    }

    public static string ApplyMigration()
    {
      return "Start Migration";
    }

    public static string ApplyMigrationOn()
    {
      return "Start Migration on";
    }

    /// <summary>
    /// The "add App Layers:" header appears only when addedString has text. domainInfoString
    /// follows addedString with nothing added between them, so the caller must supply any line
    /// break it needs.
    /// </summary>
    public static string YouAreAboutToMigrateWithDetails(string cvdString, string biString, string addedString, string domainInfoString)
    {
      bool isAddedNotEmpty = !string.IsNullOrEmpty(addedString);
      // ("CVD A", "Base 2", "L1", "") gives "You are about to migrate CVD A", then "using Base
      // Layer: Base 2", then "add App Layers:" and "L1", each on its own line.
      return string.Format("You are about to migrate {0}\nusing Base Layer: {1}\n{2}{3}{4}",
                                  cvdString, biString, isAddedNotEmpty ? "add App Layers:\n" : "",
                                  addedString, domainInfoString);
    }

    /// <summary>
    /// The same parts as the method above, followed by "\n" and a fixed sentence saying the layers
    /// will only be downloaded.
    /// </summary>
    public static string YouAreAboutToDownloadOnlyMigrationWithDetails(string cvdString, string biString, string addedString, string domainInfoString)
    {
      bool isAddedNotEmpty = !string.IsNullOrEmpty(addedString);
      return string.Format("You are about to download a migration to {0}\nusing Base Layer: {1}\n{2}{3}{4}\nThe layers will only be downloaded but not applied. Please refer to the download task to start migration when ready.",
                                  cvdString, biString, isAddedNotEmpty ? "add App Layers:\n" : "",
                                  addedString, domainInfoString);
    }

    public static string ConfigurationFailed()
    {
      return "Failed loading previous console configuration";
    }

    public static string WaitForDevicesDisconnection()
    {
      return "Wait for devices disconnection";
    }

    public static string CleanupCvdTemporaryStorage()
    {
      return "Cleanup CVD temporary storage";
    }

    public static string CopyCvdObjects()
    {
      return "Copy CVD objects";
    }

    public static string SelectMachineNameRebase()
    {
      return "Please select one of the following naming options to apply in the replacement process. If you choose to change the CVD name you will have to select whether to add the computer to a Workgroup or Active Directory domain.";
    }

    public static string SelectMachineName()
    {
      return "Please select whether to add the computer to a Workgroup or Active Directory domain.";
    }

    public static string FullNameText()
    {
      return "Full Computer Name: ";
    }

    public static string DisasterRecovery()
    {
      return "Disaster Recovery";
    }

    public static string SelectDisasterRecoveryAction()
    {
      return "Please select one of the following disaster recovery actions:";
    }

    public static string EnableWebAccess()
    {
      return "Enable File Portal";
    }

    public static string CVDLicense()
    {
      return "CVD Windows Image: ";
    }

    public static string DeviceLicense()
    {
      return "Device Windows Image: ";
    }

    public static string SelectTargetOptionsHW()
    {
      return "The following migration options are available for the selected CVD and Device";
    }

    public static string SelectTargetOptionsDR()
    {
      return "The following restore options are available for the selected CVD and Device";
    }

    public static string KeepCVDName()
    {
      return "Keep CVD Name";
    }

    public static string UseDeviceName()
    {
      return "Use Device Name";
    }

    public static string KeepSnapshotName()
    {
      return "Keep Original Snapshot Name";
    }

    public static string UseCurrentCVDName()
    {
      return "Use Current CVD Name";
    }

    public static string SetName()
    {
      return "Set Name: ";
    }

    public static string DomainName()
    {
      return "Domain Name: ";
    }

    public static string OuString()
    {
      return "OU: ";
    }

    public static string WorkgroupColon()
    {
      return "Workgroup: ";
    }

    public static string OsLicenseType()
    {
      return "OS License";
    }

    public static string CvdAutoCreation()
    {
      return "CVD Auto Creation";
    }

    public static string EnableCvdAutoCreation()
    {
      return "Enable automatic CVD creation";
    }

    public static string DefaultCvdPolicy()
    {
      return "Default CVD Policy:";
    }

    /// <summary>
    /// CvdAutoCreationMessage, GatewayAuthenticationMessage and WebAccessActivationMessage all
    /// return "User message:" from separate literals.
    /// </summary>
    public static string CvdAutoCreationMessage()
    {
      return "User message:";
    }

    public static string GatewayAuthenticationMessage()
    {
      return "User message:";
    }

    public static string NoCvdPolicyDefined()
    {
      return "No policy defined";
    }

    public static string WebAccessUrl()
    {
      return "File Portal URL:";
    }

    public static string WebAccessActivationMessage()
    {
      return "User message:";
    }

    public static string JoinDomainAccount()
    {
      return "Join Domain Account:";
    }

    public static string JoinDomainAccountUser()
    {
      return "Join domain account user";
    }

    public static string User()
    {
      return "User:";
    }

    public static string Password()
    {
      return "Password:";
    }

    public static string PleaseProvideUserMessage()
    {
      return "Please provide non-empty user message";
    }

    public static string MachineType()
    {
      return "Chassis Type";
    }

    public static string PleaseProvideJoinAccountPassword()
    {
      return "Please provide the password for Join Domain Account";
    }

    public static string PleaseProvideJoinAccountUser()
    {
      return "Please provide the user name for Join Domain Account";
    }

    public static string Validations()
    {
      return "Validations";
    }

    public static string HardwareMigration()
    {
      return "Hardware Migration";
    }

    public static string Advanced()
    {
      return "Advanced";
    }

    public static string UnableToContactDomainCredentials()
    {
      return "Unable to verify Join Domain Account - domain could not be contacted.";
    }

    public static string UnableToContactDomainOU()
    {
      return "Unable to verify OU";
    }
    
    public static string OuIsNotMemberOfDomain()
    {
      return "The given OU does not belong to the given domain.";
    }

    public static string UnableToContactDomain()
    {
      return "Unable to verify domain.";
    }

    public static string IncorrectUserNameOfPassword()
    {
      return "Authentication failed for Join Domain Account - incorrect username or password.";
    }

    public static string UsmtUnavailable()
    {
      return "USMT has not been imported to the server.";
    }
    
    public static string Passed()
    {
      return "Passed";
    }

    public static string EncounteredErrorOnUsmtUpload()
    {
      return "USMT upload encountered an error, aborting.";
    }

    public static string BandwidthLimitingWarnOnReplacementHeader()
    {
      return "Replace the Current Rule";
    }

    public static string BandwidthLimitingWarnOnReplacementMessage()
    {
      return "You are replacing the current rule with an imported rule. Click OK to continue, or Cancel to abort.";
    }

    public static string BandwidthLimitingParsingErrorHeader()
    {
      return "Import Error";
    }

    public static string BandwidthLimitingParsingErrorMessage()
    {
      return "The rule import procedure failed. Verify that the file is valid and retry.";
    }

    /// <summary>
    /// A one-placeholder template; the failing rule goes where {0} is, after the colon.
    /// </summary>
    public static string BandwidthLimitingParsingRuleErrorMessage()
    {
      return "Could not parse the rules file. Error on validation of rule: {0}";
    }

    public static string UploadError()
    {
      return "Upload Error";
    }

    /// <summary>
    /// Returns a fixed text ending in an underscore and has no parameters.
    /// </summary>
    public static string BiLessRebase_()
    {
      return "tempTargetImage_";
    }

    public static string PrepareToRestore()
    {
      return "Prepare to restore";
    }

    public static string LicenseKeyDesc()
    {
      // The registered-trademark sign is a non-ASCII character, so the text needs a
      // Unicode-capable display.
      return "Please enter Microsoft Office® License Keys";
    }

    public static string AuthenticationFailed()
    {
      return "Authentication Failed";
    }

    public static string ClickOkToProceedAnywayCancelToRollbackChanges()
    {
      return "Click OK to proceed and commit or Cancel to rollback changes";
    }

    /// <summary>
    /// Ends with "for " and a trailing space, so the caller adds the name of the item whose key is
    /// invalid.
    /// </summary>
    public static string LinceseKeyInvalid()
    {
      return "Invalid license key format for ";
    }

    public static string LicenseKeys()
    {
      return "Microsoft Office® License Keys";
    }
    
    public static string LicenseKeyChanges()
    {
      return "Microsoft Office® License keys have changed. Would you like to save the changes?";
    }

    public static string CannotReadInventory()
    {
      return "Failed to read machine inventory therefor cannot perform validations";
    }

    public static string CannotReadBiInventory()
    {
      return "Failed to read BI inventory therefor cannot perform drive letter validations";
    }

    public static string CannotReadLayerInventory(string layerName)
    {
      return string.Format("Failed to read layer [{0}] inventory therefore some validations will not be performed", layerName);
    }

    public static string SelectAction()
    {
      return "Select Action";
    }

    public static string ValidationPageDescRestore()
    {
      return "Please select additional restore options below as applicable. The following validation summary will indicate any compatibility issues and action items.";
    }

    public static string ValidationPageDescRebase()
    {
      return "Use the following validation summary to compare the target device with the CVD. This summary will alert you to any potential issues that require attention. You may not be able to proceed until blocking issues are resolved.";
    }

    public static string ValidationPageDescRevert()
    {
      return "Use the following validation summary to compare the device with the snapshot. This summary will alert you to any potential issues that require attention. You may not be able to proceed until blocking issues are resolved.";
    }

    public static string ValidationPageDescCreateRef()
    {
      return "Use the following validation summary to compare the target device with the base layer. This summary will alert you to any potential issues that require attention. You may not be able to proceed until blocking issues are resolved.";
    }

    public static string DeviceReplacement()
    {
      return "Device Replacement";
    }

    public static string RestoreOptions()
    {
      return "Restore Options";
    }

    public static string MigrationOptions()
    {
      return "Migration Options";
    }

    public static string UnsupportedApplicationDeployment()
    {
      return "Unsupported application deployment";
    }

    public static string DotNetDowngrade()
    {
      return ".NET Version Downgrade";
    }

    /// <summary>
    /// Shows the CVD version first and the device version second, in the order the arguments are
    /// given.
    /// </summary>
    public static string DotNetDowngradeCvdError(string cvdVer, string deviceVer)
    {
      return string.Format("CVD: {0}, Device: {1}", cvdVer, deviceVer);
    }
    
    /// <summary>
    /// The first argument is shown under the label "Target" and the second under "Layer(s)".
    /// </summary>
    public static string DotNetDowngradeLayerError(string cvdVer, string layerVer)
    {
      return string.Format("Target: {0}, Layer(s): {1}", cvdVer, layerVer);
    }

    public static string DotNetDowngradeDeviceError(string deviceVer, string layerVer)
    {
      return string.Format("Device: {0}, Layer: {1}", deviceVer, layerVer);
    }

    public static string MissingProgramFilesInformation()
    {
      return "Cannot perform validations since information about program files is missing";
    }

    public static string ValidatingCollection()
    {
      return "Validating Collection";
    }

    public static string DomainMembershipExplanation()
    {
      return "You can change the name and membership of the CVD. If your computer was a member of a domain before you joined the workgroup, it will be removed from the domain and your computer account on that domain will be disabled.";
    }

    public static string DomainMembershipExplanationMigration()
    {
      return "The CVD name is kept during the migration process. Please provide domain parameters for the migration process.";
    }

    public static string DomainMembershipExplanationRevert()
    {
      return "When reverting CVD from one OS version to another, domain membership will be lost. Please provide domain parameters for the revert process.";
    }

    public static string Domain()
    {
      return "Domain";
    }

    public static string Ou()
    {
      return "OU";
    }

    public static string Workgroup()
    {
      return "Workgroup";
    }

    public static string ViewProxyConnectedPeers()
    {
      return "Show Connected Peers";
    }

    public static string ProxyCvds()
    {
      return "Connected Peers";
    }

    /// <summary>
    /// The branch reflector name goes in single quotes: "BR1" gives "...connected to branch
    /// reflector 'BR1'".
    /// </summary>
    public static string ViewProxyCvdsDesc(string proxy)
    {
      return string.Format("The following devices are currently connected to branch reflector '{0}'", proxy);
    }

    public static string Rate()
    {
      return "Rate";
    }

    public static string IpAddress()
    {
      return "IP Address";
    }

    public static string BranchReflectorDefaultMaxConnections()
    {
      return "Default Maximum Connections:";
    }

    public static string BranchReflectorDefaultCacheSize()
    {
      return "Default Cache Size (GB):";
    }

    public static string BranchReflectorProximityMs()
    {
        return "Required Proximity (msec):";
    }

    public static string BranchReflectorUseAdSites()
    {
        return "Use Active Directory Sites";
    }

    public static string Task()
    {
      return "Task";
    }

    public static string Tasks()
    {
      return "Tasks";
    }

    public static string Assignment()
    {
      return "Assignment";
    }

    public static string Assignments()
    {
      return "Assignments";
    }

    public static string EfsFilesWillBeRestoredDecrypted()
    {
      return "Restored EFS files will not be encrypted.";
    }

    public static string UserShouldBeLoggedInToTheMachine()
    {
      return "User should join domain and log into system.";
    }

    public static string EfsFilesMayNotBeEncrypted()
    {
      return "Restored EFS files may not be encrypted.";
    }

    public static string EfsFilesWillbePrefetched()
    {
      return "Streaming is not available for EFS (Encrypted File System) files.";
    }

    public static string BranchReflectorDontFallbackToServer()
    {
      return "Always Use Branch Reflector";
    }

    public static string BranchReflectorMaxConnections()
    {
      return "Maximum Connections";
    }

    public static string BranchReflectorCacheSize()
    {
      return "Cache Size (GB)";
    }

    public static string BranchReflectorSubnets()
    {
      return "Additional Networks";
    }

    public static string BranchReflectorCacheDrive()
    {
      return "Cache Drive";
    }

    public static string InvalidValueFor(string paramName)
    {
      return string.Format("Incorrect value for {0}", paramName);
    }

    public static string DownloadDecryptedConfirm()
    {
      return "You are about to download an encrypted file in decrypted state. Are you sure?";
    }

    public static string RunCvdIntegrity()
    {
      return "Run CVD Integrity";
    }

    public static string SelectRunCvdIntegrityOptions()
    {
      return "The following CVD Integrity options are available for the selected CVD";
    }

    public static string CvdIntegrityOptions()
    {
      return "CVD Integrity Options";
    }

    /// <summary>
    /// The option name goes in escaped double quotes and the id in square brackets, so ("Check
    /// Only", "Office-7", "12") gives "You are about to run "Check Only" CVD integrity on CVD
    /// Office-7 [ID 12]. ...".
    /// </summary>
    public static string YouAreAboutToRunCvdIntegrity(string cvdIntegrityOption, string cvdName, string cvdId)
    {
      return string.Format("You are about to run \"{0}\" CVD integrity on CVD {1} [ID {2}]. The CVD will be suspended during the integrity check.", cvdIntegrityOption, cvdName, cvdId);
    }

    /// <summary>
    /// This overload adds a label and a final period around a given name; ReportName() with no
    /// parameters returns only the column title.
    /// </summary>
    public static string ReportName(string cvdIntegrityReportName)
    {
      return string.Format("Report Name: {0}.", cvdIntegrityReportName);
    }

    /// <summary>
    /// String.Format is the same method as string.Format. The two values are joined with
    /// underscores: ("admin", "PC7") gives "CVD_Integrity_admin_PC7".
    /// </summary>
    public static string CvdIntegrityReport(string username, string cvdName)
    {
      return String.Format("CVD_Integrity_{0}_{1}", username, cvdName);
    }

    public static string PurgeReportsTask()
    {
      return "PurgeReportTask";
    }

    public static string LayerIntegrityReport(string username, string layerName)
    {
      return String.Format("Layer_Integrity_{0}_{1}", username, layerName);
    }

    public static string EfsDecrypted()
    {
      return "EFS: decrypted";
    }

    /// <summary>
    /// A one-placeholder template whose {0} sits on its own line between "\n" breaks, so the caller
    /// can put a multi-line list there.
    /// </summary>
    public static string ForceRemoveVolumeDetails()
    {
      return "This volume contains the following important EvteTo Mirage data:\n{0}\nRemoving it may cause errors or inconsistencies in your EvteTo Mirage environment.";
    }

    public static string WouldYouLikeToSwitchToTheReportListView(string action)
    {
      return string.Format("Would you like to switch to the Report List view to monitor the progress of the '{0}' action?", action);
    }

    /// <summary>
    /// No placeholders are used, so the call returns the sentence as it is.
    /// </summary>
    public static string UnableToPerformOsMigration()
    {
      return string.Format("Unable to perform Windows OS migration.");
    }

    public static string PleaseSelectForProvisioning()
    {
      return "Please select a device(s) to perform a device provisioning.";
    }

    /// <summary>
    /// The arguments are written in the opposite order to the parameters: ("Base 2", "PC-7") gives
    /// "You are about to provision on PC-7 with the Base 2 base layer."
    /// </summary>
    public static string YouAreAboutToDoDeviceProvisioning(string biString, string deviceString)
    {
      return string.Format("You are about to provision on {0} with the {1} base layer.", deviceString, biString);
    }

    public static string DeviceProvisioning()
    {
      return "Device Provisioning";
    }

    public static string SelectDetanationCvd()
    {
      return "Please select a destination CVD.";
    }

    /// <summary>
    /// The device id is a long, written without digit grouping: (42, "CVD A") gives "Device 42 will
    /// be reconnected to CVD CVD A." because the CVD name goes after the word "CVD".
    /// </summary>
    public static string DeviceWillBeReconnected(long deviceId, string cvdName)
    {
      return string.Format("Device {0} will be reconnected to CVD {1}.", deviceId, cvdName);
    }

    public static string CvdIsActive()
    {
      return "CVD appears to be active."; 
    }

    /// <summary>
    /// A two-placeholder template; the Provisioning Base Layer value fills {0} and the device value
    /// fills {1}.
    /// </summary>
    public static string DriveMismatchDeviceAndBaseLayer()
    {
      return "Target device drives will not be wiped out completely. Provisioning Base Layer: '{0}', Device: '{1}'";
    }

    public static string ProvisioningProhibitedNonSystem()
    {
      return "Provisioning non-system drives is not supported. Provisioning Base Layer: '{0}', Device: '{1}'";
    }

    /// <summary>
    /// The validation type goes right before the final period: "migration" gives "The selected base
    /// layer is not ready for migration.".
    /// </summary>
    public static string LayerBcdNotReady(string validationType)
    {
      return string.Format("The selected base layer is not ready for {0}.", validationType);
    }

    public static string CantVerifyLayerBcd()
    {
      return "Can not verify Windows image readiness.";
    }

    public static string AssignedOn()
    {
      return "Assigned On";
    }    

    public static string ArchivedOn()
    {
      return "Archived On";
    }

    public static string CvdUsersName()
    {
        return "Profile User Name";
    }    
    
    public static string LastUser()
    {
      return "Last User";
    }

    public static string AppLayerRecordingPrescan()
    {
      return "Performing App Layer pre-scan";
    }

    public static string AppLayerRecording()
    {
      return "Recording App Layer";
    }

    public static string CapturingLayer()
    {
      return "Capturing Layer";
    }

    public static string UnableToStartLayerCaptureDeviceIsDisconnected()
    {
      return "Unable to start App Layer capture - the reference device is disconnected";
    }

    public static string GettingUpdatedDeviceInformation()
    {
      return "Getting updated device information...";
    }

    /// <summary>
    /// The fixed text ends with "\n" and then adds DoYouWishToContinue(), so the question starts on
    /// its own line.
    /// </summary>
    public static string CvdsHaveAssignmentsInProgress()
    {
      return "The chosen CVDs have layer assignments in progress.\nThese assignments will be cancelled when layer recording is started.\n" + DoYouWishToContinue();
    }

    public static string CvdHasTasksInProgress()
    {
      return "The CVD has other tasks that are currently in progress.";
    }

    public static string CapturedApplications()
    {
      return "Captured applications:";
    }

    public static string Mode()
    {
      return "Mode";
    }

    public static string AddedAppLayersWithColon()
    {
      return "Added App Layers: ";
    }

    public static string RemovedAppLayersWithColon()
    {
      return "Removed App Layers: ";
    }

    public static string RemovedUserProgram()
    {
      return "Removed User Program";
    }

    public static string CvdUpdate()
    {
      return "CVD Update";
    }

    public static string DeviceCentralization()
    {
      return "Device Centralization";
    }

    public static string BaseImageComparison()
    {
      return "Base Image Comparison";
    }

    /// <summary>
    /// Three numbered steps on separate lines after the opening sentence, all split by "\n".
    /// </summary>
    public static string StartAppLayerStepsSummary()
    {
      return "App Layer capture is done in three steps:\n1. Start App Layer recording and wait for the remote device pre-scan to complete.\n2. Install the applications.\n3. Complete App Layer recording by using Finalize App Layer Capture action on reference CVD.";
    }

    public static string NameRequiredForDriverProfile()
    {
      return "Please provide a name for the profile";
    }

    public static string AtLeasOneRuleRequiredForDriverProfile()
    {
      return "Please provide at least one rule for the profile";
    }

    public static string NameAndAtLeastOneRuleRequiredForDriverProfile()
    {
      return "Please provide a name and at least one rule for the profile";
    }

    public static string PotentialBranchReflectorsDescription()
    {
      return "This view shows the potential branch reflectors for the selected device.";
    }

    public static string PotentialBranchReflectorsShowInBrView()
    {
      return "Show in Branch Reflectors View";
    }

    public static string PotentialBranchReflectors()
    {
      return "Potential Branch Reflectors";
    }

    public static string Close()
    {
      return "Close";
    }

    public static string CheckOnly()
    {
      return "Check Only";
    }

    public static string FixForRestore()
    {
      return "Fix For Restore";
    }

    public static string FixForUpload()
    {
      return "Fix For Upload";
    }

    public static string SystemInitiated()
    {
      return "System-initiated";
    }

    public static string PreviousTasksInProgress()
    {
      return "Ensure previous tasks finished before proceeding";
    }

    /// <summary>
    /// The warning ends with "\n" and is followed by DoYouWishToContinue(), so changing that method
    /// changes this prompt too.
    /// </summary>
    public static string YouAreGoingToAssignCvdPolicyForImageManagementOnly()
    {
      return "You are about to assign a CVD policy for layer management only. As a result, all CVD data and archives will be deleted.\n"+DoYouWishToContinue();
    }

    public static string AssigningAppLayersToDeviceWithoutBaseLayerNotSupported()
    {
      return "Assigning App Layers to device without assigning Base Layer is not supported";
    }

    public static string ViewAgentDowngrade()
    {
      return "EvteTo View Agent version downgrade";
    }

    public static string ViewAgentInstallStatusChangeError(string endpointVer, string layerVer)
    {
      return string.Format("Machine: {0}, Layers: {1}", endpointVer, layerVer);
    }

    /// <summary>
    /// The count is written into a sentence about instances in the layers: 2 gives "Layers being
    /// assigned have 2 View Agent instances."
    /// </summary>
    public static string AssigningMultipleViewAgentsError(int totalInstallCount)
    {
      return string.Format("Layers being assigned have {0} View Agent instances.", totalInstallCount);
    }

    public static string AssigningMultipleViewAgents()
    {
      return "Assigning multiple versions of EvteTo View Agent";
    }

    public static string ViewAgentParadigmShift()
    {
      return "EvteTo View Agent management paradigm shift";
    }

    public static string LegacyViewAgentVersionIsNotSupported()
    {
      return "Legacy EvteTo View Agent version is not supported";
    }

    public static string ViewAgentInMigrationOperation()
    {
      return "EvteTo View Agent is installed in one of the layers";
    }            
    
    public static string ViewAgentInstalledOnDevice(string endpointVer)
    {
      return string.Format("Current EvteTo View Agent version: {0}", endpointVer);
    }

    public static string ViewAgentInstallStatusChange()
    {
      return "EvteTo View Agent is (un)installed on target machine and will be (un)installed by applying base/app layers";
    }

    public static string Sync()
    {
      return "Sync";
    }

    public static string UnableToRetrieveNecessaryDataFromTheDatabase()
    {
      return "Unable to retrieve the necessary data from the database ";
    }

    public static string ConfigPort()
    {
         return "Configuration Port";
    }

    public static string SessionTimeout()
    {
      return "Token expiration time (in hours)";
    }

    public static string UpstreamServer()
    {
      return "Mirage Server";
    }

    public static string UpstreamServerError()
    {
      return "Mirage Server hostname cannot be recognized";
    }

    public static string AuthServer()
    {
      return "LDAP server";
    }

    public static string LdapsEnabled()
    {
      return "Use LDAPS";
    }

    public static string AddAGateway()
    {
      return "Add an Mirage Gateway";
    }

    public static string GatewayAddress()
    {
      return "Mirage Gateway Address";
    }

    public static string Gateways()
    {
      return "Mirage Gateways";
    }

    public static string IncorrectPassword()
    {
      return "Incorrect activation code.";
    }

    public static string ActivationCode()
    {
      return "Activation Code";
    }

    public static string ActivationCodeExplaination()
    {
      return "Activation code is set as part of the Mirage Gateway installation.";
    }

    public static string FailedToCommunicateWithGateway()
    {
      return "Mirage Gateway unavailable. Verify that the Mirage Gateway address and certificate are valid.";
    }

    public static string BaseLayerIsMissingDriverBundle()
    {
      return "Base layer does not contain information on drivers.";
    }

    public static string MissingInfoOnContainerHwDevices()
    {
      return "Device didn't upload information on its HW devices.";
    }

    public static string CvdIsMissingDriverBundle()
    {
      return "CVD does not contain information on drivers.";
    }

    public static string PendingResolution()
    {
      return "Pending resolution";
    }

    public static string InvalidPolicyRule()
    {
      return "Invalid Policy Rule";
    }

    public static string PolicyRulesNotAllowed()
    {
      return "One or more of the policy rules are invalid. Verify that the rules are suitable and import the policy.";
    }

    public static string PolicyExtensionsWarningTitle()
    {
      return "Missing Rules In Upload Policy";
    }

    public static string PolicyExtensionsWarning()
    {
      // The option names are in escaped double quotes, and the three sentences are split by "\n".
      return "Add extension exception rules for the Windows and Program Files folders to avoid loss of system files.\nSelect \"Yes\" to automatically add the suitable exception rules.\nSelect \"No\" to proceed without adding the exception rules.";
    }

    public static string InvalidIncludeRule()
    {
      return "The poilcy rule is invalid. To disable data protection on target devices, select the \"Layer Management Only\" option in the Advanced Settings tab.";
    }

    public static string InvalidExcludeRule()
    {
      return "You cannot add a recursive whole volume policy exception rule. Type a more specific path.";
    }

    public static string CannotAddEmptyRule()
    {
      return "The policy rule must have a path.";
    }

    public static string ShowAlarm()
    {
      return "Show Alarm";
    }

    public static string MirageServer()
    {
      return "Mirage server";
    }

    public static string MirageServerPort()
    {
      return "Mirage Server Port";
    }

    public static string BindUser()
    {
      return "LDAP User DN";
    }

    public static string TokenTime()
    {
      return "Session Duration";
    }

    public static string AuthUserPasswd()
    {
      return "Password";
    }

    public static string GatewayAuthFailedMessage()
    {
      return "Authentication failed. Rejected by Gateway.";
    }

    /// <summary>
    /// Returns the same text as GatewayWrongMirageServerPortMessage from a separate literal.
    /// </summary>
    public static string GatewayWrongMirageServerMessage()
    {
      return "Mirage server configuration error.";
    }

    public static string GatewayWrongMirageServerPortMessage()
    {
      return "Mirage server configuration error.";
    }

    public static string GatewayLDAPErrorMessage()
    {
      return "LDAP Authentication failed. Confirm the LDAP configuration.";
    }

    public static string GatewayTokenExpirationTimeError()
    {
      return "Session timeout configuration error. Verify configuration.";
    }

    public static string GatewayConfigurationDefaultErrorMessage()
    {
      return "Failed to update configuration due to an unknown error.";
    }

    public static string GatewayConfigurationNetworkErrorMessage()
    {
      return "Unable to connect to Gateway. Verify network status.";
    }

    public static string OperationCouldImpactWindowsStoreApplications()
    {
      return "Operation might impact user installed Windows Store applications.";
    }

    public static string Windows81ServicePackDowngradeIsNotSupported()
    {
      return "Windows 8.1 service pack downgrade is not supported.";
    }

    public static string Windows10ServicePackDowngradeIsNotSupported()
    {
      return "Windows 10 version downgrade is not supported.";
    }

    public static string UserSid()
    {
      return "User SID";
    }

    /// <summary>
    /// SourceVm() and SourceVmName() both return "Image", while Instance() returns "Virtual
    /// Machine".
    /// </summary>
    public static string SourceVm()
    {
      return "Image";
    }

    public static string OptimizeCpuAndMemory()
    {
      return "Optimize CPU and Memory";
    }

    public static string VirtualSwitch()
    {
      return "Virtual Switch";
    }

    public static string ConnectionType()
    {
      return "Connection Type";
    }

    public static string LastSync()
    {
      return "Last Sync";
    }

    public static string Entitlement()
    {
      return "Entitlement";
    }

    public static string EntitlementUrl()
    {
      return "Download URL";
    }

    public static string Entitlements()
    {
      return "Entitlements";
    }

    public static string Restriction()
    {
      return "Restriction";
    }

    public static string Instance()
    {
      return "Virtual Machine";
    }

    public static string ExpirationDate()
    {
      return "Expiration Date";
    }

    public static string ActivationDate()
    {
      return "Activation date";
    }

    public static string UsbPorts()
    {
      return "USB Devices";
    }

    public static string AllowSharedFoldersSetting()
    {
      return "Folder Sharing";
    }

    public static string AllowChangeMemoryAndCpuSettings()
    {
      return "Memory and CPU";
    }

    public static string AllowFileOperations()
    {
      return "Copy and Paste";
    }

    public static string AllowFileDragDropOperations()
    {
      return "Drag and Drop";
    }

    public static string AllowMultipleInstances()
    {
      return "Multiple VMs";
    }

    public static string ServerPolling()
    {
      return "Server Polling";
    }

    public static string InstanceCount()
    {
      return "Number of Instances";
    }

    public static string CacheLifetime()
    {
      return "Offline Time Limit";
    }

    public static string ServerUrl()
    {
      return "Server URL";
    }

    public static string ExpirationMessage()
    {
      return "Expiration message";
    }

    public static string ShowWarningMsg()
    {
      return "Show warning message";
    }

    public static string WarningMsgText()
    {
      return "Warning message text";
    }

    public static string WarningMsgTime()
    {
      return "Warning message time";
    }

    public static string Url()
    {
      return "URL";
    }

    /// <summary>
    /// Returns "Icon", not the word in its name.
    /// </summary>
    public static string Image()
    {
      return "Icon";
    }

    public static string Eula()
    {
      return "EULA";
    }

    public static string Minutes()
    {
      return "minutes";
    }

    public static string Hours()
    {
      return "hours";
    }

    public static string Days()
    {
      return "days";
    }

    public static string Units()
    {
      return "units";
    }

    public static string BinaryEncoding()
    {
      return "Binary encoding";
    }

    public static string ImageData()
    {
      return "Image data";
    }

    public static string Salt()
    {
      return "salt";
    }

    public static string RequirePasswordChange()
    {
      return "Require password change";
    }

    public static string PolicyName()
    {
      return "Policy Name";
    }

    public static string SourceVmName()
    {
      return "Image";
    }

    public static string SourceVmDescription()
    {
      return "Image Description";
    }

    public static string SourceVmUrl()
    {
      return "Image URL";
    }

    public static string PolicyExpirationDate()
    {
      return "Policy Expiration Date";
    }

    public static string Sid()
    {
      return "SID";
    }

    public static string RestrictionName()
    {
      return "Policy";
    }

    public static string TimedOut()
    {
      return "Timed Out";
    }

    public static string BiosId()
    {
      return "BIOS ID";
    }

    /// <summary>
    /// Revoked and Revoking return "Locked out" and "Locking out", not the words in their names.
    /// </summary>
    public static string Revoked()
    {
      return "Locked out";
    }

    public static string Revoking()
    {
      return "Locking out";
    }
    /// <summary>
    /// Returns "Enabled" when the flag is true and an empty string otherwise, never null, so a
    /// disabled state shows as a blank cell.
    /// </summary>
    public static string GatewayEnabled(bool enabled)
    {
      if(enabled) return "Enabled";
      return "";
    }
    
    public static string ExInState()
    {
      return "Gateway";
    }

    /// <summary>
    /// Ends with "\r\n", so text added after it starts on a new line.
    /// </summary>
    public static string FailedToFetchBaseLayerImage()
    {
      return "Can't fetch base layer image from DB.\r\n";
    }

    /// <summary>
    /// Ends with a colon and no space, so an image id added directly after it has no separating
    /// space.
    /// </summary>
    public static string FailedToFetchAppLayerImage()
    {
      return "Can't fetch app layer image from DB with the following image id:";
    }

    public static string FailedToSaveReportIntoVolumn()
    {
      return "Report generation failed. Unable to save report data to server volume.";
    }

    public static string GatewayServer()
    {
      return "Gateway Address";
    }

    public static string GatewayPort()
    {
      return "Gateway Conf Port";
    }

    public static string Unlimited()
    {
      return "Unlimited";
    }

    public static string InvalidEmailSetting()
    {
        return "Invalid Email settings";
    }

    public static string UnauthenticatedSender()
    {
        return "Sender is unauthenticated";
    }

    /// <summary>
    /// Host and port are joined with a colon: ("mailhost", 25) gives "SMTP server mailhost:25 is
    /// not reachable". The port is written with no digit grouping.
    /// </summary>
    public static string EmailHostUnReachable(string host, int port)
    {
        return string.Format("SMTP server {0}:{1} is not reachable", host, port);
    }

    public static string MailboxUnavailable()
    {
      return "Client does not have permissions to send as this sender.";
    }

    public static string UefiOnWinPeIsNotSupported()
    {
        return "Mirage WinPE based bare metal provisioning does not support disk partitioning on endpoints running UEFI boot mode";
    }

    public static string NoDeviceDriveInformationTitle()
    {
      return "Target device disk information is missing";
    }

    public static string NoDeviceDriveInformationDescription()
    {
      return "Mirage could not detect the target device disk.";
    }

    public static string WinPeBootModeAndPartitionMismatch(bool isBootModeUefi)
    {
      return "Invalid boot mode configuration";
    }

    /// <summary>
    /// The flag chooses both inserted words: true gives "UEFI" with "MBR", false gives "Legacy"
    /// with "GPT". The sentence keeps a trailing space after its period and uses a typographic
    /// apostrophe.
    /// </summary>
    public static string WinPeBootModeAndPartitionMismatchError(bool isBootModeUefi)
    {
      return string.Format("The endpoint’s boot mode {0} does not support its disk partition layout {1} and will fail to boot. ", isBootModeUefi ? "UEFI" : "Legacy", isBootModeUefi ? "MBR" : "GPT");
    }

    /// <summary>
    /// The text has no placeholders, so string.Format returns it as it is. The Title and
    /// Description methods for each bare metal provisioning case return identical sentences.
    /// </summary>
    public static string PosReady2009BMPOnGPTErrorTitle()
    {
      return string.Format("Bare metal provisioning to POSReady2009 doesn't support GPT disk partition layout");
    }

    public static string PosReady2009BMPOnGPTErrorDescription()
    {
      return string.Format("Bare metal provisioning to POSReady2009 doesn't support GPT disk partition layout");
    }

    public static string PosReady2009BMPWithAppLayersTitle()
    {
      return string.Format("Bare metal provisioning to POSReady2009 doesn't support app layers");
    }

    public static string PosReady2009BMPWithAppLayersDescription()
    {
      return string.Format("Bare metal provisioning to POSReady2009 doesn't support app layers");
    }

    public static string WaitingForCaptureAppLayerFromVirtualDisk()
    {
      return "Preparing to capture app layer from virtual disk";
    }

    public static string CaptureAppLayerFromVirtualDisk()
    {
      return "Capture app layer from virtual disk";
    }

    public static string CopyVirtualDisk()
    {
      return "Copy virtual disk";
    }

    public static string VolumeType_ServiceVolume()
    {
        return "USMT & Driver library";
    }

    public static string VolumeType_Regular()
    {
      return "Standard volume";
    }

    public static string MixingAssignmentsWarning(string previousState, string desiredState)
    {
      return string.Format("Previous Layer Assignment was {0}, new Layer Assignment will be {1}", previousState, desiredState);
    }

    /// <summary>
    /// The management name goes in the middle of the first sentence, between "MongoDB" and "node";
    /// the crash form below places it the same way.
    /// </summary>
    public static string MongoLatencyThresholdReached(string managementName)
    {
      return string.Format("MongoDB latency reached a critical threshold, shutting down MongoDB {0} node for maintenance. Resolve the issue and start the MongoDB from the Management Servers tab of the Mirage Web Management.", managementName);
    }

    public static string MongoCrashThresholdReached(string managementName)
    {
      return string.Format("MongoDB crashes reached a critical threshold, shutting down MongoDB {0} node for maintenance. Resolve the issue and start the MongoDB from the Management Servers tab of the Mirage Web Management.", managementName);
    }

    public static string MongoLatencyThresholdStatus()
    {
      return "MongoDB is disabled due to high latency to the data disk";
    }

    public static string MongoCrashThresholdStatus()
    {
      return "MongoDB is disabled due to repetitive crashes";
    }

    public static string MongoReplicatingStatus()
    {
      return "MongoDB is replicating or rebuilding index, please wait...";
    }

    /// <summary>
    /// A single sentence run with no line breaks, ending without a final period.
    /// </summary>
    public static string NotEnoughManagementServersMessage()
    {
        return "Your system only has a single Management Server installed. Set up multiple Management Servers to prevent data loss in case the Management Server fails. Important: Do not clone the VM";
    }

    /// <summary>
    /// The second half holds an HTML anchor element that opens in a new window. The text reads as
    /// intended only where HTML is rendered; a plain-text view shows the tags as they are written.
    /// </summary>
    public static string ManagementHighAvailabilityMessage()
    {
        return "One or more of your Management Servers or MongoDB nodes are down. View the Management Servers tab for details and monitor the Mongo log. "
              + "After resolving the issue start the Management Server via Management Servers tab. See <a href=\"https://kb.vendor.example/selfservice/microsites/search.do?language=en_US&cmd=displayKC&externalId=2144975\" target=\"_blank\">KB2144975</a>";
    }
  }
}
