using System.Reflection;
using System.Resources;
using System.Text;
using System.Web.Compilation;

namespace Resources
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Web.Application.StronglyTypedResourceProxyBuilder", "12.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Policy
	{

		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Policy()
		{
		}

		/// <summary>
		///   Returns the cached ResourceManager instance used by this class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if ((object.ReferenceEquals(resourceMan, null)))
				{
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resources.Policy", global::System.Reflection.Assembly.Load("App_GlobalResources"));
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		/// <summary>
		///   Overrides the current thread's CurrentUICulture property for all
		///   resource lookups using this strongly typed resource class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static string AddPolicyAction
		{
			get
			{
				return ResourceManager.GetString("AddPolicyAction", resourceCulture);
			}
		}

		internal static string AddPolicyTitle
		{
			get
			{
				return ResourceManager.GetString("AddPolicyTitle", resourceCulture);
			}
		}

		internal static string AddRuleButton
		{
			get
			{
				return ResourceManager.GetString("AddRuleButton", resourceCulture);
			}
		}

		internal static string AssignCvdPolicy
		{
			get
			{
				return ResourceManager.GetString("AssignCvdPolicy", resourceCulture);
			}
		}

		internal static string Cancel
		{
			get
			{
				return ResourceManager.GetString("Cancel", resourceCulture);
			}
		}

		internal static string CancelButton
		{
			get
			{
				return ResourceManager.GetString("CancelButton", resourceCulture);
			}
		}

		internal static string CheckingPolicy
		{
			get
			{
				return ResourceManager.GetString("CheckingPolicy", resourceCulture);
			}
		}

		internal static string ChooseVersionSubTitle
		{
			get
			{
				return ResourceManager.GetString("ChooseVersionSubTitle", resourceCulture);
			}
		}

		internal static string ChooseVersionTitle
		{
			get
			{
				return ResourceManager.GetString("ChooseVersionTitle", resourceCulture);
			}
		}

		internal static string ConfirmCancelEdit
		{
			get
			{
				return ResourceManager.GetString("ConfirmCancelEdit", resourceCulture);
			}
		}

		internal static string ConfirmCancelEditTitle
		{
			get
			{
				return ResourceManager.GetString("ConfirmCancelEditTitle", resourceCulture);
			}
		}

		internal static string ConfirmDeletePolicies
		{
			get
			{
				return ResourceManager.GetString("ConfirmDeletePolicies", resourceCulture);
			}
		}

		internal static string ConfirmDeletePolicy
		{
			get
			{
				return ResourceManager.GetString("ConfirmDeletePolicy", resourceCulture);
			}
		}

		internal static string ConfirmExportDirtyForm
		{
			get
			{
				return ResourceManager.GetString("ConfirmExportDirtyForm", resourceCulture);
			}
		}

		internal static string ConfirmExportDirtyFormTitle
		{
			get
			{
				return ResourceManager.GetString("ConfirmExportDirtyFormTitle", resourceCulture);
			}
		}

		internal static string DeletePoliciesTitle
		{
			get
			{
				return ResourceManager.GetString("DeletePoliciesTitle", resourceCulture);
			}
		}

		internal static string DeletePolicyAction
		{
			get
			{
				return ResourceManager.GetString("DeletePolicyAction", resourceCulture);
			}
		}

		internal static string DeletePolicyTitle
		{
			get
			{
				return ResourceManager.GetString("DeletePolicyTitle", resourceCulture);
			}
		}

		internal static string DeleteRuleButton
		{
			get
			{
				return ResourceManager.GetString("DeleteRuleButton", resourceCulture);
			}
		}

		internal static string DuplicateRuleButton
		{
			get
			{
				return ResourceManager.GetString("DuplicateRuleButton", resourceCulture);
			}
		}

		internal static string EditPolicyAction
		{
			get
			{
				return ResourceManager.GetString("EditPolicyAction", resourceCulture);
			}
		}

		internal static string ErrNoUpgradeRequired
		{
			get
			{
				return ResourceManager.GetString("ErrNoUpgradeRequired", resourceCulture);
			}
		}

		internal static string ErrOneOfPoliciesInUse
		{
			get
			{
				return ResourceManager.GetString("ErrOneOfPoliciesInUse", resourceCulture);
			}
		}

		internal static string ErrSelectedPoliciesInUse
		{
			get
			{
				return ResourceManager.GetString("ErrSelectedPoliciesInUse", resourceCulture);
			}
		}

		internal static string ErrSelectedPolicyInUse
		{
			get
			{
				return ResourceManager.GetString("ErrSelectedPolicyInUse", resourceCulture);
			}
		}

		internal static string ErrSomePoliciesInUse
		{
			get
			{
				return ResourceManager.GetString("ErrSomePoliciesInUse", resourceCulture);
			}
		}

		internal static string ExcludeRuleTitle
		{
			get
			{
				return ResourceManager.GetString("ExcludeRuleTitle", resourceCulture);
			}
		}

		internal static string FileFieldLabel
		{
			get
			{
				return ResourceManager.GetString("FileFieldLabel", resourceCulture);
			}
		}

		internal static string ImportingPolicy
		{
			get
			{
				return ResourceManager.GetString("ImportingPolicy", resourceCulture);
			}
		}

		internal static string ImportPolicyMsg
		{
			get
			{
				return ResourceManager.GetString("ImportPolicyMsg", resourceCulture);
			}
		}

		internal static string ImportPolicyTitle
		{
			get
			{
				return ResourceManager.GetString("ImportPolicyTitle", resourceCulture);
			}
		}

		internal static string IncludeRuleTitle
		{
			get
			{
				return ResourceManager.GetString("IncludeRuleTitle", resourceCulture);
			}
		}

		internal static string InvalidExcludeRule
		{
			get
			{
				return ResourceManager.GetString("InvalidExcludeRule", resourceCulture);
			}
		}

		internal static string InvalidIncludeRule
		{
			get
			{
				return ResourceManager.GetString("InvalidIncludeRule", resourceCulture);
			}
		}

		internal static string InvalidRuleTitle
		{
			get
			{
				return ResourceManager.GetString("InvalidRuleTitle", resourceCulture);
			}
		}

		internal static string No
		{
			get
			{
				return ResourceManager.GetString("No", resourceCulture);
			}
		}

		internal static string NoMacroHint
		{
			get
			{
				return ResourceManager.GetString("NoMacroHint", resourceCulture);
			}
		}

		internal static string Ok
		{
			get
			{
				return ResourceManager.GetString("Ok", resourceCulture);
			}
		}

		internal static string OpenFileButton
		{
			get
			{
				return ResourceManager.GetString("OpenFileButton", resourceCulture);
			}
		}

		internal static string OptionDisableClientThrottlingLabel
		{
			get
			{
				return ResourceManager.GetString("OptionDisableClientThrottlingLabel", resourceCulture);
			}
		}

		internal static string OptionHideBalloons
		{
			get
			{
				return ResourceManager.GetString("OptionHideBalloons", resourceCulture);
			}
		}

		internal static string OptionLayerManagementOnlyLabel
		{
			get
			{
				return ResourceManager.GetString("OptionLayerManagementOnlyLabel", resourceCulture);
			}
		}

		internal static string OptionMajorVersion
		{
			get
			{
				return ResourceManager.GetString("OptionMajorVersion", resourceCulture);
			}
		}

		internal static string OptionMinorVersion
		{
			get
			{
				return ResourceManager.GetString("OptionMinorVersion", resourceCulture);
			}
		}

		internal static string OptionOptimizeForHorizonViewLabel
		{
			get
			{
				return ResourceManager.GetString("OptionOptimizeForHorizonViewLabel", resourceCulture);
			}
		}

		internal static string OptionOptimizeForLanEnvLabel
		{
			get
			{
				return ResourceManager.GetString("OptionOptimizeForLanEnvLabel", resourceCulture);
			}
		}

		internal static string OptionProtectEfsFilesLabel
		{
			get
			{
				return ResourceManager.GetString("OptionProtectEfsFilesLabel", resourceCulture);
			}
		}

		internal static string PolicyAdvancedOptionsTitle
		{
			get
			{
				return ResourceManager.GetString("PolicyAdvancedOptionsTitle", resourceCulture);
			}
		}

		internal static string PolicyAssignImageOnlyConfirm
		{
			get
			{
				return ResourceManager.GetString("PolicyAssignImageOnlyConfirm", resourceCulture);
			}
		}

		internal static string PolicyDescriptionLabel
		{
			get
			{
				return ResourceManager.GetString("PolicyDescriptionLabel", resourceCulture);
			}
		}

		internal static string PolicyDetailsTitle
		{
			get
			{
				return ResourceManager.GetString("PolicyDetailsTitle", resourceCulture);
			}
		}

		internal static string PolicyGeneralSettingsTitle
		{
			get
			{
				return ResourceManager.GetString("PolicyGeneralSettingsTitle", resourceCulture);
			}
		}

		internal static string PolicyNameLabel
		{
			get
			{
				return ResourceManager.GetString("PolicyNameLabel", resourceCulture);
			}
		}

		internal static string PolicyProtectedVolumnsHint
		{
			get
			{
				return ResourceManager.GetString("PolicyProtectedVolumnsHint", resourceCulture);
			}
		}

		internal static string PolicyProtectedVolumnsLabel
		{
			get
			{
				return ResourceManager.GetString("PolicyProtectedVolumnsLabel", resourceCulture);
			}
		}

		internal static string PolicyRulesTitle
		{
			get
			{
				return ResourceManager.GetString("PolicyRulesTitle", resourceCulture);
			}
		}

		internal static string PolicySearchWaterMark
		{
			get
			{
				return ResourceManager.GetString("PolicySearchWaterMark", resourceCulture);
			}
		}

		internal static string PolicySelectionCaption
		{
			get
			{
				return ResourceManager.GetString("PolicySelectionCaption", resourceCulture);
			}
		}

		internal static string PolicySelectionTitle
		{
			get
			{
				return ResourceManager.GetString("PolicySelectionTitle", resourceCulture);
			}
		}

		internal static string PolicySettingsTitle
		{
			get
			{
				return ResourceManager.GetString("PolicySettingsTitle", resourceCulture);
			}
		}

		internal static string PolicyUpgradeConfirm
		{
			get
			{
				return ResourceManager.GetString("PolicyUpgradeConfirm", resourceCulture);
			}
		}

		internal static string PolicyUploadChangeIntervalHint
		{
			get
			{
				return ResourceManager.GetString("PolicyUploadChangeIntervalHint", resourceCulture);
			}
		}

		internal static string PolicyUploadChangeIntervalLabel
		{
			get
			{
				return ResourceManager.GetString("PolicyUploadChangeIntervalLabel", resourceCulture);
			}
		}

		internal static string ProtectAllFixedVolumes
		{
			get
			{
				return ResourceManager.GetString("ProtectAllFixedVolumes", resourceCulture);
			}
		}

		internal static string RemovingPolicies
		{
			get
			{
				return ResourceManager.GetString("RemovingPolicies", resourceCulture);
			}
		}

		internal static string RuleFilterHeader
		{
			get
			{
				return ResourceManager.GetString("RuleFilterHeader", resourceCulture);
			}
		}

		internal static string RuleFilterTip
		{
			get
			{
				return ResourceManager.GetString("RuleFilterTip", resourceCulture);
			}
		}

		internal static string RulePathEmptyMsg
		{
			get
			{
				return ResourceManager.GetString("RulePathEmptyMsg", resourceCulture);
			}
		}

		internal static string RulePathHeader
		{
			get
			{
				return ResourceManager.GetString("RulePathHeader", resourceCulture);
			}
		}

		internal static string RulePathWrongFormat
		{
			get
			{
				return ResourceManager.GetString("RulePathWrongFormat", resourceCulture);
			}
		}

		internal static string RuleRecursiveHeader
		{
			get
			{
				return ResourceManager.GetString("RuleRecursiveHeader", resourceCulture);
			}
		}

		internal static string SaveButton
		{
			get
			{
				return ResourceManager.GetString("SaveButton", resourceCulture);
			}
		}

		internal static string SavingPolicy
		{
			get
			{
				return ResourceManager.GetString("SavingPolicy", resourceCulture);
			}
		}

		internal static string SelectFileButton
		{
			get
			{
				return ResourceManager.GetString("SelectFileButton", resourceCulture);
			}
		}

		internal static string ShowFactoryPolicyLabel
		{
			get
			{
				return ResourceManager.GetString("ShowFactoryPolicyLabel", resourceCulture);
			}
		}

		internal static string SystemVolumeHint
		{
			get
			{
				return ResourceManager.GetString("SystemVolumeHint", resourceCulture);
			}
		}

		internal static string TipAnyShellPaths
		{
			get
			{
				return ResourceManager.GetString("TipAnyShellPaths", resourceCulture);
			}
		}

		internal static string TipAnyUserLocalAppData
		{
			get
			{
				return ResourceManager.GetString("TipAnyUserLocalAppData", resourceCulture);
			}
		}

		internal static string TipAnyUserProfile
		{
			get
			{
				return ResourceManager.GetString("TipAnyUserProfile", resourceCulture);
			}
		}

		internal static string TipAnyUserRoamingAppData
		{
			get
			{
				return ResourceManager.GetString("TipAnyUserRoamingAppData", resourceCulture);
			}
		}

		internal static string TipAnyUserTemp
		{
			get
			{
				return ResourceManager.GetString("TipAnyUserTemp", resourceCulture);
			}
		}

		internal static string TipAnyUserTempInternetFiles
		{
			get
			{
				return ResourceManager.GetString("TipAnyUserTempInternetFiles", resourceCulture);
			}
		}

		internal static string TipAnyVolume
		{
			get
			{
				return ResourceManager.GetString("TipAnyVolume", resourceCulture);
			}
		}

		internal static string TipBuiltInUserProfile
		{
			get
			{
				return ResourceManager.GetString("TipBuiltInUserProfile", resourceCulture);
			}
		}

		internal static string TipDefaultUserProfile
		{
			get
			{
				return ResourceManager.GetString("TipDefaultUserProfile", resourceCulture);
			}
		}

		internal static string TipDesktop
		{
			get
			{
				return ResourceManager.GetString("TipDesktop", resourceCulture);
			}
		}

		internal static string TipDocuments
		{
			get
			{
				return ResourceManager.GetString("TipDocuments", resourceCulture);
			}
		}

		internal static string TipDocumentsAndSettings
		{
			get
			{
				return ResourceManager.GetString("TipDocumentsAndSettings", resourceCulture);
			}
		}

		internal static string TipDomainUserProfile
		{
			get
			{
				return ResourceManager.GetString("TipDomainUserProfile", resourceCulture);
			}
		}

		internal static string TipFavorites
		{
			get
			{
				return ResourceManager.GetString("TipFavorites", resourceCulture);
			}
		}

		internal static string TipLocalServiceProfile
		{
			get
			{
				return ResourceManager.GetString("TipLocalServiceProfile", resourceCulture);
			}
		}

		internal static string TipLocalUserProfile
		{
			get
			{
				return ResourceManager.GetString("TipLocalUserProfile", resourceCulture);
			}
		}

		internal static string TipMusic
		{
			get
			{
				return ResourceManager.GetString("TipMusic", resourceCulture);
			}
		}

		internal static string TipPictures
		{
			get
			{
				return ResourceManager.GetString("TipPictures", resourceCulture);
			}
		}

		internal static string TipProgramData
		{
			get
			{
				return ResourceManager.GetString("TipProgramData", resourceCulture);
			}
		}

		internal static string TipProgramFiles
		{
			get
			{
				return ResourceManager.GetString("TipProgramFiles", resourceCulture);
			}
		}

		internal static string TipSystemTemp
		{
			get
			{
				return ResourceManager.GetString("TipSystemTemp", resourceCulture);
			}
		}

		internal static string TipSystemVolume
		{
			get
			{
				return ResourceManager.GetString("TipSystemVolume", resourceCulture);
			}
		}

		internal static string TipVideos
		{
			get
			{
				return ResourceManager.GetString("TipVideos", resourceCulture);
			}
		}

		internal static string TipWindows
		{
			get
			{
				return ResourceManager.GetString("TipWindows", resourceCulture);
			}
		}

		internal static string ToolbarExportRules
		{
			get
			{
				return ResourceManager.GetString("ToolbarExportRules", resourceCulture);
			}
		}

		internal static string ToolbarImportRules
		{
			get
			{
				return ResourceManager.GetString("ToolbarImportRules", resourceCulture);
			}
		}

		internal static string UnprotectedAreaTitle
		{
			get
			{
				return ResourceManager.GetString("UnprotectedAreaTitle", resourceCulture);
			}
		}

		internal static string UpgradePolicyAction
		{
			get
			{
				return ResourceManager.GetString("UpgradePolicyAction", resourceCulture);
			}
		}

		internal static string UpgradePolicyTitle
		{
			get
			{
				return ResourceManager.GetString("UpgradePolicyTitle", resourceCulture);
			}
		}

		internal static string UpgradingPolicy
		{
			get
			{
				return ResourceManager.GetString("UpgradingPolicy", resourceCulture);
			}
		}

		internal static string UserAreaTitle
		{
			get
			{
				return ResourceManager.GetString("UserAreaTitle", resourceCulture);
			}
		}

		internal static string ValidataionMsgVolume
		{
			get
			{
				return ResourceManager.GetString("ValidataionMsgVolume", resourceCulture);
			}
		}

		internal static string ValidationMsgInterval
		{
			get
			{
				return ResourceManager.GetString("ValidationMsgInterval", resourceCulture);
			}
		}

		internal static string Yes
		{
			get
			{
				return ResourceManager.GetString("Yes", resourceCulture);
			}
		}
	}
}
