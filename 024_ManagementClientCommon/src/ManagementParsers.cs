/*
 * Turns text typed for a management property into typed filter values, and lists candidate values
 * for partial text. Each parser implements IInputParser: Parse maps one input to a single value or
 * null, and the Matches methods shown here return every value whose wording fits the input. The
 * abstract bases cover booleans written as true/false, up/down, on/off or gateway-enabled wording,
 * plus plain strings, dates, image versions, time spans and desktop states. The empty classes
 * after them each tie one ElementProperties key to one base through InputParserType. Only the
 * desktop-state parser holds state: its two lookup tables are filled once in its constructor and
 * only read afterwards.
 */
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common.DisplayEnum;

namespace Management.ClientCommon
{
    /// <summary>
    /// Parse hands the accepted spellings to StringUtils.TryParseBool and returns null when that
    /// fails, so a caller can tell unparsed text apart from false. Parse is virtual but Matches is
    /// not, so a subclass that changes what Parse accepts keeps the same suggestions.
    /// </summary>
    public abstract class BoolInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            bool result;
            // The (object) cast gives both branches of the conditional one type by boxing the
            // bool; without it, a bool and null could not be combined.
            return StringUtils.TryParseBool(input, out result) ? (object)result : null;
        }

        /// <summary>
        /// The two literals are checked independently, so one input can produce both values, just
        /// one, or none. True is always listed before false.
        /// </summary>
        public System.Collections.Generic.IList<object> Matches(string input)
        {
            var results = new System.Collections.Generic.List<object>();

            // The literal is passed first and the typed text second, the reverse of the argument
            // order the other parsers use with EqualsIgnoreCase.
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

    /// <summary>
    /// Reads the localized up and down words from ManagementStrings as true and false. Unlike
    /// BoolInputParser, it compares whole words itself instead of calling a shared parser.
    /// </summary>
    public abstract class UpDownInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            if (input == null)
            {
                return null;
            }

            // Up is tested first, so if both localized words ever compared equal, the input would
            // map to true. Any other text, including part of a word, gives null; partial text is
            // handled only by Matches.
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

            // Matches has no null guard, so a null input is passed on to StringUtils unchanged,
            // while Parse returns before any comparison.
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

    /// <summary>
    /// Same shape as UpDownInputParser, but the two words come from GatewayEnabled called with true
    /// and with false. The boolean passed to that resource call is also the value returned when its
    /// string matches.
    /// </summary>
    public abstract class ExInStateInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            if (input == null)
            {
                return null;
            }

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

    /// <summary>
    /// Reads the localized on and off words as true and false. A null input returns null before any
    /// comparison, so Parse never calls StringUtils with null.
    /// </summary>
    public abstract class OnOffInputParser : IInputParser
    {
        public virtual object Parse(string input)
        {
            if (input == null)
            {
                return null;
            }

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

    /// <summary>
    /// Never returns null: a null input becomes an empty string, and anything else loses leading
    /// and trailing whitespace, so "  pc-12 " parses to "pc-12". Matching behaviour comes from
    /// SingleMatchInputParser.
    /// </summary>
    public abstract class StringInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            return input == null ? (object)string.Empty : input.Trim();
        }
    }

    public abstract class DateInputParser : SingleMatchInputParser
    {
        /// <summary>
        /// Parses with DateTime.TryParse, which uses the current culture, treats the result as
        /// local time, and converts it to UTC through a time zone manager created on each call
        /// before clamping it. Unparsable text, including null, gives null.
        /// </summary>
        public override object Parse(string input)
        {
            System.DateTime result;
            return System.DateTime.TryParse(input, out result)
                ? WrapToSqlDateTime(ClientEnvironment.CreateTimeZoneManager().ConvertLocalTimeToUTC(result))
                : null;
        }

        /// <summary>
        /// Clamps the value into a window inside the SQL Server datetime range. The lower bound is
        /// noon on 1 January 1753 and the upper bound is 11:59:59 on 31 December 9999. For example,
        /// a UTC value of 1753-01-01 08:00 comes back as 1753-01-01 12:00, and any year-10000-bound
        /// value comes back as the upper bound.
        /// </summary>
        private object WrapToSqlDateTime(System.DateTime date)
        {
            var min = new System.DateTime(1753, 1, 1, 12, 0, 0);
            var max = new System.DateTime(9999, 12, 31, 11, 59, 59);
            // Clamping runs after the UTC conversion, so the bounds apply to the UTC value, not to
            // the local time the user typed. A value exactly on a bound returns that bound, which
            // is the same moment anyway.
            return date <= min ? min : date >= max ? max : (object)date;
        }
    }

    /// <summary>
    /// Reads the text as major.minor and drops anything after the second dot, so "3.7.2" becomes
    /// ImageVersion(3, 7).
    /// </summary>
    public abstract class ImageVersionInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            if (input == null)
            {
                return null;
            }

            string[] splitVersion = input.Split('.');
            if (splitVersion.Length == 0)
            {
                return null;
            }

            // Split returns at least one element for any non-null string, even an empty one, so
            // index 0 always exists here.
            int major;
            // The TryParse result is ignored, and a failed parse sets major to 0. Text like "abc"
            // therefore yields version 0.0 instead of null; only a null input gives null.
            int.TryParse(splitVersion[0], out major);
            
            // Minor starts at 0, so a bare "5" becomes 5.0. "5.x" also gives 5.0, because a failed
            // TryParse writes 0 to minor.
            int minor = 0;
            if (splitVersion.Length > 1)
            {
                int.TryParse(splitVersion[1], out minor);
            }

            return new ImageVersion(major, minor);
        }
    }

    /// <summary>
    /// Accepts the TimeSpan.TryParse formats: "1:30" parses as one hour thirty minutes, and
    /// "2.03:00" as two days three hours. Anything else, including null, gives null.
    /// </summary>
    public abstract class TimeSpanInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            System.TimeSpan date;
            return System.TimeSpan.TryParse(input, out date) ? (object)date : null;
        }
    }

    /// <summary>
    /// Translates desktop-state display strings into ContainerServiceStatusInfo objects.
    /// statusToString drives Matches and stringToStatus drives Parse; both are filled by the
    /// constructor and never changed afterwards.
    /// </summary>
    public abstract class ManagementDesktopStateInputParser : IInputParser
    {
        /// <summary>
        /// Holds every entry created, including entries whose text repeats an earlier one, so
        /// Matches can return states that Parse cannot reach.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ContainerServiceStatusInfo, string> statusToString =
            new System.Collections.Generic.Dictionary<ContainerServiceStatusInfo, string>();

        /// <summary>
        /// Keyed by exact, case-sensitive display text. When two states share a text, the entry
        /// stored first is kept.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ContainerServiceStatusInfo> stringToStatus =
            new System.Collections.Generic.Dictionary<string, ContainerServiceStatusInfo>();

        /// <summary>
        /// The tables are built per instance, so every subclass instance pays the reflection pass
        /// once, at construction.
        /// </summary>
        protected ManagementDesktopStateInputParser()
        {
            InitDictionaries();
        }

        private void InitDictionaries()
        {
            // The public static fields of an enum type are its named members, so a member added to
            // DesktopState gets an entry here automatically unless it is listed in the skipping
            // case.
            foreach (var setting in typeof(DesktopState).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                // Going through the constant's text makes this work for any integral underlying
                // type. A value outside the int range would make int.Parse throw and fail
                // construction.
                int state = int.Parse(setting.GetRawConstantValue().ToString());
                var desktopState = (DesktopState)state;

                switch (desktopState)
                {
                    // These bits are parts of other states and get no entry of their own at all,
                    // neither plain nor verifying, so they can never be parsed or matched.
                    case DesktopState.Initializing:
                    case DesktopState.Finalizing:
                    case DesktopState.Action:
                        continue;

                    // Special case to create one comparable
                    case DesktopState.Streaming:
                    // Streaming and DownloadImage get an extra entry built from the verifying
                    // variant of their display string, with VerifyingDownload set. The break then
                    // leaves the switch and falls into the plain entry below, so these two states
                    // end up with two entries each.
                    case DesktopState.DownloadImage:
                        {
                            var value = Ralsalia.Common.Resources.DesktopStateString.GetDesktopStateString(desktopState, true);
                            var container = new ContainerServiceStatusInfo()
                            {
                                State = (int)desktopState,
                                VerifyingDownload = true
                            };
                            statusToString.Add(container, value);
                            // This uses Dictionary.Add, which throws on a duplicate key, so each
                            // verifying string must differ from every text stored before it. The
                            // plain block below guards with TryGetValue instead.
                            stringToStatus.Add(value, container);
                        }
                        break;
                }

                {
                    // Every state that reaches this block, including the two special ones, gets
                    // its plain display string, with VerifyingDownload left unset.
                    var value = Ralsalia.Common.Resources.DesktopStateString.GetDesktopStateString(desktopState);
                    var container = new ContainerServiceStatusInfo()
                    {
                        State = (int)desktopState
                    };
                    statusToString.Add(container, value);
                    ContainerServiceStatusInfo existing;
                    // A repeated text keeps the first state stored for it. For Streaming or
                    // DownloadImage, if the plain and verifying strings coincide, the verifying
                    // entry stays in stringToStatus.
                    if (!stringToStatus.TryGetValue(value, out existing))
                    {
                        stringToStatus.Add(value, container);
                    }
                }
            }
        }

        public object Parse(string input)
        {
            // Text that is not an exact display string, including null, gives null; lookup is
            // case sensitive, unlike Matches.
            ContainerServiceStatusInfo status;
            // A hit returns the status held in stringToStatus, so for a shared text it is the
            // first state registered under that text.
            return input != null && stringToStatus.TryGetValue(input, out status) ? (object)status : null;
        }

        /// <summary>
        /// Tests each stored display text against the input, so one input can yield several
        /// statuses, for example both the plain and verifying Streaming entries. The list follows
        /// the dictionary's enumeration order and is not sorted.
        /// </summary>
        public System.Collections.Generic.IList<object> Matches(string input)
        {
            System.Collections.Generic.IList<object> results = new System.Collections.Generic.List<object>();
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
    /// Every class from here on is empty. Its InputParserType attribute names one ElementProperties
    /// key, and its base class supplies all the parsing, so moving a property to another input
    /// format means changing only the base listed on its class.
    /// </summary>
    [InputParserType(ElementProperties.CONTAINER_ID)]
    public class ContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_MACHINE_NAME)]
    public class ContainerNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_VENDOR)]
    public class ContainerVendorInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Uses the same DisplayIntEnumInputParser over OSVersionStringEnum as CVD_OS_VERSION further
    /// down, so both properties read input the same way.
    /// </summary>
    [InputParserType(ElementProperties.CONTAINER_OS_VERSION)]
    public class ContainerOsInputParser : DisplayIntEnumInputParser<Ralsalia.Common.Resources.DisplayEnums.OSVersionStringEnum>
    {
    }

    [InputParserType(ElementProperties.CONTAINER_LAPTOP)]
    public class ContainerLaptopInputParser : DisplayBoolEnumInputParser<MachineTypeStringEnum>
    {
    }

    [InputParserType(ElementProperties.CONTAINER_PROXY)]
    public class ContainerProxyInputParser : DisplayEnumInputParser<ProxyStateDisplayEnum, ProxyState>
    {
    }

    [InputParserType(ElementProperties.CONTAINER_MAX_CONNECTIONS)]
    public class ContainerConnectionsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_SIZE)]
    public class BranchReflectorCacheSizeInputParser : NumericIntInputParser
    {
    }
    
    /// <summary>
    /// Even a single drive letter is treated as free text: it is trimmed, and null becomes an empty
    /// string, with no length check.
    /// </summary>
    [InputParserType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_LETTER)]
    public class BranchReflectorCacheLetterInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_DOWNLOADING_CLIENTS)]
    public class BranchReflectorDownloadingClientsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_WAITING_CLIENTS)]
    public class BranchReflectorWaitingClientsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_SERVER)]
    public class ContainerServerInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_MODEL)]
    public class ContainerModelInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_CONNECTION_STATE)]
    public class ContainerConnectionStateInputParser : DisplayEnumInputParser<ContainerCompositeStateDisplayEnum, ContainerCompositeState>
    {
    }

    [InputParserType(ElementProperties.CONTAINER_USERNAME)]
    public class ContainerUsernameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_GUID)]
    public class ContainerGuidInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BIOS)]
    public class ContainerBiosInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_AGN)]
    public class ContainerAgnInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_VERSION)]
    public class ContainerVersionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BUILD)]
    public class ContainerBuildInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_PENDING_STATE)]
    public class ContainerPendingStateInputParser : DisplayIntEnumInputParser<PendingStateStringEnum>
    {
    }

    [InputParserType(ElementProperties.CONTAINER_HAL)]
    public class ContainerHalInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Typed dates are read as local time and stored as clamped UTC by DateInputParser. The other
    /// date properties in this file behave the same way.
    /// </summary>
    [InputParserType(ElementProperties.CONTAINER_CONNECT_TIME)]
    public class ContainerConnectTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_ASSIGNED_SINCE_TIME)]
    public class ContainerAssignedSinceTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_REJECTED_SINCE_TIME)]
    public class ContainerRejectedSinceTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_PENDING_SINCE_TIME)]
    public class ContainerPendingSinceTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_CVD)]
    public class ContainerCvdInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// Suggestions for this property can list both true and false for one input, since
    /// BoolInputParser checks the two words separately.
    /// </summary>
    [InputParserType(ElementProperties.CONTAINER_CVD_IS_REFERENCE)]
    public class ContainerCvdIsReferenceInputParser : BoolInputParser
    {
    }

    /// <summary>
    /// Builds its own pair of lookup tables on construction. The CVD variant below builds an
    /// identical pair instead of sharing one.
    /// </summary>
    [InputParserType(ElementProperties.CONTAINER_CLIENT_STATUS)]
    public class ContainerClientStatusInputParser : ManagementDesktopStateInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_CLIENT_STATUS)]
    public class CvdContainerClientStatusInputParser : ManagementDesktopStateInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)]
    public class ContainerUploadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_DONE)]
    public class ContainerUploadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)]
    public class ContainerDownloadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)]
    public class ContainerDownloadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_COUNT)]
    public class ContainerUploadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)]
    public class ContainerDownloadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_DONE)]
    public class ContainerUploadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)]
    public class ContainerDownloadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_OPERATION_PROGRESS)]
    public class ContainerOperationProgressInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_DOWNLOAD_TIME)]
    public class ContainerDownloadTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_AD_GROUP_NAME)]
    public class ContainerAdGroupInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)]
    public class ContainerAdOrganizationalUnitInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_AD_DOMAIN_NAME)]
    public class ContainerAdDomainInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_IDENTIFYING_NUM)]
    public class ContainerIdentifyingNumInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BIOS_CAP)]
    public class ContainerBiosCapInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BIOS_DESC)]
    public class ContainerBiosDescInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BIOS_MAN)]
    public class ContainerBiosManInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BIOS_NAME)]
    public class ContainerBiosNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BIOS_VER)]
    public class ContainerBiosVerInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_OS_LIC_TYPE)]
    public class ContainerOsLicTypeInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_NAME)]
    public class ContainerBrNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_ID)]
    public class ContainerBrIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_NET_RATE)]
    public class ContainerNetRateParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CONTAINER_IP_ADDRESS_V4)]
    public class ContainerIpAddressV4Parser : StringInputParser
    {
    }

    /// <summary>
    /// Parse accepts only the two gateway-enabled strings in full, compared without regard to case;
    /// any other text gives null.
    /// </summary>
    [InputParserType(ElementProperties.CONTAINER_EXTERNAL_STATE)]
    public class ContainerExInStateParser : ExInStateInputParser
    {
    }

    [InputParserType(ElementProperties.POLICY_ID)]
    public class PolicyIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.POLICY_NAME)]
    public class PolicyNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.POLICY_DESCRIPTION)]
    public class PolicyDescriptionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.POLICY_DATE)]
    public class PolicyDateInputParser : DateInputParser
    {
    }

    /// <summary>
    /// Version text keeps only major and minor, so "4.2.9" is read as 4.2, and "abc" is read as 0.0
    /// rather than rejected.
    /// </summary>
    [InputParserType(ElementProperties.POLICY_VERSION)]
    public class PolicyVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.POLICY_CVD_NUMBER)]
    public class PolicyCvdNumberInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.POLICY_REF_CVD_NUMBER)]
    public class PolicyRefCvdNumberInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.POLICY_IMAGE_MANAGEMENT_ONLY)]
    public class PolicyImageManagementOnlyInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_ID)]
    public class CvdIdInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// A null entry parses to an empty string rather than null, like every StringInputParser
    /// property.
    /// </summary>
    [InputParserType(ElementProperties.CVD_NAME)]
    public class CvdNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_AD_GROUP_NAME)]
    public class CvdAdGroupInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)]
    public class CvdContainerAdOrganizationalUnitInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME)]
    public class CvdContainerAdDomainInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_POLICY_NAME)]
    public class CvdPolicyNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_POLICY_VERSION)]
    public class CvdPolicyVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_UPLOAD_TIME)]
    public class CvdUploadTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_MACHINE_VERSION)]
    public class CvdMachineVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_SIZE)]
    public class CvdSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_FILE_COUNT)]
    public class CvdFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_COMPLIANCE)]
    public class CvdComplianceInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_PENDING_BASE_IMAGE_NAME)]
    public class CvdPendingBaseImageNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Like the other version properties, a version with no dot is read with minor 0, so "7" is
    /// read as 7.0.
    /// </summary>
    [InputParserType(ElementProperties.CVD_PENDING_BASE_IMAGE_VERSION)]
    public class CvdPendingBaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_NAME)]
    public class CvdActualBaseImageNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_VERSION)]
    public class CvdActualBaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_IS_REFERENCE)]
    public class CvdIsReferenceInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_USERNAME)]
    public class CvdContainerUsernameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_USERNAME)]
    public class CvdUsernameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)]
    public class CvdContainerUploadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_DONE)]
    public class CvdContainerUploadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_COUNT)]
    public class CvdContainerUploadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerUploadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)]
    public class CvdContainerDownloadTotalByteCountInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)]
    public class CvdContainerDownloadTotalByteDoneInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)]
    public class CvdContainerDownloadTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerDownloadTotalFileDoneInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_VOLUME)]
    public class CvdVolumeInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_VENDOR)]
    public class CvdContainerVendorInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_OS_VERSION)]
    public class CvdContainerOsInputParser : DisplayIntEnumInputParser<Ralsalia.Common.Resources.DisplayEnums.OSVersionStringEnum>
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_LAPTOP)]
    public class CvdContainerLaptopInputParser : DisplayBoolEnumInputParser<MachineTypeStringEnum>
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_PROXY)]
    public class CvdContainerProxyInputParser : DisplayEnumInputParser<ProxyStateDisplayEnum, ProxyState>
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_MODEL_NAME)]
    public class CvdContainerModelInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_VERSION)]
    public class CvdContainerVersionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_PENDING_STATE)]
    public class CvdContainerPendingStateInputParser : DisplayIntEnumInputParser<PendingStateStringEnum>
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_PRODUCT_VERSION)]
    public class CvdContainerProductVersionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TIME)]
    public class CvdContainerDownloadTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_CONNECT_TIME)]
    public class CvdContainerConnectTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_CONNECTION_STATE)]
    public class CvdContainerStateInputParser : DisplayEnumInputParser<ContainerCompositeStateDisplayEnum, ContainerCompositeState>
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS)]
    public class CvdContainerOperationProgressInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_CONTAINER_ID)]
    public class CvdContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_IMAGE_MANAGEMENT_ONLY)]
    public class CvdImageManagementOnlyInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_NET_RATE)]
    public class CvdNetRateParser : NumericFloatInputParser
    {
    }
    
    [InputParserType(ElementProperties.CVD_IP_ADDRESS_V4)]
    public class CvdIpAddressV4Parser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_BRANCH_REFLECTOR_NAME)]
    public class CvdBrNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_BRANCH_REFLECTOR_ID)]
    public class CvdBrIdInputParser : NumericIntInputParser
    {
    }

    /// <summary>
    /// Comment text is trimmed at both ends before use, so surrounding spaces never take part in
    /// the filter.
    /// </summary>
    [InputParserType(ElementProperties.CVD_COMMENT)]
    public class CvdCommentInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_WEB_BLOCKED)]
    public class CvdWebBlockedInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_OS_LIC_TYPE)]
    public class CvdOsLicTypeInputParser : StringInputParser
    {
    }

    /// <summary>
    /// As with every DateInputParser, a date whose UTC value falls before the lower bound in 1753
    /// comes back as that bound rather than as a failure.
    /// </summary>
    [InputParserType(ElementProperties.CVD_ASSIGN_DATE)]
    public class CvdAssignDateParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_ARCHIVE_DATE)]
    public class CvdArchiveDateParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.CVD_USERS_NAME)]
    public class CvdUsersNameParser : StringInputParser
    {
    }

    /// <summary>
    /// The alarm state is read as a boolean, so any text StringUtils.TryParseBool rejects parses to
    /// null.
    /// </summary>
    [InputParserType(ElementProperties.CVD_ALARM_STATE)]
    public class CvdAlarmStateParser : BoolInputParser
    {
    }
}
