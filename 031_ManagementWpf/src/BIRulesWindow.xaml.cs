/*
 * Edits a set of base image rules in a WPF dialog: four directory rule lists and, for the system
 * and software registry hives, lists of keys and values to delete or not to override. InitData
 * merges the caller's rules with the factory rules into flagged wrappers, binds one observable
 * collection per list, then hides the factory rows until the show-factory checkbox brings them
 * back. Button handlers find their list through buttonListView, open an edit dialog, update the
 * collection and set contentChanged, after which ValidateButtons recomputes the button states for
 * the window mode. BiRulesUserContent rebuilds a BiRules object from the non-factory rows only,
 * re-escaping registry strings, and is what Export hands out. OK raises OnCommit so the caller can
 * read the name, description, content and change flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Path = System.IO.Path;

namespace Management.Wpf
{
	/// <summary>
	/// Interaction logic for BIRulesWindow.xaml
	/// </summary>
	public partial class BiRulesWindow : Window, IBiRulesWindow, IManagementWindow
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof (BiRulesWindow));

		/// <summary>
		/// Prefix handed to the key and value dialogs for the four system-hive lists, chosen by
		/// CalcRegistryPrefix.
		/// </summary>
		private const string SystemRegistyKeyPrefix = "HKEY__LOCAL__MACHINE\\SYSTEM\\CurrentControlSet";
		/// <summary>
		/// Prefix handed to the dialogs for every other list.
		/// </summary>
		private const string SoftwareRegistyKeyPrefix = "HKEY__LOCAL__MACHINE\\SOFTWARE";
		private readonly BiRulesWindowMode mode;
		private readonly BIRulesDetailsInfo biRulesDetails;
		/// <summary>
		/// Source of the factory-flagged rows; AddFactoryToLists reads it each time the checkbox is
		/// checked, even after an import.
		/// </summary>
		private readonly BiRules factoryBiRules;
		private readonly BiRules biRules;
		private readonly Dictionary<ListView, Button[]> listButtons = new Dictionary<ListView, Button[]>();
		/// <summary>
		/// Maps each list button to the list it acts on; filled by InitComponentsStore and read by
		/// every button handler.
		/// </summary>
		private readonly Dictionary<Button, ListView> buttonListView = new Dictionary<Button, ListView>();

		private BIRulesId biRulesId;

		private bool contentChanged;

		private bool infoChanged;

		/// <summary>
		/// OK button from the window template; null until OnApplyTemplate, and ValidateButtons does
		/// nothing while it is null.
		/// </summary>
		private Button okButton;

		/// <summary>
		/// Order matters: InitializeComponent must create the controls before InitData fills their
		/// DataContexts and InitComponentsStore maps buttons to lists. Any TextChanged raised by
		/// InitData here is ignored by the IsLoaded checks, and mode-based disabling waits for
		/// OnApplyTemplate because okButton is still null.
		/// </summary>
		public BiRulesWindow(BIRulesDetailsInfo biRulesDetails, BiRules biRules, BiRules factoryBiRules, BiRulesWindowMode mode)
		{
			this.biRulesDetails = biRulesDetails;
			this.factoryBiRules = factoryBiRules;
			this.biRules = biRules;
			this.mode = mode;
			InitializeComponent();

			InitData(biRules);
			InitComponentsStore();
			BiRulesNameText.Focus();
		}

		/// <summary>
		/// Strips the factory-flagged rows from each of the twelve bound collections through the
		/// helper for its item type. The directory collections are read through each list's
		/// DataContext, so those lists must see the collections that InitData sets on their
		/// containers.
		/// </summary>
		private void RemoveFactoryFromLists()
		{
			PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)UnprotectedIncludeList.DataContext);
			PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)UnprotectedExcludeList.DataContext);
			PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)MWinsIncludeList.DataContext);
			PolicyWizardHelper.RemoveFactoryFromList((ObservableCollection<RulesDirectoryWrapper>)MWinsExcludeList.DataContext);
			KeysToDeleteWrapper.RemoveFactoryFromList((ObservableCollection<KeysToDeleteWrapper>)SystemHiveKeysToDeleteList.DataContext);
			RegistryValuePathWrapper.RemoveFactoryFromList((ObservableCollection<RegistryValuePathWrapper>)SystemHiveValuesToDeleteList.DataContext);
			KeysToDeleteWrapper.RemoveFactoryFromList((ObservableCollection<KeysToDeleteWrapper>)SystemHiveKeysNotToOverrideList.DataContext);
			RegistryValuePathWrapper.RemoveFactoryFromList((ObservableCollection<RegistryValuePathWrapper>)SystemHiveValuesNotToOverrideList.DataContext);
			KeysToDeleteWrapper.RemoveFactoryFromList((ObservableCollection<KeysToDeleteWrapper>)SoftwareHiveKeysToDeleteList.DataContext);
			RegistryValuePathWrapper.RemoveFactoryFromList((ObservableCollection<RegistryValuePathWrapper>)SoftwareHiveValuesToDeleteList.DataContext);
			KeysToDeleteWrapper.RemoveFactoryFromList((ObservableCollection<KeysToDeleteWrapper>)SoftwareHiveKeysNotToOverrideList.DataContext);
			RegistryValuePathWrapper.RemoveFactoryFromList((ObservableCollection<RegistryValuePathWrapper>)SoftwareHiveValuesNotToOverrideList.DataContext);
		}

		/// <summary>
		/// Puts the factory rows back by handing each collection, with the matching section of
		/// factoryBiRules, to the helper for its item type. Called when the show-factory checkbox
		/// is checked.
		/// </summary>
		private void AddFactoryToLists()
		{
			PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)UnprotectedIncludeList.DataContext, factoryBiRules.DoNotDownloadAsImageArea.IncludeList);		 
			PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)UnprotectedExcludeList.DataContext, factoryBiRules.DoNotDownloadAsImageArea.ExcludeList);		 
			PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)MWinsIncludeList.DataContext, factoryBiRules.DoNotOverrideByImageArea.IncludeList);		 
			PolicyWizardHelper.AddFactoryToLists((ObservableCollection<RulesDirectoryWrapper>)MWinsExcludeList.DataContext, factoryBiRules.DoNotOverrideByImageArea.ExcludeList);		 
			KeysToDeleteWrapper.AddFactoryToLists((ObservableCollection<KeysToDeleteWrapper>)SystemHiveKeysToDeleteList.DataContext, factoryBiRules.SystemHive.KeyToDelete);		 
			RegistryValuePathWrapper.AddFactoryToLists((ObservableCollection<RegistryValuePathWrapper>)SystemHiveValuesToDeleteList.DataContext, factoryBiRules.SystemHive.ValuesToDelete);		 
			KeysToDeleteWrapper.AddFactoryToLists((ObservableCollection<KeysToDeleteWrapper>)SystemHiveKeysNotToOverrideList.DataContext, factoryBiRules.SystemHive.KeyNotToOverride);		 
			RegistryValuePathWrapper.AddFactoryToLists((ObservableCollection<RegistryValuePathWrapper>)SystemHiveValuesNotToOverrideList.DataContext, factoryBiRules.SystemHive.ValuesNotToOverride);		 
			KeysToDeleteWrapper.AddFactoryToLists((ObservableCollection<KeysToDeleteWrapper>)SoftwareHiveKeysToDeleteList.DataContext, factoryBiRules.SoftwareHive.KeyToDelete);		 
			RegistryValuePathWrapper.AddFactoryToLists((ObservableCollection<RegistryValuePathWrapper>)SoftwareHiveValuesToDeleteList.DataContext, factoryBiRules.SoftwareHive.ValuesToDelete);		 
			KeysToDeleteWrapper.AddFactoryToLists((ObservableCollection<KeysToDeleteWrapper>)SoftwareHiveKeysNotToOverrideList.DataContext, factoryBiRules.SoftwareHive.KeyNotToOverride);		 
			RegistryValuePathWrapper.AddFactoryToLists((ObservableCollection<RegistryValuePathWrapper>)SoftwareHiveValuesNotToOverrideList.DataContext, factoryBiRules.SoftwareHive.ValuesNotToOverride);		 
		}

		/// <summary>
		/// Rebuilds every list from the given rules; used by the constructor and again by import.
		/// Missing image areas and missing key arrays are replaced with empty ones in place, so the
		/// passed object is modified. Each list gets a fresh ObservableCollection with the user
		/// entries first, then the factory entries flagged as factory.
		/// </summary>
		private void InitData(BiRules biRules)
		{
			//fields for Info
			biRulesId = biRulesDetails.BiRulesId;
			// Name and description always come from biRulesDetails, so an import resets both text
			// boxes to these values.
			BiRulesDescText.Text = biRulesDetails.Description;
			BiRulesNameText.Text = biRulesDetails.Name;

			// Both the factory and the user object get an empty ImageArea when the section is
			// missing, so the merges and AddFactoryToLists can read IncludeList and ExcludeList
			// without checking the area for null.
			if (factoryBiRules.DoNotDownloadAsImageArea == null)
				factoryBiRules.DoNotDownloadAsImageArea = new ImageArea();

			if (biRules.DoNotDownloadAsImageArea == null)
				biRules.DoNotDownloadAsImageArea = new ImageArea();

			if (factoryBiRules.DoNotOverrideByImageArea == null)
				factoryBiRules.DoNotOverrideByImageArea = new ImageArea();
			if (biRules.DoNotOverrideByImageArea == null)
				biRules.DoNotOverrideByImageArea = new ImageArea();

			// The DoNotDownloadAsImageArea pair feeds the Unprotected lists; the
			// DoNotOverrideByImageArea pair feeds the MWins lists.
			IList<RulesDirectoryWrapper> unprotectedIncludeList = GetMergedRules(biRules.DoNotDownloadAsImageArea.IncludeList, factoryBiRules.DoNotDownloadAsImageArea.IncludeList);
			IList<RulesDirectoryWrapper> unprotectedExcludeList = GetMergedRules(biRules.DoNotDownloadAsImageArea.ExcludeList, factoryBiRules.DoNotDownloadAsImageArea.ExcludeList);
			IList<RulesDirectoryWrapper> mWinIncludeList = GetMergedRules(biRules.DoNotOverrideByImageArea.IncludeList, factoryBiRules.DoNotOverrideByImageArea.IncludeList);
			IList<RulesDirectoryWrapper> mWinExcludeList = GetMergedRules(biRules.DoNotOverrideByImageArea.ExcludeList, factoryBiRules.DoNotOverrideByImageArea.ExcludeList);

			// These collections go on the containers, not the lists; BiRulesUserContent reads them
			// through the containers, while the button handlers and the factory helpers read them
			// through the lists.
			UnprotectedIncludeListContainer.DataContext = new ObservableCollection<RulesDirectoryWrapper>(unprotectedIncludeList);
			UnprotectedExcludeListContainer.DataContext = new ObservableCollection<RulesDirectoryWrapper>(unprotectedExcludeList);
			MWinsIncludeListContainer.DataContext = new ObservableCollection<RulesDirectoryWrapper>(mWinIncludeList);
			MWinsExcludeListContainer.DataContext = new ObservableCollection<RulesDirectoryWrapper>(mWinExcludeList);

			// An empty array is stored back on the user object so its section is no longer null;
			// GetMergedKeys would treat null as empty anyway.
			if (biRules.SystemHive.KeyToDelete == null )
			{
				biRules.SystemHive.KeyToDelete = new RegistryKeyPath[0];
			}
			IEnumerable<KeysToDeleteWrapper> sytemHiveKeysToDeleteWrappers = GetMergedKeys(biRules.SystemHive.KeyToDelete, factoryBiRules.SystemHive.KeyToDelete);
			SystemHiveKeysToDeleteList.DataContext = new ObservableCollection<KeysToDeleteWrapper>(sytemHiveKeysToDeleteWrappers);

			// Value lists get no null replacement; GetMergedRegistryValuePath skips a null
			// section.
			SystemHiveValuesToDeleteList.DataContext = new ObservableCollection<RegistryValuePathWrapper>(GetMergedRegistryValuePath(biRules.SystemHive.ValuesToDelete,  factoryBiRules.SystemHive.ValuesToDelete));

			if (biRules.SystemHive.KeyNotToOverride == null )
			{
				biRules.SystemHive.KeyNotToOverride = new RegistryKeyPath[0];
			}
			SystemHiveKeysNotToOverrideList.DataContext = new ObservableCollection<KeysToDeleteWrapper>(GetMergedKeys(biRules.SystemHive.KeyNotToOverride, factoryBiRules.SystemHive.KeyNotToOverride));

			SystemHiveValuesNotToOverrideList.DataContext = new ObservableCollection<RegistryValuePathWrapper>(GetMergedRegistryValuePath(biRules.SystemHive.ValuesNotToOverride, factoryBiRules.SystemHive.ValuesNotToOverride));



			if (biRules.SoftwareHive.KeyToDelete == null)
			{
				biRules.SoftwareHive.KeyToDelete = new RegistryKeyPath[0];
			}
			SoftwareHiveKeysToDeleteList.DataContext = new ObservableCollection<KeysToDeleteWrapper>(GetMergedKeys(biRules.SoftwareHive.KeyToDelete, factoryBiRules.SoftwareHive.KeyToDelete));

			SoftwareHiveValuesToDeleteList.DataContext = new ObservableCollection<RegistryValuePathWrapper>(GetMergedRegistryValuePath(biRules.SoftwareHive.ValuesToDelete, factoryBiRules.SoftwareHive.ValuesToDelete));

			if (biRules.SoftwareHive.KeyNotToOverride == null )
			{
				biRules.SoftwareHive.KeyNotToOverride = new RegistryKeyPath[0];
			}
			SoftwareHiveKeysNotToOverrideList.DataContext = new ObservableCollection<KeysToDeleteWrapper>(GetMergedKeys(biRules.SoftwareHive.KeyNotToOverride, factoryBiRules.SoftwareHive.KeyNotToOverride));

			SoftwareHiveValuesNotToOverrideList.DataContext = new ObservableCollection<RegistryValuePathWrapper>(GetMergedRegistryValuePath(biRules.SoftwareHive.ValuesNotToOverride, factoryBiRules.SoftwareHive.ValuesNotToOverride));
			// Factory rows start hidden; the show-factory checkbox brings them back through
			// AddFactoryToLists.
			RemoveFactoryFromLists();
		}

		/// <summary>
		/// Wraps user directories first with the factory flag false, then factory directories with
		/// the flag true; a null section adds nothing. Example: two user rules and one factory rule
		/// give three wrappers in that order, flags false, false, true.
		/// </summary>
		private static IList<RulesDirectoryWrapper> GetMergedRules(IEnumerable<RulesDirectory> userSection, IEnumerable<RulesDirectory> factorySection)
		{
			IList<RulesDirectoryWrapper> merged = new List<RulesDirectoryWrapper>();
			if (userSection != null)
			{
				foreach (var item in userSection)
				{
					merged.Add(new RulesDirectoryWrapper(item, false));
				}
			}
			if (factorySection != null)
			{
				foreach (var item in factorySection)
				{
					merged.Add(new RulesDirectoryWrapper(item, true));
				}
			}
			return merged;
		}

		/// <summary>
		/// User keys are kept regex-escaped and are unescaped here for display, while factory keys
		/// are shown as stored. Example: a stored user value Software\\App\.v1 is shown as
		/// Software\App.v1, and ToKeysArray escapes it back on the way out.
		/// </summary>
		private static IList<KeysToDeleteWrapper> GetMergedKeys(IEnumerable<RegistryKeyPath> userSection, IEnumerable<RegistryKeyPath> factorySection)
		{
			IList<KeysToDeleteWrapper> merged = new List<KeysToDeleteWrapper>();
			// A null user section is treated as empty.
			userSection = userSection ?? new RegistryKeyPath[0];
			foreach (var item in userSection)
			{
				merged.Add(new KeysToDeleteWrapper(System.Text.RegularExpressions.Regex.Unescape(item.Value),false));
			}
			if (factorySection != null)
			{
				foreach (var item in factorySection)
				{
					merged.Add(new KeysToDeleteWrapper(item.Value, true));
				}
			}
			return merged;
		}
		/// <summary>
		/// Same merge for registry values. For each user entry, both the key path and the value
		/// name are unescaped into a new RegistryValuePath, so the displayed user rows are copies
		/// and not the stored objects. Every user entry needs a KeyPath and a ValueName, as
		/// Regex.Unescape throws on null.
		/// </summary>
		private static IList<RegistryValuePathWrapper> GetMergedRegistryValuePath(IEnumerable<RegistryValuePath> userSection, IEnumerable<RegistryValuePath> factorySection)
		{
			IList<RegistryValuePathWrapper> merged = new List<RegistryValuePathWrapper>();
			if (userSection != null)
			{
				foreach (var item in userSection)
				{
					var escapedRegistryValue = new RegistryValuePath
					{
						KeyPath = new RegistryKeyPath
						{
							Value = System.Text.RegularExpressions.Regex.Unescape(item.KeyPath.Value)
						},
						ValueName = System.Text.RegularExpressions.Regex.Unescape(item.ValueName)
					};
					merged.Add(new RegistryValuePathWrapper(escapedRegistryValue, false));
				}
			}
			if (factorySection != null)
			{
				foreach (var item in factorySection)
				{
					merged.Add(new RegistryValuePathWrapper(item, true));
				}
			}
			return merged;
		}

		#region IBiRulesWindow Members

		/// <summary>
		/// Id of the rules set being edited, copied from biRulesDetails by InitData.
		/// </summary>
		public BIRulesId BiRulesId
		{
			get { return biRulesId; }
		}

		public string BiRulesName
		{
			get
			{
				// Trimmed name; null only if the text box text is null.
				return BiRulesNameText.Text != null ? BiRulesNameText.Text.Trim() : null;
			}
		}

		public string BiRulesDescription
		{
			// Description exactly as typed, not trimmed.
			get { return BiRulesDescText.Text; }
		}

		/// <summary>
		/// Builds a new BiRules from the current collections on each read, keeping only non-factory
		/// rows, so factory rows shown with the checkbox never end up in the committed or exported
		/// content. Registry strings are regex-escaped again to match the stored form. Nothing is
		/// cached; two reads give two separate objects.
		/// </summary>
		public BiRules BiRulesUserContent
		{
			get
			{
				RulesDirectory[] unprotectedExcludeArrayUser = ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UnprotectedExcludeListContainer.DataContext);
				RulesDirectory[] unprotectedIncludeArrayUser = ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)UnprotectedIncludeListContainer.DataContext);
				RulesDirectory[] mWinsExcludeArrayUser = ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)MWinsExcludeListContainer.DataContext);
				RulesDirectory[] mWinsIncludeArrayUser = ToUserRulesArray((ObservableCollection<RulesDirectoryWrapper>)MWinsIncludeListContainer.DataContext);

				RegistryKeyPath[] sytemHiveKeysToDeleteUser = ToKeysArray((ObservableCollection<KeysToDeleteWrapper>)SystemHiveKeysToDeleteList.DataContext);
				RegistryValuePath[] systemHiveValuesToDeleteUser = ToValuesArray((ObservableCollection<RegistryValuePathWrapper>)SystemHiveValuesToDeleteList.DataContext);
				RegistryKeyPath[] systemHiveKeysNotOverrideUser = ToKeysArray((ObservableCollection<KeysToDeleteWrapper>)SystemHiveKeysNotToOverrideList.DataContext);
				RegistryValuePath[] systemHiveValuesNotOverrideUser = ToValuesArray((ObservableCollection<RegistryValuePathWrapper>)SystemHiveValuesNotToOverrideList.DataContext);

				RegistryKeyPath[] softwareHiveKeysToDeleteUser = ToKeysArray((ObservableCollection<KeysToDeleteWrapper>)SoftwareHiveKeysToDeleteList.DataContext);
				RegistryValuePath[] softwareHiveValuesToDeleteUser = ToValuesArray((ObservableCollection<RegistryValuePathWrapper>)SoftwareHiveValuesToDeleteList.DataContext);
				RegistryKeyPath[] softwareHiveKeysNotOverrideUser = ToKeysArray((ObservableCollection<KeysToDeleteWrapper>)SoftwareHiveKeysNotToOverrideList.DataContext);
				RegistryValuePath[] softwareHiveValuesNotOverrideUser = ToValuesArray((ObservableCollection<RegistryValuePathWrapper>)SoftwareHiveValuesNotToOverrideList.DataContext);

				// Every section is set, so the result has no null areas or arrays; an empty list
				// becomes an empty array.
				var res = new BiRules
							   {
								   DoNotDownloadAsImageArea = new ImageArea { ExcludeList = unprotectedExcludeArrayUser, IncludeList = unprotectedIncludeArrayUser },
								   DoNotOverrideByImageArea = new ImageArea { ExcludeList = mWinsExcludeArrayUser, IncludeList = mWinsIncludeArrayUser },
								   SystemHive = new RegistryHive { KeyToDelete = sytemHiveKeysToDeleteUser, ValuesToDelete = systemHiveValuesToDeleteUser, KeyNotToOverride = systemHiveKeysNotOverrideUser, ValuesNotToOverride = systemHiveValuesNotOverrideUser },
								   SoftwareHive = new RegistryHive { KeyToDelete = softwareHiveKeysToDeleteUser, ValuesToDelete = softwareHiveValuesToDeleteUser, KeyNotToOverride = softwareHiveKeysNotOverrideUser, ValuesNotToOverride = softwareHiveValuesNotOverrideUser }

							   };

				return res;
			}
		}

		/// <summary>
		/// Returns the wrapped rule objects of the user rows in list order; factory rows are
		/// dropped.
		/// </summary>
		private static RulesDirectory[] ToUserRulesArray(IEnumerable<RulesDirectoryWrapper> collection)
		{
			var rules = new List<RulesDirectory>();
			foreach (RulesDirectoryWrapper wrapper in collection)
			{
				if (!wrapper.IsFactoryRule)
				{
					rules.Add(wrapper.Rule);
				}
			}
			return rules.ToArray();
		}

		/// <summary>
		/// Each user key is regex-escaped into a new RegistryKeyPath, reversing the unescape in
		/// GetMergedKeys; factory rows are dropped.
		/// </summary>
		private static RegistryKeyPath[] ToKeysArray(IEnumerable<KeysToDeleteWrapper> collection)
		{
			var keys = new List<RegistryKeyPath>();
			foreach (KeysToDeleteWrapper wrapper in collection)
			{
				if (!wrapper.IsFactoryRule)
				{
					keys.Add(new RegistryKeyPath { Value = System.Text.RegularExpressions.Regex.Escape(wrapper.Key) });
				}
			}
			return keys.ToArray();
		}

		/// <summary>
		/// Copies each user value with both key path and value name escaped, leaving the wrapper's
		/// own object in its displayed form.
		/// </summary>
		private static RegistryValuePath[] ToValuesArray(IEnumerable<RegistryValuePathWrapper> collection)
		{
			var values = new List<RegistryValuePath>();
			foreach (RegistryValuePathWrapper wrapper in collection)
			{
				if (!wrapper.IsFactoryRule)
				{
					var valuePath = wrapper.ValuePath;
					var escapedRegistryValue = new RegistryValuePath
					{
						KeyPath = new RegistryKeyPath
						{
							Value = System.Text.RegularExpressions.Regex.Escape(valuePath.KeyPath.Value)
						},
						ValueName = System.Text.RegularExpressions.Regex.Escape(valuePath.ValueName)

					};
					values.Add(escapedRegistryValue);
				}
			}
			return values.ToArray();
		}

		/// <summary>
		/// Write-only; the text goes to the warning area of the window template, and
		/// ValidateOkButton sets it to empty once the name is valid.
		/// </summary>
		public string ErrorMessage
		{
			set
			{
				MirageResourceDictionary.SetWarning(GetTemplateChild, value);
			}
		}

		/// <summary>
		/// True once any list was changed through the buttons or by an import; nothing in this
		/// window sets it back to false.
		/// </summary>
		public bool UpdateContent
		{
			get { return contentChanged; }
		}

		/// <summary>
		/// True once the name or description text changed after the window loaded.
		/// </summary>
		public bool InfoContent
		{
			get { return infoChanged; }
		}

		/// <summary>
		/// Hooked to the template OK button in OnApplyTemplate; it raises OnCommit with this window
		/// and does not close the window itself.
		/// </summary>
		private void OkPressed(object sender, RoutedEventArgs e)
		{
			if (OnCommit != null)
				OnCommit(this);
		}

		public event Action<object> OnCommit;

		/// <summary>
		/// The change flag is set only after load, so text assigned by InitData during construction
		/// does not count. ValidateButtons runs either way; before the template is applied it does
		/// nothing, because okButton is still null.
		/// </summary>
		private void BiRulesNameText_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (IsLoaded)
			{
				infoChanged = true;
			}
			ValidateButtons();
		}

		/// <summary>
		/// Show mode disables the text boxes, every list button, Import and OK, then returns. Edit
		/// mode disables the list buttons, Import and OK, after which ValidateOkButton re-enables
		/// OK, so only name and description can be changed there. Add mode leaves the list buttons
		/// enabled and only sets OK.
		/// </summary>
		private void ValidateButtons()
		{

			if (okButton != null)
			{
				if (mode == BiRulesWindowMode.Show)
				{
					SetViewOnlyMode();
					return;
				}
				else
					if (mode == BiRulesWindowMode.Edit)
					{
						SetEditMode();
					}
				okButton.IsEnabled = ValidateOkButton();
			}
		}

		/// <summary>
		/// OK needs a non-blank name and at least one change flag. Example: a name of three spaces
		/// fails ValidateBiRulesName and shows the empty-name warning; a valid name with no edit
		/// clears the warning but still returns false.
		/// </summary>
		private bool ValidateOkButton()
		{
			if (!ValidateBiRulesName())
			{
				ErrorMessage = ManagementStrings.LayerRulesNameCannotBeEmpty();
				return false;
			}
			ErrorMessage = String.Empty;

			return (infoChanged || contentChanged) && ValidateBiRulesName();
		}

		private bool ValidateBiRulesName()
		{
			// Blank means null, empty, or nothing left after Trim.
			return !String.IsNullOrEmpty(BiRulesNameText.Text) && !String.IsNullOrEmpty(BiRulesNameText.Text.Trim());
		}
		#endregion

		/// <summary>
		/// Raised by Export with the user-only content from BiRulesUserContent.
		/// </summary>
		public event Action<BiRules> OnExportBiRules;

		/// <summary>
		/// SetEditMode never disables Export, so it works in every mode; with no subscriber the
		/// click does nothing.
		/// </summary>
		private void ExportButtonClicked(object sender, RoutedEventArgs e)
		{
			if (OnExportBiRules == null)
				return;

			OnExportBiRules(BiRulesUserContent);
		}

		/// <summary>
		/// Replaces the rules shown in the window with rules read from a file, after a confirmation
		/// in which only Cancel stops the import.
		/// </summary>
		private void ImportButtonClicked(object sender, RoutedEventArgs e)
		{
			MessageBoxResult result = MessageBox.Show(
				ManagementStrings.ImportingDataWillOverrideExistingConfiguration(),
				ManagementStrings.ImportLayerRules(), MessageBoxButton.OKCancel,
				MessageBoxImage.Question);
			if (result != MessageBoxResult.Cancel)
			{
				// Windows Forms file dialog; one file, any extension.
				var ofd = new System.Windows.Forms.OpenFileDialog
				{
					Multiselect = false,
					Filter = "All files(*.*)|*.*"
				};
				if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					try
					{
						string serializedBiRules;
						using (var reader = new StreamReader(ofd.OpenFile()))
						{
							serializedBiRules = reader.ReadToEnd();
						}
						// An empty file returns silently: no message and no change flag.
						if (string.IsNullOrEmpty(serializedBiRules))
						{
							return;
						}
						// The text is XML-deserialized into BiRules; InitData then rebuilds every
						// list from it against the original factory rules and hides the factory
						// rows again, and the change is marked so OK can be enabled.
						var newBiRules = XmlUtils.XmlDeserializeFromString<BiRules>(serializedBiRules);
						InitData(newBiRules);
						contentChanged = true;
						ValidateButtons();
					}
					catch (Exception ex)
					{
                        // Any failure while reading, deserializing or rebuilding shows a generic
                        // error and logs the exception at Info level; contentChanged stays as it
                        // was.
                        MessageBox.Show(ManagementStrings.CouldNotReadFromFileSeeLogForErrors(),
							ManagementStrings.ImportLayerRules(), MessageBoxButton.OK,
							MessageBoxImage.Error);
						logger.Info("Could not read base image rules file", ex);
					}
				}
			}
		}

		#region Overrides

		/// <summary>
		/// The OK button lives in the window template, so it can only be found and hooked here.
		/// ValidateButtons is called now so that the mode-based disabling, skipped while okButton
		/// was null, takes effect. Add mode gets the add title and description and a cleared
		/// warning; Show and Edit share the details title.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
			okButton.Click += OkPressed;
			ValidateButtons();
			if (mode == BiRulesWindowMode.Add)
			{
				Title = ManagementStrings.AddLayerRules();
				MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.AddLayerRules());
				MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.CreateANewLayerRules());
				ErrorMessage = "";
			}
			else
			{
				Title = ManagementStrings.LayerRulesDetails();
				MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.LayerRulesDetails());
				MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.EditLayerRulesDetails());
			}
		}
		#endregion

		#region Buttons Events

		/// <summary>
		/// Adds a directory rule to whichever of the four directory lists owns the clicked button.
		/// The new RulesDirectory is wrapped before the dialog opens and passed to it, and nothing
		/// is copied back afterwards, so the code relies on the dialog filling in that object. The
		/// button name tells the dialog which list it serves.
		/// </summary>
		private void AddButton_Click(object sender, RoutedEventArgs e)
		{
			var listView = buttonListView[(Button)sender];
			var rule = new RulesDirectory();
			var rulesDirectoryWrapper = new RulesDirectoryWrapper(rule, false);
			var editRulesDirectory = new EditRulesDirectoryWindow(rule, ((Button)sender).Name) { Owner = this };
			var observableCollection = (ObservableCollection<RulesDirectoryWrapper>)listView.DataContext;
			if (editRulesDirectory.ShowDialog() ?? false)
			{
				observableCollection.Add(rulesDirectoryWrapper);
				contentChanged = true;
				ValidateButtons();
			}
			// Runs even after a cancel, selecting the last row. All four directory lists are
			// scrolled to the top before the new row is brought into view.
			listView.SelectedIndex = observableCollection.Count - 1;
			listView.Focus();
			ScrollUtils.ScrollToTop(UnprotectedIncludeList);
			ScrollUtils.ScrollToTop(UnprotectedExcludeList);
			ScrollUtils.ScrollToTop(MWinsIncludeList);
			ScrollUtils.ScrollToTop(MWinsExcludeList);
			listView.ScrollIntoView(rulesDirectoryWrapper);
		}

		private void EditButton_Click(object sender, RoutedEventArgs e)
		{
			// Expects a selected row; the dialog edits the selected wrapper's rule object
			// directly.
			var listView = buttonListView[(Button)sender];
			int index = listView.SelectedIndex;
			var rulesDirectoryWrapper = (RulesDirectoryWrapper)listView.SelectedItem;
			var editRulesDirectory = new EditRulesDirectoryWindow(rulesDirectoryWrapper.Rule, ((Button)sender).Name) { Owner = this };
			var observableCollection = (ObservableCollection<RulesDirectoryWrapper>)listView.DataContext;
			if (editRulesDirectory.ShowDialog() ?? false)
			{
				// Removing and reinserting the same wrapper at its old index makes the collection
				// raise change events, so the list redraws the edited row.
				int oldRuleIndex = observableCollection.IndexOf(rulesDirectoryWrapper);
				observableCollection.Remove(rulesDirectoryWrapper);
				observableCollection.Insert(oldRuleIndex, rulesDirectoryWrapper);
				contentChanged = true;
				ValidateButtons();
			}
			// Selection is restored by position, since removing the selected item cleared it.
			listView.SelectedIndex = index;
			listView.Focus();
		}

		private void RemoveButton_Click(object sender, RoutedEventArgs e)
		{
			// Expects a selected row, since SelectedIndex goes straight to RemoveAt.
			var listView = buttonListView[(Button)sender];
			var observableCollection = (ObservableCollection<RulesDirectoryWrapper>)listView.DataContext;
			observableCollection.RemoveAt(listView.SelectedIndex);
			contentChanged = true;
			ValidateButtons();
		}

		/// <summary>
		/// Adds a key to one of the four registry key lists. isHKLM is true only for the two
		/// keys-to-delete Add buttons and false for the not-to-override ones. The dialog starts
		/// from an empty key with the prefix picked by CalcRegistryPrefix.
		/// </summary>
		private void AddKeyButton_Click(object sender, RoutedEventArgs e)
		{
			var listView = buttonListView[(Button)sender];
			string registryPrefix = CalcRegistryPrefix(listView);
			bool isHKLM = sender.Equals(SwKeyAddButton) || sender.Equals(SysKeyAddButton);
			var editRegistryKey = new EditRegistryKeyPathWindow("", registryPrefix, isHKLM);
			var observableCollection = (ObservableCollection<KeysToDeleteWrapper>)listView.DataContext;
			KeysToDeleteWrapper keysToDeleteWrapper = null;
			if (editRegistryKey.ShowDialog() ?? false)
			{
				// The wrapper holds the key as typed; it is regex-escaped only when
				// BiRulesUserContent is read.
				keysToDeleteWrapper = new KeysToDeleteWrapper(editRegistryKey.Key, false);
				observableCollection.Add(keysToDeleteWrapper);
				contentChanged = true;
				ValidateButtons();
			}
			// Also runs after a cancel, when keysToDeleteWrapper is still null.
			listView.SelectedIndex = observableCollection.Count - 1;
			listView.Focus();
			ScrollUtils.ScrollToTop(listView);
			ScrollUtils.ScrollToTop(listView);
			listView.ScrollIntoView(keysToDeleteWrapper);
		}

		/// <summary>
		/// The four system-hive lists get the system prefix; every other list, including the
		/// directory lists, gets the software prefix.
		/// </summary>
		private string CalcRegistryPrefix(ListView listView)
		{
			if (listView == SystemHiveKeysNotToOverrideList ||
				listView == SystemHiveValuesToDeleteList ||
				listView == SystemHiveKeysToDeleteList ||
				listView == SystemHiveValuesNotToOverrideList)
			{
				return SystemRegistyKeyPrefix;
			}
            return SoftwareRegistyKeyPrefix;
		}

		private void EditKeyButton_Click(object sender, RoutedEventArgs e)
		{
			// Edits the selected key; isHKLM follows the same rule as when adding, true only for
			// the two keys-to-delete Edit buttons.
			var listView = buttonListView[(Button)sender];
			int index = listView.SelectedIndex;
			var keysToDeleteWrapper = (KeysToDeleteWrapper)listView.SelectedItem;
			string registryPrefix = CalcRegistryPrefix(listView);
			bool isHKLM = sender.Equals(SwKeyEditButton) || sender.Equals(SysKeyEditButton);
			var editRegistryKey = new EditRegistryKeyPathWindow(keysToDeleteWrapper.Key, registryPrefix, isHKLM);
			var observableCollection = (ObservableCollection<KeysToDeleteWrapper>)listView.DataContext;
			if (editRegistryKey.ShowDialog() ?? false)
			{
				var oldKeyIndex = observableCollection.IndexOf(keysToDeleteWrapper);
				observableCollection.Remove(keysToDeleteWrapper);
				// The new key is written while the wrapper is out of the collection, so
				// reinserting it at the old index shows the updated text.
				keysToDeleteWrapper.Key = editRegistryKey.Key;
				observableCollection.Insert(oldKeyIndex, keysToDeleteWrapper);
				contentChanged = true;
				ValidateButtons();
			}
			listView.SelectedIndex = index;
			listView.Focus();
		}

		private void RemoveKeyButton_Click(object sender, RoutedEventArgs e)
		{
			// Same selection precondition as RemoveButton_Click.
			var listView = buttonListView[(Button)sender];
			var observableCollection = (ObservableCollection<KeysToDeleteWrapper>)listView.DataContext;
			observableCollection.RemoveAt(listView.SelectedIndex);
			contentChanged = true;
			ValidateButtons();
		}

		private void AddValueButton_Click(object sender, RoutedEventArgs e)
		{
			// Adds a registry value the same way as a directory rule: the empty RegistryValuePath
			// is wrapped and handed to the dialog, and the wrapper added on OK shows what the
			// dialog wrote into it. isHKLM is true only for the two values-to-delete Add buttons.
			var listView = buttonListView[(Button)sender];
			var registryValuePath = new RegistryValuePath();
			var registryValuePathWrapper = new RegistryValuePathWrapper(registryValuePath, false);
			string registryPrefix = CalcRegistryPrefix(listView);
			bool isHKLM = sender.Equals(SwValAddButton) || sender.Equals(SysValAddButton);
			var editRegistryValuePathWindow = new EditRegistryValuePathWindow(registryValuePath, registryPrefix, isHKLM);
			var observableCollection = (ObservableCollection<RegistryValuePathWrapper>)listView.DataContext;
			if (editRegistryValuePathWindow.ShowDialog() ?? false)
			{
				observableCollection.Add(registryValuePathWrapper);
				contentChanged = true;
				ValidateButtons();
			}
			listView.SelectedIndex = observableCollection.Count - 1;
			listView.Focus();
			ScrollUtils.ScrollToTop(listView);
			ScrollUtils.ScrollToTop(listView);
			listView.ScrollIntoView(registryValuePathWrapper);
		}

		private void EditValueButton_Click(object sender, RoutedEventArgs e)
		{
			// The dialog edits the selected wrapper's ValuePath in place; removing and reinserting
			// refreshes the row, as in EditButton_Click.
			var listView = buttonListView[(Button)sender];
			int index = listView.SelectedIndex;
			var registryValuePathWrapper = (RegistryValuePathWrapper)listView.SelectedItem;
			string registryPrefix = CalcRegistryPrefix(listView);
			bool isHKLM = sender.Equals(SwValEditButton) || sender.Equals(SysValEditButton);
			var editRegistryValuePathWindow = new EditRegistryValuePathWindow(registryValuePathWrapper.ValuePath, registryPrefix, isHKLM);
			var observableCollection = (ObservableCollection<RegistryValuePathWrapper>)listView.DataContext;
			if (editRegistryValuePathWindow.ShowDialog() ?? false)
			{
				int oldRuleIndex = observableCollection.IndexOf(registryValuePathWrapper);
				observableCollection.Remove(registryValuePathWrapper);
				observableCollection.Insert(oldRuleIndex, registryValuePathWrapper);
				contentChanged = true;
				ValidateButtons();
			}
			listView.SelectedIndex = index;
			listView.Focus();
		}

		private void RemoveValueButton_Click(object sender, RoutedEventArgs e)
		{
			var listView = buttonListView[(Button)sender];
			var observableCollection = (ObservableCollection<RegistryValuePathWrapper>)listView.DataContext;
			observableCollection.RemoveAt(listView.SelectedIndex);
			contentChanged = true;
			ValidateButtons();
		}

		/// <summary>
		/// Unlike the name handler, this one revalidates the buttons only after load, and a blank
		/// description never blocks OK.
		/// </summary>
		private void BiRulesDescText_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (IsLoaded)
			{
				infoChanged = true;
				ValidateButtons();
			}
		}

		#endregion


		/// <summary>
		/// Builds the lookup that every button handler uses to find its list: 36 buttons, three per
		/// list across the four directory lists and eight registry lists. Dictionary.Add throws on
		/// a repeated key, so this must run once, as it does from the constructor; a button missing
		/// here would make its handler throw KeyNotFoundException.
		/// </summary>
		private void InitComponentsStore()
		{
			//This function is for code readability
			listButtons.Add(UnprotectedIncludeList, new Button[] { UnpIPAddButton, UnpIPEditButton, UnpIPRemoveButton });
			listButtons.Add(UnprotectedExcludeList, new Button[] { UnpEPAddButton, UnpEPEditButton, UnpEPRemoveButton });
			listButtons.Add(MWinsIncludeList, new Button[] { MWinsIncludeListAddButton, MWinsIncludeListEditButton, MWinsIncludeListRemoveButton });
			listButtons.Add(MWinsExcludeList, new Button[] { MWinsExcludeListAddButton, MWinsExcludeListEditButton, MWinsExcludeListRemoveButton });

			buttonListView.Add(UnpIPAddButton, UnprotectedIncludeList);
			buttonListView.Add(UnpIPEditButton, UnprotectedIncludeList);
			buttonListView.Add(UnpIPRemoveButton, UnprotectedIncludeList);
			buttonListView.Add(UnpEPAddButton, UnprotectedExcludeList);
			buttonListView.Add(UnpEPEditButton, UnprotectedExcludeList);
			buttonListView.Add(UnpEPRemoveButton, UnprotectedExcludeList);
			buttonListView.Add(MWinsIncludeListAddButton, MWinsIncludeList);
			buttonListView.Add(MWinsIncludeListEditButton, MWinsIncludeList);
			buttonListView.Add(MWinsIncludeListRemoveButton, MWinsIncludeList);
			buttonListView.Add(MWinsExcludeListAddButton, MWinsExcludeList);
			buttonListView.Add(MWinsExcludeListEditButton, MWinsExcludeList);
			buttonListView.Add(MWinsExcludeListRemoveButton, MWinsExcludeList);
			buttonListView.Add(SysKeyAddButton, SystemHiveKeysToDeleteList);
			buttonListView.Add(SysKeyEditButton, SystemHiveKeysToDeleteList);
			buttonListView.Add(SysKeyRemoveButton, SystemHiveKeysToDeleteList);
			buttonListView.Add(SysValAddButton, SystemHiveValuesToDeleteList);
			buttonListView.Add(SysValEditButton, SystemHiveValuesToDeleteList);
			buttonListView.Add(SysValRemoveButton, SystemHiveValuesToDeleteList);
			buttonListView.Add(SysKeyNoOverrideAddButton, SystemHiveKeysNotToOverrideList);
			buttonListView.Add(SysKeyNoOverrideEditButton, SystemHiveKeysNotToOverrideList);
			buttonListView.Add(SysKeyNoOverrideRemoveButton, SystemHiveKeysNotToOverrideList);
			buttonListView.Add(SysValNoOverrideAddButton, SystemHiveValuesNotToOverrideList);
			buttonListView.Add(SysValNoOverrideEditButton, SystemHiveValuesNotToOverrideList);
			buttonListView.Add(SysValNoOverrideRemoveButton, SystemHiveValuesNotToOverrideList);
			buttonListView.Add(SwKeyAddButton, SoftwareHiveKeysToDeleteList);
			buttonListView.Add(SwKeyEditButton, SoftwareHiveKeysToDeleteList);
			buttonListView.Add(SwKeyRemoveButton, SoftwareHiveKeysToDeleteList);
			buttonListView.Add(SwValAddButton, SoftwareHiveValuesToDeleteList);
			buttonListView.Add(SwValEditButton, SoftwareHiveValuesToDeleteList);
			buttonListView.Add(SwValRemoveButton, SoftwareHiveValuesToDeleteList);
			buttonListView.Add(SwKeyNoOverrideAddButton, SoftwareHiveKeysNotToOverrideList);
			buttonListView.Add(SwKeyNoOverrideEditButton, SoftwareHiveKeysNotToOverrideList);
			buttonListView.Add(SwKeyNoOverrideRemoveButton, SoftwareHiveKeysNotToOverrideList);
			buttonListView.Add(SwValNoOverrideAddButton, SoftwareHiveValuesNotToOverrideList);
			buttonListView.Add(SwValNoOverrideEditButton, SoftwareHiveValuesNotToOverrideList);
			buttonListView.Add(SwValNoOverrideRemoveButton, SoftwareHiveValuesNotToOverrideList);

		}

		/// <summary>
		/// Show mode locks name and description on top of everything SetEditMode disables.
		/// </summary>
		private void SetViewOnlyMode()
		{
			BiRulesNameText.IsEnabled = false;
			BiRulesDescText.IsEnabled = false;
			SetEditMode();
		}

		/// <summary>
		/// Disables every list Add, Edit and Remove button, Import and OK; in Edit mode
		/// ValidateButtons re-enables OK right after, while in Show mode it stays off.
		/// </summary>
		private void SetEditMode()
		{
			UnpIPAddButton.IsEnabled = false;
			UnpIPEditButton.IsEnabled = false;
			UnpIPRemoveButton.IsEnabled = false;
			UnpEPAddButton.IsEnabled = false;
			UnpEPEditButton.IsEnabled = false;
			UnpEPRemoveButton.IsEnabled = false;
			MWinsIncludeListAddButton.IsEnabled = false;
			MWinsIncludeListEditButton.IsEnabled = false;
			MWinsIncludeListRemoveButton.IsEnabled = false;
			MWinsExcludeListAddButton.IsEnabled = false;
			MWinsExcludeListEditButton.IsEnabled = false;
			MWinsExcludeListRemoveButton.IsEnabled = false;
			SysKeyAddButton.IsEnabled = false;
			SysKeyEditButton.IsEnabled = false;
			SysKeyRemoveButton.IsEnabled = false;
			SysValAddButton.IsEnabled = false;
			SysValEditButton.IsEnabled = false;
			SysValRemoveButton.IsEnabled = false;
			SysKeyNoOverrideAddButton.IsEnabled = false;
			SysKeyNoOverrideEditButton.IsEnabled = false;
			SysKeyNoOverrideRemoveButton.IsEnabled = false;
			SysValNoOverrideAddButton.IsEnabled = false;
			SysValNoOverrideEditButton.IsEnabled = false;
			SysValNoOverrideRemoveButton.IsEnabled = false;
			SwKeyAddButton.IsEnabled = false;
			SwKeyEditButton.IsEnabled = false;
			SwKeyRemoveButton.IsEnabled = false;
			SwValAddButton.IsEnabled = false;
			SwValEditButton.IsEnabled = false;
			SwValRemoveButton.IsEnabled = false;
			SwKeyNoOverrideAddButton.IsEnabled = false;
			SwKeyNoOverrideEditButton.IsEnabled = false;
			SwKeyNoOverrideRemoveButton.IsEnabled = false;
			SwValNoOverrideAddButton.IsEnabled = false;
			SwValNoOverrideEditButton.IsEnabled = false;
			SwValNoOverrideRemoveButton.IsEnabled = false;
			ImportButton.IsEnabled = false;
			okButton.IsEnabled = false;
		}

		/// <summary>
		/// Checked adds the factory rows to every list; unchecked or indeterminate removes them.
		/// This only changes what is shown, since BiRulesUserContent drops factory rows either way.
		/// </summary>
		private void ShowFactoryRulesCheckBoxChanged(object sender, RoutedEventArgs e)
		{
			if (((CheckBox)sender).IsChecked ?? false)
			{
				AddFactoryToLists();
			}
			else
			{
				RemoveFactoryFromLists();
			}
			ScrollUtils.ScrollToTop(UnprotectedIncludeList);
			ScrollUtils.ScrollToTop(UnprotectedExcludeList);
			ScrollUtils.ScrollToTop(MWinsIncludeList);
			ScrollUtils.ScrollToTop(MWinsExcludeList);
		}
	}
}
