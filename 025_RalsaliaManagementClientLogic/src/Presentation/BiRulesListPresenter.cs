/*
 * Presents a paged list of BI rules and connects the view's actions to handlers; the constructor
 * subscribes them and Close unsubscribes them. Each handler passes ASyncInvoke a work delegate
 * that calls the management API and fills locals, then a completion delegate that uses them, often
 * to open an edit window in Edit, Add or Show mode. Commit handlers on those windows call the API,
 * then close the window and rebuild the list on success, or show a server fault message in the
 * still-open window. Cloning derives a versioned name from existing rule names, and every window
 * can export its rules to an XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Xml.Serialization;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using System.Windows.Forms;

namespace Ralsalia.Management.ClientLogic.Presentation
{
	/// <summary>
	/// The BiRules presenter
	/// </summary>
	public class BiRulesListPresenter : SimpleListPresenter<BIRulesDetailsInfo>
	{
		private readonly IBiRulesListView view;
		protected readonly IManagementApi api;

        /// <summary>
        /// Initializes a new instance of the <see cref="BiRulesListPresenter" /> class.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="api">The api.</param>
        /// <param name="pagingModel">The paging model.</param>
        /// <param name="timer">The timer.</param>
		public BiRulesListPresenter(IBiRulesListView view, IManagementApi api, IPagingModel<BIRulesDetailsInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
		{
			this.view = view;
			this.api = api;
			// Every subscription here has a matching removal in Close, so adding an action means
			// updating both places.
			this.view.SetDefaultAction += SetAsDefault;
			this.view.AddAction += AddBiRules;
			this.view.RemoveAction += RemoveBiRules;
			this.view.CloneAction += CloneBiRules;
			this.view.EditInfoAction += EditBiRulesInfo;
			this.view.ShowAction += ShowBiRules;
			this.view.TestAction += TestBiRules;
		}

		#region IPresenter Members

        /// <summary>
        /// Closes this instance.
        /// </summary>
		public override void Close()
		{
			// Removing the same handlers stops the view's events from invoking this presenter
			// after it has closed.
			view.SetDefaultAction -= SetAsDefault;
			view.AddAction -= AddBiRules;
			view.RemoveAction -= RemoveBiRules;
			view.CloneAction -= CloneBiRules;
			view.EditInfoAction -= EditBiRulesInfo;
			view.ShowAction -= ShowBiRules;
			view.TestAction -= TestBiRules;
			base.Close();
		}

		#endregion IPresenter Members

		/// <summary>
		/// Created once per opened edit window, it keeps the info as it was when the window opened
		/// so a commit can tell whether anything changed.
		/// </summary>
		private class EditBiRulesHandler
		{
			private readonly BiRulesListPresenter presenter;
			private readonly IManagementApi api;
			private readonly BIRulesDetailsInfo biRulesDetailsInfo;

			public EditBiRulesHandler(BiRulesListPresenter presenter,
									  IManagementApi api, BIRulesDetailsInfo biRulesDetailsInfo)
			{
				this.presenter = presenter;
				this.api = api;
				this.biRulesDetailsInfo = biRulesDetailsInfo;
			}

			public void OnEditClick(object sender)
			{
				var window = (IBiRulesWindow)sender;
				// When neither the name nor the description was edited, the window just closes
				// without calling the server.
				if (IsBiRuleInfoUpdateNeeded(window))
				{
					UpdateBiRulesInfo(window);
				}
				else
				{
					window.Close();
				}
			}

			private bool IsBiRuleInfoUpdateNeeded(IBiRulesWindow window)
			{
				// Only the name and description are compared, because this path sends only those
				// two values with the rules id.
				return window.BiRulesName != biRulesDetailsInfo.Name || window.BiRulesDescription != biRulesDetailsInfo.Description;
			}

			private void UpdateBiRulesInfo(IBiRulesWindow window)
			{
				// The values are read here, at commit time, so the work delegate sends what the
				// window held when the user committed.
				string name = window.BiRulesName;
				string description = window.BiRulesDescription;
				presenter.ASyncInvoke(() => api.UpdateBIRulesInfo(biRulesDetailsInfo.BiRulesId, name, description), () =>
				{

					window.Close();
					presenter.RebuildView();
				}, e =>
				{
					// A server fault keeps the window open with its message so the user can
					// correct the input; any other exception is thrown again.
					if (e is FaultException<ManagementServerFaultCode>)
					{
						string err = AbstractPresenter.GetErrString(e);
						window.ErrorMessage = err ?? string.Empty;
					}
					else
					{
						throw e;
					}
				});
			}
		}

		private void EditBiRulesInfo(BIRulesDetailsInfo biRulesDetailsInfo)
		{
			BiRules biRules = null;
			BiRules factoryBiRules = null;
            // The work delegate fills both locals and the completion delegate reads them to build
            // the window.
            ASyncInvoke(
                () =>
                {
                    biRules = api.GetBIRulesContent(biRulesDetailsInfo.BiRulesId);
                    factoryBiRules = GetFactoryPolicyContent().BiRules;
                }, () =>
                {
                    IBiRulesWindow window = view.CreateEditBiRulesWindow(biRulesDetailsInfo, biRules, factoryBiRules, BiRulesWindowMode.Edit);
                    window.OnCommit += new EditBiRulesHandler(this, api, biRulesDetailsInfo).OnEditClick;
                    window.OnExportBiRules += ExportBiRules;
                    Snapin.ShowDialog(window);
                });
		}

		protected DesktopPolicy GetFactoryPolicyContent()
		{
			return api.GetFactoryPolicyContent();
		}


		private void CloneBiRules(BIRulesDetailsInfo biRulesDetailsInfo)
		{
			BiRules biRules = null;
			BiRules factoryBiRules = null;
            IList<BIRulesDetailsInfo> birs = new List<BIRulesDetailsInfo>();
			// Stripping any version suffix means cloning "Rules (v3)" searches for and versions
			// names based on "Rules".
			string originalName = GetOriginalName(biRulesDetailsInfo.Name);
			ASyncInvoke(() =>
				{
					// Takes the first page of rules whose names contain the base name, sorted by
					// name in descending order, as input for picking the next version number.
					birs = api.CreateBIRulesDetailsQuery().NextElements(new ConsolePageProperties
						{
							ApplicationFilter = FilterExpressions.And(new FilterDescription(ElementProperties.BI_RULES_NAME,
																				 QueryFilterOperator.Contains, originalName)),
							PageSize = MaxVisiblePageSize,
							Order = ElementsOrder.DESCENDING,
							PageIndex = 0,
							SortBy = ElementProperties.BI_RULES_NAME
						}).Elements;
					biRules = api.GetBIRulesContent(biRulesDetailsInfo.BiRulesId);
					factoryBiRules = GetFactoryPolicyContent().BiRules;

				}, () =>
				{
					// The clone opens in Add mode and commits through the add path, so it creates
					// a new rule rather than changing the source.
					var info = new BIRulesDetailsInfo { Name = GenerateName(originalName, birs) };
					IBiRulesWindow window = view.CreateEditBiRulesWindow(info, biRules, factoryBiRules, BiRulesWindowMode.Add);
					window.OnCommit += OnAddNewBiRulesCommit;
					window.OnExportBiRules += ExportBiRules;
					Snapin.ShowDialog(window);
				});
		}

		/// <summary>
		/// Picks one more than the highest version found in names like "base (vN)". For example,
		/// base "Rules" with "Rules (v2)" and "Rules (v5)" gives "Rules (v6)"; with no versioned
		/// matches, curVersion stays 0 and the result is "Rules (v2)".
		/// </summary>
		private static string GenerateName(string name, IEnumerable<BIRulesDetailsInfo> biRulesDetailsInfos)
		{
			int curVersion = 0;
			foreach (var birInfo in biRulesDetailsInfos)
			{
				string biRulesName = birInfo.Name;
				if (!(biRulesName.StartsWith(name) || biRulesName.Length >= name.Length + " (v0)".Length))
				{
					continue;
				}
				string versionStr = biRulesName.Substring(name.Length).Trim();
				if (string.IsNullOrEmpty(versionStr))
				{
					continue;
				}
				if (!StringUtils.StartsWithCaseSensitive(versionStr, "(v"))
				{
					continue;
				}
				if (!versionStr.EndsWith(")"))
				{
					continue;
				}
				//Basically means version is this format (vbla...)
				try
				{
					// Drops the leading "(v" and the trailing ")", so "(v5)" yields "5"; text that
					// does not parse is ignored by the empty catch.
					var number = int.Parse(versionStr.Substring(2, versionStr.Length - 3));
					if (number > curVersion)
					{
						curVersion = number;
					}
				}
				catch
				{
				}

			}
			return name + " (v" + (curVersion == 0 ? 2 : curVersion + 1) + ")";
		}

		/// <summary>
		/// Returns the name without a trailing "(vN)" suffix, or the name unchanged when the suffix
		/// is absent or malformed. For example, "Rules (v3)" finds "(v" at index 6, leaves "3)",
		/// parses 3 and returns "Rules", while "Rules (vx)" comes back unchanged.
		/// </summary>
		private static string GetOriginalName(string name)
		{
			int versionIdx = name.LastIndexOf("(v", StringComparison.CurrentCulture);
			// A marker at index 0 or 1 leaves too little base name, so the whole string is kept.
			if (versionIdx < 2)
			{
				return name;
			}
			string versionGeneratedStr = name.Substring(versionIdx + 2).Trim();
			// The remainder needs at least one digit plus ")".
			if (versionGeneratedStr.Length < 2) //at least one number + ")"
			{
				return name;
			}
			if (versionGeneratedStr[versionGeneratedStr.Length - 1] != ')')
			{
				return name;
			}
			string versionStr = versionGeneratedStr.Substring(0, versionGeneratedStr.Length - 1);
			try
			{
				int.Parse(versionStr);
			}
			catch
			{
				return name;
			}

			return name.Substring(0, versionIdx).Trim();
		}

		private void ShowBiRules(BIRulesDetailsInfo biRulesDetailsInfo)
		{
			BiRules biRules = null;
			BiRules factoryBiRules = null;
			ASyncInvoke(() =>
			{
				biRules = api.GetBIRulesContent(biRulesDetailsInfo.BiRulesId);
				factoryBiRules = GetFactoryPolicyContent().BiRules;
			}, () =>
			{
				IBiRulesWindow window = view.CreateEditBiRulesWindow(biRulesDetailsInfo, biRules, factoryBiRules, BiRulesWindowMode.Show);
				// Show mode opens the window for viewing and export only, so no commit handler is
				// attached.
				window.OnExportBiRules += ExportBiRules;
				Snapin.ShowDialog(window);
			});
		}

		private void TestBiRules(IList<BIRulesDetailsInfo> biRules)
		{
			// Expects at least one selected rule and passes only the first to the wizard.
			IBiRulesWizardPresenter presenter = ClientEnvironment.CreateBIRulesWizardPresenter(serverIP, snapin, api, biRules[0]);
			presenter.GoToView += view.GoToView;
			presenter.Show();
		}

		private void RemoveBiRules(IList<BIRulesDetailsInfo> biRulesDetailsInfos)
		{
			// Nothing is deleted unless the user confirms, and then all selected rules go to the
			// server in a single call.
			if (!view.ShowConfirmDeleteMessage())
			{
				return;
			}
			ASyncInvoke(() =>
			{
				api.RemoveBIRules(ToIds(biRulesDetailsInfos));
			}, RebuildView);
		}

		private static IList<BIRulesId> ToIds(ICollection<BIRulesDetailsInfo> biRulesDetailsInfos)
		{
			// Sized up front from the collection count, with ids added in the same order as the
			// selected items.
			var biRulesIds = new List<BIRulesId>(biRulesDetailsInfos.Count);
			foreach (var dpDetailsInfo in biRulesDetailsInfos)
			{
				biRulesIds.Add(dpDetailsInfo.BiRulesId);
			}

			return biRulesIds;
		}

		private void AddBiRules()
		{
			// A new rule set starts with every include, exclude and registry list as an empty
			// array, not null.
			var biRules = new BiRules
				{
					DoNotDownloadAsImageArea = new ImageArea { IncludeList = new RulesDirectory[0], ExcludeList = new RulesDirectory[0] },
					DoNotOverrideByImageArea = new ImageArea { IncludeList = new RulesDirectory[0], ExcludeList = new RulesDirectory[0] },
					SoftwareHive = new RegistryHive { KeyToDelete = new RegistryKeyPath[0], ValuesToDelete = new RegistryValuePath[0], KeyNotToOverride = new RegistryKeyPath[0], ValuesNotToOverride = new RegistryValuePath[0] },
					SystemHive = new RegistryHive { KeyToDelete = new RegistryKeyPath[0], ValuesToDelete = new RegistryValuePath[0], KeyNotToOverride = new RegistryKeyPath[0], ValuesNotToOverride = new RegistryValuePath[0] }
				};
			BiRules factoryBiRules = null;
			ASyncInvoke(() => factoryBiRules = GetFactoryPolicyContent().BiRules, () =>
			{
				// A blank info object is passed, so the name and description come entirely from
				// what the user types.
				IBiRulesWindow window = view.CreateEditBiRulesWindow(new BIRulesDetailsInfo(), biRules, factoryBiRules, BiRulesWindowMode.Add);
				window.OnCommit += OnAddNewBiRulesCommit;
				window.OnExportBiRules += ExportBiRules;
				Snapin.ShowDialog(window);
			});
		}

		private void OnAddNewBiRulesCommit(object sender)
		{
			var editBiRulesWindow = (IBiRulesWindow)sender;
			// Content, name and description are captured before the async call so the server
			// receives the values present at commit.
			BiRules policyContent = editBiRulesWindow.BiRulesUserContent;
			string name = editBiRulesWindow.BiRulesName;
			string description = editBiRulesWindow.BiRulesDescription;
			ASyncInvoke(
				() =>
					api.AddBIRules(policyContent, name, description),
				() =>
				{
					editBiRulesWindow.Close();
					RebuildView();
				}, e =>
				{
					if (e is FaultException<ManagementServerFaultCode>)
					{
						string err = AbstractPresenter.GetErrString(e);
						editBiRulesWindow.ErrorMessage = err ?? string.Empty;
					}
					else
					{
						throw e;
					}

				});
		}

		private void SetAsDefault(BIRulesDetailsInfo biRulesDetailsInfo)
		{
			// Marks the rule as the default, then rebuilds the list to show the new state.
			ASyncInvoke(() => api.SetAsDefaultBIRules(biRulesDetailsInfo.BiRulesId), RebuildView);
		}

		/// <summary>
		/// Static and shared by every window's export event. A cancelled dialog or an empty file
		/// name returns without writing, and any failure while saving is logged rather than thrown.
		/// </summary>
		private static void ExportBiRules(BiRules biRules)
		{
			try
			{
				var sfd = new SaveFileDialog { Filter = @"XML files(*.xml)|*.xml" };
				if (!sfd.ShowDialog().Equals(DialogResult.OK))
				{
					return;
				}
				var fileName = sfd.FileName;
				if (string.IsNullOrEmpty(fileName))
				{
					return;
				}
				using (TextWriter writer = new StreamWriter(fileName))
				{
					XmlUtils.XmlSerializeObject(biRules, writer);
					writer.Close();
				}
			}
			catch (Exception e)
			{
				logger.Error("Unable to save bi Rules", e);
			}
		}
	}
}
