/*
 * Exposes localized interface text as static read-only string properties, each of which looks up
 * its text by a fixed key through one shared ResourceManager. The manager is created on first use
 * from the base name Web.Common.Resources.CvdsInventory in this class's own assembly and then
 * reused by every property. An optional static Culture value is passed to every lookup; while it
 * stays null, the manager resolves against the calling thread's current UI culture. No call order
 * is required, because any property getter triggers the lazy setup itself.
 */
namespace Web.Common.L10n {
    /// <summary>
    /// The attributes mark the class as produced by the strongly typed resource builder and as
    /// non-user code, so with Just My Code enabled the debugger steps over these getters rather
    /// than into them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class CvdsInventory {
        
        /// <summary>
        /// This cached manager is shared by all properties. It stays null until the first read of
        /// ResourceManager, which fills it, and nothing in this class clears it afterwards.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// This culture override is applied to every lookup. While it is null, each call resolves
        /// against the current thread's CurrentUICulture, so requests on different threads can get
        /// different languages. A non-null value applies to every caller in the process because the
        /// field is static.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// The constructor is internal and empty, so nothing outside this assembly can create an
        /// instance, and no instance state exists because every member is static. The suppression
        /// attribute silences the code-analysis warning that this constructor is never called.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CvdsInventory() {
        }
        
        /// <summary>
        /// The Advanced browsable state hides this property from default IntelliSense listings. It
        /// still compiles and works normally for any caller who names it.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Construction is triggered only when no manager is cached yet. No lock is taken,
                // so two threads arriving together may each build a manager. Both use the same
                // base name and assembly, and whichever assignment lands last is kept.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the embedded resource's namespace-qualified name,
                    // and it sits under Web.Common.Resources rather than this class's namespace.
                    // Moving or renaming the .resx therefore has to be mirrored here. Resources
                    // for the neutral culture are searched in the assembly that contains this
                    // class, and satellite assemblies for other cultures are located relative to
                    // it.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Web.Common.Resources.CvdsInventory", typeof(CvdsInventory).Assembly);
                    resourceMan = temp;
                }
                // Every read after the first returns the cached instance without building anything
                // new.
                return resourceMan;
            }
        }
        
        /// <summary>
        /// The getter and setter are plain field accesses with no validation. Assigning a culture
        /// changes the lookup for all properties in this class at once, and assigning null restores
        /// the thread UI culture fallback.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Every string property follows this pattern: the key passed to GetString is the
        /// property's own name, spelled identically. resourceCulture is read at call time, so a
        /// Culture change takes effect on the next read. For example, with Culture null and a
        /// thread UI culture of fr-CA, reading this property tries fr-CA, then fr, then the neutral
        /// resources, and returns the first match.
        /// </summary>
        public static string ActionApplyDriverLib {
            get {
                // GetString returns null rather than throwing when no resource set in the fallback
                // chain contains the key. A key renamed in the .resx but not here therefore gives
                // the caller null.
                return ResourceManager.GetString("ActionApplyDriverLib", resourceCulture);
            }
        }
        
        public static string ActionArchive {
            get {
                return ResourceManager.GetString("ActionArchive", resourceCulture);
            }
        }
        
        public static string ActionAssignBaseLayer {
            get {
                return ResourceManager.GetString("ActionAssignBaseLayer", resourceCulture);
            }
        }
        
        /// <summary>
        /// Keys stay distinct even where their names are close, as with ActionAssignPolicy,
        /// ActionAssignPolicyTitle and ActionAssigningPolicyMessage. Each one reads its own entry,
        /// and none is derived from another.
        /// </summary>
        public static string ActionAssigningPolicyMessage {
            get {
                return ResourceManager.GetString("ActionAssigningPolicyMessage", resourceCulture);
            }
        }
        
        public static string ActionAssignPolicy {
            get {
                return ResourceManager.GetString("ActionAssignPolicy", resourceCulture);
            }
        }
        
        public static string ActionAssignPolicyTitle {
            get {
                return ResourceManager.GetString("ActionAssignPolicyTitle", resourceCulture);
            }
        }
        
        public static string ActionAssignToDevice {
            get {
                return ResourceManager.GetString("ActionAssignToDevice", resourceCulture);
            }
        }
        
        public static string ActionCaptureBiFromRefCvd {
            get {
                return ResourceManager.GetString("ActionCaptureBiFromRefCvd", resourceCulture);
            }
        }
        
        public static string ActionChangeVolume {
            get {
                return ResourceManager.GetString("ActionChangeVolume", resourceCulture);
            }
        }
        
        public static string ActionCollectLogs {
            get {
                return ResourceManager.GetString("ActionCollectLogs", resourceCulture);
            }
        }
        
        public static string ActionConfigure {
            get {
                return ResourceManager.GetString("ActionConfigure", resourceCulture);
            }
        }
        
        public static string ActionCvdChangeVolumeCaption {
            get {
                return ResourceManager.GetString("ActionCvdChangeVolumeCaption", resourceCulture);
            }
        }
        
        public static string ActionCvdChangeVolumeError {
            get {
                return ResourceManager.GetString("ActionCvdChangeVolumeError", resourceCulture);
            }
        }
        
        public static string ActionCvdChangeVolumeTitle {
            get {
                return ResourceManager.GetString("ActionCvdChangeVolumeTitle", resourceCulture);
            }
        }
        
        public static string ActionCvdChangingVolumeMessage {
            get {
                return ResourceManager.GetString("ActionCvdChangingVolumeMessage", resourceCulture);
            }
        }
        
        public static string ActionCvdCollectLog {
            get {
                return ResourceManager.GetString("ActionCvdCollectLog", resourceCulture);
            }
        }
        
        /// <summary>
        /// Confirmation text comes in separate Single and Plural keys. This class does not count
        /// items or choose between the two, so the choice of property for a given selection size
        /// rests with the caller.
        /// </summary>
        public static string ActionCvdDeviceRestartToolbarActionConfirmationPluralContent {
            get {
                return ResourceManager.GetString("ActionCvdDeviceRestartToolbarActionConfirmationPluralContent", resourceCulture);
            }
        }
        
        public static string ActionCvdDeviceRestartToolbarActionConfirmationSingleContent {
            get {
                return ResourceManager.GetString("ActionCvdDeviceRestartToolbarActionConfirmationSingleContent", resourceCulture);
            }
        }
        
        public static string ActionCvdDeviceRestartToolbarActionConfirmationTitle {
            get {
                return ResourceManager.GetString("ActionCvdDeviceRestartToolbarActionConfirmationTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// The loading mask message is a separate key from the confirmation keys of the same
        /// action. Each read is an independent lookup with no caching of the string at this level,
        /// so the manager is consulted on every access.
        /// </summary>
        public static string ActionCvdDeviceRestartToolbarActionLoadingMaskMessage {
            get {
                return ResourceManager.GetString("ActionCvdDeviceRestartToolbarActionLoadingMaskMessage", resourceCulture);
            }
        }
        
        public static string ActionCvdIntegrity {
            get {
                return ResourceManager.GetString("ActionCvdIntegrity", resourceCulture);
            }
        }
        
        /// <summary>
        /// The resume group repeats the restart group's layout of Title, SingleContent,
        /// PluralContent and LoadingMaskMessage keys. Each of the four must exist in the .resx for
        /// its property to return text rather than null.
        /// </summary>
        public static string ActionCvdResumeToolbarActionConfirmationPluralContent {
            get {
                return ResourceManager.GetString("ActionCvdResumeToolbarActionConfirmationPluralContent", resourceCulture);
            }
        }
        
        public static string ActionCvdResumeToolbarActionConfirmationSingleContent {
            get {
                return ResourceManager.GetString("ActionCvdResumeToolbarActionConfirmationSingleContent", resourceCulture);
            }
        }
        
        public static string ActionCvdResumeToolbarActionConfirmationTitle {
            get {
                return ResourceManager.GetString("ActionCvdResumeToolbarActionConfirmationTitle", resourceCulture);
            }
        }
        
        public static string ActionCvdResumeToolbarActionLoadingMaskMessage {
            get {
                return ResourceManager.GetString("ActionCvdResumeToolbarActionLoadingMaskMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// The suspend group uses the same four-key layout. The keys differ from the resume group
        /// only in the action word, so a mistyped word here would silently read a missing entry.
        /// </summary>
        public static string ActionCvdSuspendToolbarActionConfirmationPluralContent {
            get {
                return ResourceManager.GetString("ActionCvdSuspendToolbarActionConfirmationPluralContent", resourceCulture);
            }
        }
        
        public static string ActionCvdSuspendToolbarActionConfirmationSingleContent {
            get {
                return ResourceManager.GetString("ActionCvdSuspendToolbarActionConfirmationSingleContent", resourceCulture);
            }
        }
        
        public static string ActionCvdSuspendToolbarActionConfirmationTitle {
            get {
                return ResourceManager.GetString("ActionCvdSuspendToolbarActionConfirmationTitle", resourceCulture);
            }
        }
        
        public static string ActionCvdSuspendToolbarActionLoadingMaskMessage {
            get {
                return ResourceManager.GetString("ActionCvdSuspendToolbarActionLoadingMaskMessage", resourceCulture);
            }
        }
        
        public static string ActionDelete {
            get {
                return ResourceManager.GetString("ActionDelete", resourceCulture);
            }
        }
        
        /// <summary>
        /// The branch reflector enable and disable groups follow the same four-key layout, with
        /// Button in the key name. ResourceManager matches keys case-sensitively by default, so the
        /// exact casing shown must exist in the .resx.
        /// </summary>
        public static string ActionDisableBranchReflectorButtonConfirmationPluralContent {
            get {
                return ResourceManager.GetString("ActionDisableBranchReflectorButtonConfirmationPluralContent", resourceCulture);
            }
        }
        
        public static string ActionDisableBranchReflectorButtonConfirmationSingleContent {
            get {
                return ResourceManager.GetString("ActionDisableBranchReflectorButtonConfirmationSingleContent", resourceCulture);
            }
        }
        
        public static string ActionDisableBranchReflectorButtonConfirmationTitle {
            get {
                return ResourceManager.GetString("ActionDisableBranchReflectorButtonConfirmationTitle", resourceCulture);
            }
        }
        
        public static string ActionDisableBranchReflectorButtonLoadingMaskMessage {
            get {
                return ResourceManager.GetString("ActionDisableBranchReflectorButtonLoadingMaskMessage", resourceCulture);
            }
        }
        
        public static string ActionEnableBranchReflectorButtonConfirmationPluralContent {
            get {
                return ResourceManager.GetString("ActionEnableBranchReflectorButtonConfirmationPluralContent", resourceCulture);
            }
        }
        
        public static string ActionEnableBranchReflectorButtonConfirmationSingleContent {
            get {
                return ResourceManager.GetString("ActionEnableBranchReflectorButtonConfirmationSingleContent", resourceCulture);
            }
        }
        
        public static string ActionEnableBranchReflectorButtonConfirmationTitle {
            get {
                return ResourceManager.GetString("ActionEnableBranchReflectorButtonConfirmationTitle", resourceCulture);
            }
        }
        
        public static string ActionEnableBranchReflectorButtonLoadingMaskMessage {
            get {
                return ResourceManager.GetString("ActionEnableBranchReflectorButtonLoadingMaskMessage", resourceCulture);
            }
        }
        
        public static string ActionEnforceLayer {
            get {
                return ResourceManager.GetString("ActionEnforceLayer", resourceCulture);
            }
        }
        
        /// <summary>
        /// ActionEnforceLayer and ActionEnforceLayers are two separate keys. Nothing here maps one
        /// to the other by count.
        /// </summary>
        public static string ActionEnforceLayers {
            get {
                return ResourceManager.GetString("ActionEnforceLayers", resourceCulture);
            }
        }
        
        public static string ActionFilePortalAllow {
            get {
                return ResourceManager.GetString("ActionFilePortalAllow", resourceCulture);
            }
        }
        
        public static string ActionFilePortalBlock {
            get {
                return ResourceManager.GetString("ActionFilePortalBlock", resourceCulture);
            }
        }
        
        public static string ActionManageCollections {
            get {
                return ResourceManager.GetString("ActionManageCollections", resourceCulture);
            }
        }
        
        public static string ActionNote {
            get {
                return ResourceManager.GetString("ActionNote", resourceCulture);
            }
        }
        
        public static string ActionOsMigration {
            get {
                return ResourceManager.GetString("ActionOsMigration", resourceCulture);
            }
        }
        
        public static string ActionRestart {
            get {
                return ResourceManager.GetString("ActionRestart", resourceCulture);
            }
        }
        
        public static string ActionRestore {
            get {
                return ResourceManager.GetString("ActionRestore", resourceCulture);
            }
        }
        
        public static string ActionResume {
            get {
                return ResourceManager.GetString("ActionResume", resourceCulture);
            }
        }
        
        public static string ActionRevertToSnapshot {
            get {
                return ResourceManager.GetString("ActionRevertToSnapshot", resourceCulture);
            }
        }
        
        public static string ActionSuspend {
            get {
                return ResourceManager.GetString("ActionSuspend", resourceCulture);
            }
        }
        
        public static string ActionSync {
            get {
                return ResourceManager.GetString("ActionSync", resourceCulture);
            }
        }
        
        public static string ArchivedReferenceCvds {
            get {
                return ResourceManager.GetString("ArchivedReferenceCvds", resourceCulture);
            }
        }
        
        public static string AssignAppLayer {
            get {
                return ResourceManager.GetString("AssignAppLayer", resourceCulture);
            }
        }
        
        /// <summary>
        /// Cancel is looked up only in this class's resource set, so its text comes from
        /// Web.Common.Resources.CvdsInventory and can be translated here independently.
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string ConfigureBranchReflectorTitle {
            get {
                return ResourceManager.GetString("ConfigureBranchReflectorTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// In this group the suffixes are Singular and Plural rather than the SingleContent and
        /// PluralContent used by the toolbar groups above. Property names match their keys exactly,
        /// so the differing spelling must be kept in the .resx.
        /// </summary>
        public static string ConfirmFilePortalAllowPlural {
            get {
                return ResourceManager.GetString("ConfirmFilePortalAllowPlural", resourceCulture);
            }
        }
        
        public static string ConfirmFilePortalAllowSingular {
            get {
                return ResourceManager.GetString("ConfirmFilePortalAllowSingular", resourceCulture);
            }
        }
        
        public static string ConfirmFilePortalAllowTitle {
            get {
                return ResourceManager.GetString("ConfirmFilePortalAllowTitle", resourceCulture);
            }
        }
        
        public static string ConfirmFilePortalBlockPlural {
            get {
                return ResourceManager.GetString("ConfirmFilePortalBlockPlural", resourceCulture);
            }
        }
        
        public static string ConfirmFilePortalBlockSingular {
            get {
                return ResourceManager.GetString("ConfirmFilePortalBlockSingular", resourceCulture);
            }
        }
        
        public static string ConfirmFilePortalBlockTitle {
            get {
                return ResourceManager.GetString("ConfirmFilePortalBlockTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// Key casing is mixed, with CVD here and Cvd on neighbouring keys. The lookup uses the
        /// exact string shown, so the two spellings are different keys.
        /// </summary>
        public static string CVDActionPluralSubTitle {
            get {
                return ResourceManager.GetString("CVDActionPluralSubTitle", resourceCulture);
            }
        }
        
        public static string CvdCollectingLog {
            get {
                return ResourceManager.GetString("CvdCollectingLog", resourceCulture);
            }
        }
        
        public static string CvdCollectLogDestination {
            get {
                return ResourceManager.GetString("CvdCollectLogDestination", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like every property here, this returns only the localized text stored under the key
        /// CvdCollectLogFTPPassword. It reads no configuration or user data.
        /// </summary>
        public static string CvdCollectLogFTPPassword {
            get {
                return ResourceManager.GetString("CvdCollectLogFTPPassword", resourceCulture);
            }
        }
        
        public static string CvdCollectLogFTPServer {
            get {
                return ResourceManager.GetString("CvdCollectLogFTPServer", resourceCulture);
            }
        }
        
        public static string CvdCollectLogFTPUserName {
            get {
                return ResourceManager.GetString("CvdCollectLogFTPUserName", resourceCulture);
            }
        }
        
        public static string CvdCollectLogNoticeContent {
            get {
                return ResourceManager.GetString("CvdCollectLogNoticeContent", resourceCulture);
            }
        }
        
        public static string CvdCollectLogNoticeTitle {
            get {
                return ResourceManager.GetString("CvdCollectLogNoticeTitle", resourceCulture);
            }
        }
        
        public static string CvdCollectLogReportLevel {
            get {
                return ResourceManager.GetString("CvdCollectLogReportLevel", resourceCulture);
            }
        }
        
        /// <summary>
        /// CvdCollectLogTypeFTP and CvdCollectLogTypeRemoteShare are independent entries. This
        /// class keeps no list or enumeration tying them together, so any code that offers both
        /// must read each property itself.
        /// </summary>
        public static string CvdCollectLogTypeFTP {
            get {
                return ResourceManager.GetString("CvdCollectLogTypeFTP", resourceCulture);
            }
        }
        
        public static string CvdCollectLogTypeRemoteShare {
            get {
                return ResourceManager.GetString("CvdCollectLogTypeRemoteShare", resourceCulture);
            }
        }
        
        public static string CvdCollectLogUNCPath {
            get {
                return ResourceManager.GetString("CvdCollectLogUNCPath", resourceCulture);
            }
        }
        
        /// <summary>
        /// A getter throws MissingManifestResourceException only when no resource set at all, the
        /// neutral one included, can be found for the base name. A resource set that exists but
        /// lacks this key gives null instead.
        /// </summary>
        public static string CvdNotExist {
            get {
                return ResourceManager.GetString("CvdNotExist", resourceCulture);
            }
        }
        
        public static string CvdsInCollectionQuicksearchWatermark {
            get {
                return ResourceManager.GetString("CvdsInCollectionQuicksearchWatermark", resourceCulture);
            }
        }
        
        public static string CvdsInLayerQuicksearchWatermark {
            get {
                return ResourceManager.GetString("CvdsInLayerQuicksearchWatermark", resourceCulture);
            }
        }
        
        public static string CvdsInventoryContainerTitle {
            get {
                return ResourceManager.GetString("CvdsInventoryContainerTitle", resourceCulture);
            }
        }
        
        public static string CvdsInventoryQuicksearchWatermark {
            get {
                return ResourceManager.GetString("CvdsInventoryQuicksearchWatermark", resourceCulture);
            }
        }
        
        public static string DeviceActionPluralSubTitle {
            get {
                return ResourceManager.GetString("DeviceActionPluralSubTitle", resourceCulture);
            }
        }
        
        public static string FailedToOpenCvd {
            get {
                return ResourceManager.GetString("FailedToOpenCvd", resourceCulture);
            }
        }
        
        public static string FilePortalMaskMessage {
            get {
                return ResourceManager.GetString("FilePortalMaskMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// The filter keys are read the same way. Each one is an independent entry with no shared
        /// prefix handling, so adding a filter means adding both a property and a matching .resx
        /// key.
        /// </summary>
        public static string FilterArchivedCvds {
            get {
                return ResourceManager.GetString("FilterArchivedCvds", resourceCulture);
            }
        }
        
        public static string FilterAssignedCvds {
            get {
                return ResourceManager.GetString("FilterAssignedCvds", resourceCulture);
            }
        }
        
        public static string FilterDefault {
            get {
                return ResourceManager.GetString("FilterDefault", resourceCulture);
            }
        }
        
        public static string FilterEmpty {
            get {
                return ResourceManager.GetString("FilterEmpty", resourceCulture);
            }
        }
        
        public static string FilterLabel {
            get {
                return ResourceManager.GetString("FilterLabel", resourceCulture);
            }
        }
        
        public static string FilterPendingRestoreCvds {
            get {
                return ResourceManager.GetString("FilterPendingRestoreCvds", resourceCulture);
            }
        }
        
        public static string FilterReferencedCvds {
            get {
                return ResourceManager.GetString("FilterReferencedCvds", resourceCulture);
            }
        }
        
        public static string LimitTextAreaHint {
            get {
                return ResourceManager.GetString("LimitTextAreaHint", resourceCulture);
            }
        }
        
        /// <summary>
        /// The log level keys are read one at a time. This class keeps no collection of them, so
        /// code that offers these levels must reference each property it needs.
        /// </summary>
        public static string LogLevelFull {
            get {
                return ResourceManager.GetString("LogLevelFull", resourceCulture);
            }
        }
        
        public static string LogLevelLogs {
            get {
                return ResourceManager.GetString("LogLevelLogs", resourceCulture);
            }
        }
        
        public static string LogLevelMedium {
            get {
                return ResourceManager.GetString("LogLevelMedium", resourceCulture);
            }
        }
        
        public static string ManageCollectionsTitle {
            get {
                return ResourceManager.GetString("ManageCollectionsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// OK, like Cancel, is resolved through the same manager and culture as every other key
        /// here, so a Culture override also switches these button labels.
        /// </summary>
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        /// <summary>
        /// Property name and key are identical here. Renaming the property with a refactoring tool
        /// leaves the string literal unchanged, so the key passed to GetString must be renamed to
        /// match.
        /// </summary>
        public static string PotentialBrsSortNotification {
            get {
                return ResourceManager.GetString("PotentialBrsSortNotification", resourceCulture);
            }
        }
        
        public static string PotentialBrsTitle {
            get {
                return ResourceManager.GetString("PotentialBrsTitle", resourceCulture);
            }
        }
        
        public static string ShowPotentialBrs {
            get {
                return ResourceManager.GetString("ShowPotentialBrs", resourceCulture);
            }
        }
        
        public static string SuccessTitle {
            get {
                return ResourceManager.GetString("SuccessTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// The order of properties has no effect on lookup. A new key can be placed anywhere in the
        /// class as long as its property name and string literal agree.
        /// </summary>
        public static string UpdateCommentButton {
            get {
                return ResourceManager.GetString("UpdateCommentButton", resourceCulture);
            }
        }
        
        public static string UpdateCommentFormTitle {
            get {
                return ResourceManager.GetString("UpdateCommentFormTitle", resourceCulture);
            }
        }
        
        public static string UpdateCommentLabel {
            get {
                return ResourceManager.GetString("UpdateCommentLabel", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like all getters here, this one is evaluated on each read. A caller that stores the
        /// returned string in a field keeps the text for whatever culture was active at that
        /// moment.
        /// </summary>
        public static string UpdateCommentMaskMessage {
            get {
                return ResourceManager.GetString("UpdateCommentMaskMessage", resourceCulture);
            }
        }
    }
}
