using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common.DisplayEnum;

namespace Management.ClientCommon
{
    public abstract class BoolInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            bool result;
            // Null or unrecognised text gives null rather than false, so callers can tell no value
            // from a false value.
            return StringUtils.TryParseBool(input, out result) ? (object)result : null;
        }

        /// <summary>
        /// An empty input may match both values, depending on how StringUtils treats an empty
        /// search string; the list can hold zero, one or two entries.
        /// </summary>
        public System.Collections.Generic.IList<object> Matches(string input)
        {
            var results = new System.Collections.Generic.List<object>();

            // The argument order asks whether "true" contains the typed text, so partial input
            // such as "tr" or "e" offers candidates; "e" offers both true and false.
            if (StringUtils.ContainsIgnoreCase("true", input))
            {
                results.Add(true);
            }

            if (StringUtils.ContainsIgnoreCase("false", input))
            {
                results.Add(false);
            }

            return results;
        }
    }

    public abstract class UpDownInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            // Null is rejected before the comparison so it yields null like any other unrecognised
            // text.
            if (input == null)
            {
                return null;
            }

            // Comparison is against the localized display text, so the accepted words follow the
            // current resource language.
            if (StringUtils.EqualsIgnoreCase(input, Ralsalia.Common.ManagementStrings.Up()))
            {
                return true;
            }

            if (StringUtils.EqualsIgnoreCase(input, Ralsalia.Common.ManagementStrings.Down()))
            {
                return false;
            }

            return null;
        }

        public System.Collections.Generic.IList<object> Matches(string input)
        {
            var results = new System.Collections.Generic.List<object>();

            // As in the bool parser, the display text is searched for the typed fragment, so
            // partial words list candidates.
            if (StringUtils.ContainsIgnoreCase(Ralsalia.Common.ManagementStrings.Up(), input))
            {
                results.Add(true);
            }

            if (StringUtils.ContainsIgnoreCase(Ralsalia.Common.ManagementStrings.Down(), input))
            {
                results.Add(false);
            }

            return results;
        }
    }

    public abstract class ExInStateInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            if (input == null)
            {
                return null;
            }

            // GatewayEnabled(true) and GatewayEnabled(false) supply the localized texts that map
            // to true and false.
            if (StringUtils.EqualsIgnoreCase(input, Ralsalia.Common.ManagementStrings.GatewayEnabled(true)))
            {
                return true;
            }

            if (StringUtils.EqualsIgnoreCase(input, Ralsalia.Common.ManagementStrings.GatewayEnabled(false)))
            {
                return false;
            }

            return null;
        }

        public System.Collections.Generic.IList<object> Matches(string input)
        {
            var results = new System.Collections.Generic.List<object>();

            if (StringUtils.ContainsIgnoreCase(Ralsalia.Common.ManagementStrings.GatewayEnabled(true), input))
            {
                results.Add(true);
            }

            if (StringUtils.ContainsIgnoreCase(Ralsalia.Common.ManagementStrings.GatewayEnabled(false), input))
            {
                results.Add(false);
            }

            return results;
        }
    }

    public abstract class OnOffInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            if (input == null)
            {
                return null;
            }

            // Only a full, case-insensitive match of the localized On or Off text is accepted;
            // anything else gives null.
            if (StringUtils.EqualsIgnoreCase(input, Ralsalia.Common.ManagementStrings.On()))
            {
                return true;
            }

            if (StringUtils.EqualsIgnoreCase(input, Ralsalia.Common.ManagementStrings.Off()))
            {
                return false;
            }

            return null;
        }

        public System.Collections.Generic.IList<object> Matches(string input)
        {
            var results = new System.Collections.Generic.List<object>();

            if (StringUtils.ContainsIgnoreCase(Ralsalia.Common.ManagementStrings.On(), input))
            {
                results.Add(true);
            }

            if (StringUtils.ContainsIgnoreCase(Ralsalia.Common.ManagementStrings.Off(), input))
            {
                results.Add(false);
            }

            return results;
        }
    }

    public abstract class StringInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            // Null becomes an empty string instead of null, so every string column always gets a
            // non-null filter value.
            return input == null ? (object)string.Empty : input.Trim();
        }
    }

    public abstract class DateInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            System.DateTime result;
            // Input is read as local time and converted to UTC before clamping, so the clamp
            // applies to the UTC value. Unparseable or null text gives null.
            return System.DateTime.TryParse(input, out result)
                ? WrapToSqlDateTime(ClientEnvironment.CreateTimeZoneManager().ConvertLocalTimeToUTC(result))
                : null;
        }

        private object WrapToSqlDateTime(System.DateTime date)
        {
            // Clamp bounds for the database datetime range; a parsed value at or beyond a bound is
            // replaced by the bound itself.
            var min = new System.DateTime(1753, 1, 1, 12, 0, 0);
            var max = new System.DateTime(9999, 12, 31, 11, 59, 59);
            // Example: a year 1 date becomes 1753-01-01 12:00:00, and 9999-12-31 23:00 becomes
            // 9999-12-31 11:59:59. The bounds use 12:00 and 11:59:59, not midnight and end of day.
            return date <= min ? min : date >= max ? max : (object)date;
        }
    }

    public abstract class ImageVersionInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            if (input == null)
            {
                return null;
            }

            // String.Split always returns at least one element, so the length check below cannot
            // trigger for non-null input.
            string[] splitVersion = input.Split('.');
            if (splitVersion.Length == 0)
            {
                return null;
            }

            int major;
            // A failed TryParse leaves 0, so "abc" gives version 0.0 rather than null, and parts
            // after the second dot are ignored. Example: "3.7.1" gives 3.7 and "5" gives 5.0.
            int.TryParse(splitVersion[0], out major);
            
            int minor = 0;
            if (splitVersion.Length > 1)
            {
                int.TryParse(splitVersion[1], out minor);
            }

            return new ImageVersion(major, minor);
        }
    }

    public abstract class TimeSpanInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            System.TimeSpan date;
            // Null or text TimeSpan cannot parse gives null; the value is not clamped or
            // converted.
            return System.TimeSpan.TryParse(input, out date) ? (object)date : null;
        }
    }

    public abstract class ManagementDesktopStateInputParser : IInputParser
    {
        private readonly System.Collections.Generic.Dictionary<ContainerServiceStatusInfo, string> statusToString =
            new System.Collections.Generic.Dictionary<ContainerServiceStatusInfo, string>();

        private readonly System.Collections.Generic.Dictionary<string, ContainerServiceStatusInfo> stringToStatus =
            new System.Collections.Generic.Dictionary<string, ContainerServiceStatusInfo>();

        /// <summary>
        /// The dictionaries are filled once per instance, before any Parse or Matches call can run.
        /// </summary>
        protected ManagementDesktopStateInputParser()
        {
            InitDictionaries();
        }

        private void InitDictionaries()
        {
            // Every public static field of DesktopState becomes one entry, so adding an enum
            // member adds a filter candidate with no change here.
            foreach (var setting in typeof(DesktopState).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                // The raw constant is turned into a string and back so the field value converts to
                // int whatever the underlying type of DesktopState; int.Parse throws if a constant
                // does not fit in an int.
                int state = int.Parse(setting.GetRawConstantValue().ToString());
                var desktopState = (DesktopState)state;

                switch (desktopState)
                {
                    // These verifying-download states get no entry of their own at all, neither
                    // plain nor verifying, so they can never be parsed or matched.
                    case DesktopState.DesktopStoppingVerifyingDownload:
                    case DesktopState.DesktopPausingVerifyingDownload:
                    case DesktopState.DesktopFeatureEnablingVerifyingDownload:
                        continue;

                    // Special case to create one comparable
                    case DesktopState.DesktopRetryingRecoveryModeVerifyingDownload:
                    case DesktopState.DesktopNotConnectedVerifyingDownload:
                        {
                            var value = Ralsalia.Common.Resources.DesktopStateString.GetDesktopStateString(desktopState, true);
                            var container = new ContainerServiceStatusInfo()
                            {
                                State = (int)desktopState,
                                VerifyingDownload = true
                            };
                            // Add throws on a duplicate key, so two enum members whose
                            // ContainerServiceStatusInfo compare equal, or two verifying states
                            // with the same display text, would make construction fail.
                            statusToString.Add(container, value);
                            stringToStatus.Add(value, container);
                        }
                        break;
                }

                {
                    var value = Ralsalia.Common.Resources.DesktopStateString.GetDesktopStateString(desktopState);
                    var container = new ContainerServiceStatusInfo()
                    {
                        State = (int)desktopState
                    };
                    // statusToString keeps one entry per state even when display texts repeat, so
                    // Matches can return several states sharing a text.
                    statusToString.Add(container, value);
                    ContainerServiceStatusInfo existing;
                    // Several states may share a display text; only the first state met keeps that
                    // text in stringToStatus, so Parse of a shared text always yields the earliest
                    // field in declaration order.
                    if (!stringToStatus.TryGetValue(value, out existing))
                    {
                        stringToStatus.Add(value, container);
                    }
                }
            }
        }

        public object Parse(string input)
        {
            // The indexer throws KeyNotFoundException for text that is not an exact display
            // string, including null; lookup is case sensitive, unlike Matches.
            return stringToStatus[input];
        }

        public System.Collections.Generic.IList<object> Matches(string input)
        {
            System.Collections.Generic.IList<object> results = new System.Collections.Generic.List<object>();
            // Candidates come back in dictionary enumeration order, which is not guaranteed to
            // follow enum declaration order.
            foreach (var status in statusToString.Keys)
            {
                if (StringUtils.ContainsIgnoreCase(statusToString[status], input))
                {
                    results.Add(status);
                }
            }

            return results;
        }
    }

    /// <summary>
    /// Each InputParserType attribute ties a filter column to a parser; the subclass adds no
    /// behaviour beyond picking the base parser.
    /// </summary>
    [InputParserType(ElementProperties.ContainerId)]
    public class ContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerName)]
    public class ContainerNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerVendor)]
    public class ContainerVendorInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerOs)]
    public class ContainerOsInputParser : DisplayIntEnumInputParser<Ralsalia.Common.Resources.DisplayEnums.OSVersionStringEnum>
    {
    }

    [InputParserType(ElementProperties.ContainerLaptop)]
    public class ContainerLaptopInputParser : DisplayBoolEnumInputParser<MachineTypeStringEnum>
    {
    }

    [InputParserType(ElementProperties.ContainerProxy)]
    public class ContainerProxyInputParser : DisplayEnumInputParser<ProxyStateDisplayEnum, ProxyState>
    {
    }

    [InputParserType(ElementProperties.ContainerConnections)]
    public class ContainerConnectionsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BranchReflectorCacheSize)]
    public class BranchReflectorCacheSizeInputParser : NumericIntInputParser
    {
    }
    
    [InputParserType(ElementProperties.BranchReflectorCacheLetter)]
    public class BranchReflectorCacheLetterInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BranchReflectorDownloadingClients)]
    public class BranchReflectorDownloadingClientsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BranchReflectorWaitingClients)]
    public class BranchReflectorWaitingClientsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerServer)]
    public class ContainerServerInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerModel)]
    public class ContainerModelInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerConnectionState)]
    public class ContainerConnectionStateInputParser : DisplayEnumInputParser<ContainerCompositeStateDisplayEnum, ContainerCompositeState>
    {
    }

    [InputParserType(ElementProperties.ContainerUsername)]
    public class ContainerUsernameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerGuid)]
    public class ContainerGuidInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBios)]
    public class ContainerBiosInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerAgn)]
    public class ContainerAgnInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerVersion)]
    public class ContainerVersionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBuild)]
    public class ContainerBuildInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerPendingState)]
    public class ContainerPendingStateInputParser : DisplayIntEnumInputParser<PendingStateStringEnum>
    {
    }

    [InputParserType(ElementProperties.ContainerHal)]
    public class ContainerHalInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerConnectTime)]
    public class ContainerConnectTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerAssignedSinceTime)]
    public class ContainerAssignedSinceTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerRejectedSinceTime)]
    public class ContainerRejectedSinceTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerPendingSinceTime)]
    public class ContainerPendingSinceTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerCvd)]
    public class ContainerCvdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerCvdIsReference)]
    public class ContainerCvdIsReferenceInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerClientStatus)]
    public class ContainerClientStatusInputParser : ManagementDesktopStateInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerClientStatus)]
    public class CvdContainerClientStatusInputParser : ManagementDesktopStateInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerUploadTotalByteCount)]
    public class ContainerUploadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerUploadTotalByteDone)]
    public class ContainerUploadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerDownloadTotalByteCount)]
    public class ContainerDownloadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerDownloadTotalByteDone)]
    public class ContainerDownloadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerUploadTotalFileCount)]
    public class ContainerUploadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerDownloadTotalFileCount)]
    public class ContainerDownloadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerUploadTotalFileDone)]
    public class ContainerUploadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerDownloadTotalFileDone)]
    public class ContainerDownloadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerOperationProgress)]
    public class ContainerOperationProgressInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerDownloadTime)]
    public class ContainerDownloadTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerAdGroup)]
    public class ContainerAdGroupInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerAdOrganizationalUnit)]
    public class ContainerAdOrganizationalUnitInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerAdDomain)]
    public class ContainerAdDomainInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerIdentifyingNum)]
    public class ContainerIdentifyingNumInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBiosCap)]
    public class ContainerBiosCapInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBiosDesc)]
    public class ContainerBiosDescInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBiosMan)]
    public class ContainerBiosManInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBiosName)]
    public class ContainerBiosNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBiosVer)]
    public class ContainerBiosVerInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerOsLicType)]
    public class ContainerOsLicTypeInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBrName)]
    public class ContainerBrNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerBrId)]
    public class ContainerBrIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerNetRate)]
    public class ContainerNetRateParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerIpAddressV4)]
    public class ContainerIpAddressV4Parser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ContainerExInState)]
    public class ContainerExInStateParser : ExInStateInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyId)]
    public class PolicyIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyName)]
    public class PolicyNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyDescription)]
    public class PolicyDescriptionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyDate)]
    public class PolicyDateInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyVersion)]
    public class PolicyVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyCvdNumber)]
    public class PolicyCvdNumberInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyRefCvdNumber)]
    public class PolicyRefCvdNumberInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.PolicyImageManagementOnly)]
    public class PolicyImageManagementOnlyInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CvdId)]
    public class CvdIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdName)]
    public class CvdNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdAdGroup)]
    public class CvdAdGroupInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerAdOrganizationalUnit)]
    public class CvdContainerAdOrganizationalUnitInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerAdDomain)]
    public class CvdContainerAdDomainInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdPolicyName)]
    public class CvdPolicyNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdPolicyVersion)]
    public class CvdPolicyVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CvdUploadTime)]
    public class CvdUploadTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CvdMachineVersion)]
    public class CvdMachineVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CvdSize)]
    public class CvdSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CvdFileCount)]
    public class CvdFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdCompliance)]
    public class CvdComplianceInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.CvdPendingBaseImageName)]
    public class CvdPendingBaseImageNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdPendingBaseImageVersion)]
    public class CvdPendingBaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CvdActualBaseImageName)]
    public class CvdActualBaseImageNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdActualBaseImageVersion)]
    public class CvdActualBaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CvdIsReference)]
    public class CvdIsReferenceInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerUsername)]
    public class CvdContainerUsernameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdUsername)]
    public class CvdUsernameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerUploadTotalByteCount)]
    public class CvdContainerUploadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerUploadTotalByteDone)]
    public class CvdContainerUploadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerUploadTotalFileCount)]
    public class CvdContainerUploadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerUploadTotalFileDone)]
    public class CvdContainerUploadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerDownloadTotalByteCount)]
    public class CvdContainerDownloadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerDownloadTotalByteDone)]
    public class CvdContainerDownloadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerDownloadTotalFileCount)]
    public class CvdContainerDownloadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerDownloadTotalFileDone)]
    public class CvdContainerDownloadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdVolume)]
    public class CvdVolumeInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerVendor)]
    public class CvdContainerVendorInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerOs)]
    public class CvdContainerOsInputParser : DisplayIntEnumInputParser<Ralsalia.Common.Resources.DisplayEnums.OSVersionStringEnum>
    {
    }

    [InputParserType(ElementProperties.CvdContainerLaptop)]
    public class CvdContainerLaptopInputParser : DisplayBoolEnumInputParser<MachineTypeStringEnum>
    {
    }

    [InputParserType(ElementProperties.CvdContainerProxy)]
    public class CvdContainerProxyInputParser : DisplayEnumInputParser<ProxyStateDisplayEnum, ProxyState>
    {
    }

    [InputParserType(ElementProperties.CvdContainerModel)]
    public class CvdContainerModelInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerVersion)]
    public class CvdContainerVersionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerPendingState)]
    public class CvdContainerPendingStateInputParser : DisplayIntEnumInputParser<PendingStateStringEnum>
    {
    }

    [InputParserType(ElementProperties.CvdContainerProductVersion)]
    public class CvdContainerProductVersionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerDownloadTime)]
    public class CvdContainerDownloadTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerConnectTime)]
    public class CvdContainerConnectTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerState)]
    public class CvdContainerStateInputParser : DisplayEnumInputParser<ContainerCompositeStateDisplayEnum, ContainerCompositeState>
    {
    }

    [InputParserType(ElementProperties.CvdContainerOperationProgress)]
    public class CvdContainerOperationProgressInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdContainerId)]
    public class CvdContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CvdImageManagementOnly)]
    public class CvdImageManagementOnlyInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CvdNetRate)]
    public class CvdNetRateParser : NumericFloatInputParser
    {
    }
    
    [InputParserType(ElementProperties.CvdIpAddressV4)]
    public class CvdIpAddressV4Parser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdBrName)]
    public class CvdBrNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdBrId)]
    public class CvdBrIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.CvdComment)]
    public class CvdCommentInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdWebBlocked)]
    public class CvdWebBlockedInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CvdOsLicType)]
    public class CvdOsLicTypeInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdAssignDate)]
    public class CvdAssignDateParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CvdArchiveDate)]
    public class CvdArchiveDateParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CvdUsersName)]
    public class CvdUsersNameParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CvdAlarmState)]
    public class CvdAlarmStateParser : BoolInputParser
    {
    }
}
