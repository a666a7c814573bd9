/*
 * Drives the machine-name and domain-membership page of several wizards: revert, multi-CVD
 * migration, provisioning, and the flow started through InitNames. SetControl must come first,
 * since every other member reads or writes the control. Each Init method sets restoreOption and
 * the visible options. It then pairs api calls (container characteristics, AD groups, AD data,
 * config params) with a second delegate that fills the control, both passed to ASyncInvoke.
 * Validation runs whenever the control raises ValidateControlButtons or an Init step finishes, and
 * its result goes to ValidateMachineNamePage subscribers. GetDomainInfo and GetDomainInfoSummary
 * later read the final control state.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

#endregion

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Provides an implementation for a presenter of a machine name dialog.
    /// </summary>
    public class MachineNamePresenter : AbstractPresenter, IMachineNamePresenter
    {
        /// <summary>
        /// Both keys are passed to ContainerCharacteristics.ExtractCharacteristics. The membership
        /// value goes through bool.Parse, so it must be text that bool.Parse accepts
        /// ("True"/"False", any case), or a FormatException follows.
        /// </summary>
        private const string DomainMembership = "win32_ComputerSystem.PartOfDomain";
        private const string DomainName = "win32_ComputerSystem.Domain";

        private readonly IManagementApi api;
        private IMachineNameControl control;
        private readonly Scrambler scrambler;

        /// <summary>
        /// cvd and device remember the last target, so that repeated Init calls for the same target
        /// skip reloading and keep the user's edits.
        /// </summary>
        private ManagementCvdInfo cvd;
        private ContainerInfo device;

        private RestoreOption restoreOption;
        /// <summary>
        /// Backing delegate for the ValidateMachineNamePage event; null when nobody subscribes.
        /// </summary>
        private Action<bool> validateControl;

        private bool showNameInSummary = true;
        /// <summary>
        /// Used only by InitNamesForProvisioning: true means the multi-device lists still have to
        /// be loaded.
        /// </summary>
        private bool loadData = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="MachineNamePresenter"/> class with
        /// a specified <see cref="snapin"/>, a specified management <see cref="api"/>
        /// and a specified <see cref="serverIp"/>.
        /// </summary>
        /// <param name="snapin">The snapin to which the name dialog belongs to.</param>
        /// <param name="api">The management api object.</param>
        /// <param name="serverIp">The IP address of the machine to which the api is connected.</param>
        public MachineNamePresenter(IManagementSnapin snapin, IManagementApi api, string serverIp)
            : base(serverIp, snapin)
        {
            this.api = api;
            scrambler = new Scrambler();
            // With WithNaming, AreCredentialsNeeded falls through to !KeepName until an Init
            // method picks another option.
            restoreOption = RestoreOption.WithNaming;
        }

        /// <summary>
        /// Sets the name control.
        /// </summary>
        /// <param name="nameControl">The name control.</param>
        public void SetControl(IMachineNameControl nameControl)
        {
            control = nameControl;
            // Removed again in Close.
            nameControl.ValidateControlButtons += ValidateControlButtons;
        }

        /// <summary>
        /// Validation runs only when there are subscribers, and its boolean result is handed to
        /// each of them.
        /// </summary>
        private void ValidateControlButtons()
        {
            if (validateControl != null)
            {
                validateControl(ValidateControl());
            }
        }

        /// <summary>
        /// Occurs when the machine name page needs to be validated.
        /// </summary>
        public event Action<bool> ValidateMachineNamePage
        {
            add { validateControl += value; }
            remove { validateControl -= value; }
        }

        /// <summary>
        /// Validation also changes the UI: it clears the error message and recomputes
        /// DomainGroupEnabled, and GetDomainInfoSummary later reads that value. The new name is
        /// checked only when SetName is chosen, and the domain fields only when the group is
        /// enabled.
        /// </summary>
        private bool ValidateControl()
        {
            control.ShowErrorMessage = false;
            control.DomainGroupEnabled = AreCredentialsNeeded();

            if (control.SetName && !ValidateControlNewName())
            {
                return false;
            }

            if (!control.DomainGroupEnabled)
            {
                return true;
            }

            return ValidateDomainGroupControl();
        }

        /// <summary>
        /// A domain member needs a domain, a user and a password, all non-empty; a workgroup member
        /// needs only a workgroup name. Unlike the name check, this path never shows the error
        /// message.
        /// </summary>
        private bool ValidateDomainGroupControl()
        {
            if (control.DomainMember)
            {
                if (string.IsNullOrEmpty(control.Domain))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(control.User))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(control.Password))
                {
                    return false;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(control.Workgroup))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty name fails silently, while a name with forbidden characters also turns on the
        /// error message.
        /// </summary>
        private bool ValidateControlNewName()
        {
            if (string.IsNullOrEmpty(control.NewName))
            {
                return false;
            }

            if (ContainsInvalidChars(control.NewName))
            {
                control.ShowErrorMessage = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// With WithDomainInfoAndMachineName credentials are always needed; with WithDomainInfo,
        /// only when the device name is not used; with any other option, only when the name is not
        /// kept. Example: WithNaming with KeepName true gives false, so the domain group is
        /// disabled and GetDomainInfo returns null.
        /// </summary>
        private bool AreCredentialsNeeded()
        {
            if (restoreOption == RestoreOption.WithDomainInfoAndMachineName)
            {
                return true;
            }

            if (restoreOption == RestoreOption.WithDomainInfo)
            {
                return !control.UseDeviceName;
            }

            return !control.KeepName;
        }

        private bool ContainsInvalidChars(string name)
        {
            // Matches any one of + = ; , > < \ / : * " ? | or any whitespace character. For
            // example, "PC 01" is rejected for its space, while "PC-01" passes. The Regex is built
            // anew on each call.
            var regex = new Regex ("[+=;,\\>\\<\\\\/:*\"?|\\s]");
            return regex.IsMatch(name);
        }

        /// <summary>
        /// Nothing is fetched when deviceId is null, and the completion step does nothing while
        /// adData is null, so a null id leaves the control unchanged and skips the follow-up
        /// validation.
        /// </summary>
        private void InitNamesForSingleDevice(ContainerId deviceId)
        {
            ContainerCharacteristics characteristics = null;
            IList<AdGroupInfo> adGroups = null;
            AdData adData = null;
            ASyncInvoke(() =>
            {
                if (deviceId != null)
                {
                    characteristics = api.GetContainerCharacteristics(deviceId);
                    adGroups = api.ListAdGroups(deviceId);
                    adData = api.ListAdData();
                }
                return;
            },
                      () =>
                          {
                              if (adData != null)
                              {
                                  bool domainMember = bool.Parse(
                                      ContainerCharacteristics.ExtractCharacteristics(characteristics, DomainMembership));
                                  string domain = ContainerCharacteristics.ExtractCharacteristics(characteristics,
                                                                                                  DomainName);
                                  // Only the first AD group's FullOU is used; with no groups
                                  // ouname is null, and the control's current OU is kept.
                                  string ouname = (adGroups != null && adGroups.Count > 0)
                                                      ? adGroups[0].FullOU
                                                      : null;
                                  PopulateDomainAndOuDetails(domainMember, domain, adData.Domains, ouname,
                                                             ToList(adData.OrganizationalUnits));
                                  ValidateControlButtons();
                              }
                              return;
                          });
        }

        /// <summary>
        /// Inits the names for a revert wizard.
        /// </summary>
        /// <param name="cvdInfo">The cvd to use the names for.</param>
        /// <param name="selectedSnapshot">The selected snapshot.</param>
        public void InitNamesForRevert(ManagementCvdInfo cvdInfo, ExtendedArchiveInfo selectedSnapshot)
        {
            showNameInSummary = true;
            control.ShowNamingOptions = true;
            // Keeping the name means taking the snapshot's machine name, while the device name is
            // the current CVD name; GetNewName chooses between them.
            control.CvdName = selectedSnapshot.MachineName;
            control.KeepCvdDescription = ManagementStrings.KeepSnapshotName();
            control.DeviceName = cvdInfo.Name;
            control.UseDeviceDescription = ManagementStrings.UseCurrentCVDName();
            control.Explanation = ManagementStrings.DomainMembershipExplanationRevert();
            control.KeepName = true;
            // The default join account is loaded only when no user is set yet, so credentials
            // typed earlier survive a return to this page.
            if (string.IsNullOrEmpty(control.User))
            {
                SetJoinDomainAccountDefault();
            }
            cvd = cvdInfo;
            // Credentials are then always required, because AreCredentialsNeeded returns true for
            // this option.
            restoreOption = RestoreOption.WithDomainInfoAndMachineName;
            InitNamesForSingleDevice(cvd.ContainerId);
            // Validates at once with the current control values; the completion step of
            // InitNamesForSingleDevice validates again once AD data arrives.
            ValidateControlButtons();
        }

        /// <summary>
        /// Inits the names for a multiple cvd migration wizard.
        /// </summary>
        /// <param name="cvdInfos">The control virtual disks that are the target of the migration wizard.</param>
        public void InitNamesForMultiCvd(IEnumerable<ManagementCvdInfo> cvdInfos)
        {
            showNameInSummary = false;
            control.ShowNamingOptions = false;
            control.Explanation = ManagementStrings.DomainMembershipExplanationMigration();
            control.KeepName = true;
            restoreOption = RestoreOption.WithDomainInfo;
            if (string.IsNullOrEmpty(control.User))
            {
                SetJoinDomainAccountDefault();
            }
            // When a domain or OU is already filled in, nothing is reloaded, which keeps the
            // user's earlier choices when the page is shown again.
            if (!string.IsNullOrEmpty(control.Domain) || !string.IsNullOrEmpty(control.Ou))
            {
                ValidateControlButtons();
                return;
            }
            // Only one CVD that is not a collection adapter gets its own device's AD details;
            // otherwise just the domain and OU lists are loaded, with nothing preselected.
            if (cvdInfos.Count() == 1 && !ContainsCollection(cvdInfos))
            {
                cvd = cvdInfos.First();
                InitNamesForSingleDevice(cvd.ContainerId);
            }
            else
            {
                PopulateDomainAndOuLists();
            }
        }

        private bool ContainsCollection(IEnumerable<ManagementCvdInfo> cvdInfos)
        {
            return cvdInfos.OfType<CollectionInfoToManagementCvdInfoAdapter>().Any();
        }

        /// <summary>
        /// Inits the names for a provisioning task wizard.
        /// </summary>
        /// <param name="deviceInfos">The devices that are the target of the provisioning task.</param>
        public void InitNamesForProvisioning(IList<ContainerInfo> deviceInfos)
        {
            control.ShowNamingOptions = true;
            control.Explanation = ManagementStrings.DomainMembershipExplanation();
            if (string.IsNullOrEmpty(control.User))
            {
                SetJoinDomainAccountDefault();
            }
            if (deviceInfos.Count() == 1)
            {
                // The single device is reloaded only when it differs from the one last shown. The
                // naming options then default to SetName, with the device's machine name shown as
                // the device name.
                if ((device == null) || (device != deviceInfos.First()))
                {
                    device = deviceInfos.First();
                    InitNamesForSingleDevice(device.ContainerId);
                    control.SetProvisioningMultiplicity(true);
                    control.SetName = true;
                    control.DeviceName = device.MachineName;
                    // Re-arms the multi-device branch, so switching back to several devices
                    // reloads the lists.
                    loadData = true;
                }
            }
            else if (loadData)
            {
                PopulateDomainAndOuLists();
                control.SetProvisioningMultiplicity(false);
                control.KeepName = true;
                control.UseDeviceName = true;
                device = null;
                control.DeviceName = string.Empty;
                loadData = false;
            }
            ValidateControlButtons();
        }

        private void PopulateDomainAndOuLists()
        {
            AdData adData = null;
            ASyncInvoke(() =>
            {
                adData = api.ListAdData();
                return;
            },
                      () =>
                          {
                              // With no device, the lists are shown with member mode on and no
                              // initial domain or OU.
                              PopulateDomainAndOuDetails(true, null, adData.Domains, null,
                                                         ToList(adData.OrganizationalUnits));
                              ValidateControlButtons();
                              return;
                          });
        }

        /// <summary>
        /// Inits the names.
        /// </summary>
        /// <param name="cvdInfo">The managementCvdInfo to init the names for.</param>
        /// <param name="name">The name.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="option">The option.</param>
        public void InitNames(ManagementCvdInfo cvdInfo, string name, RebaseWizardMode mode, RestoreOption option)
        {
            control.ShowNamingOptions = true;
            control.Explanation = ManagementStrings.DomainMembershipExplanation();

            // For the same PvdId, device name and option, the earlier state is kept and only
            // revalidated, so user edits are not overwritten.
            if ((cvd != null) && (name != null) &&
                cvd.PvdId.Equals(cvdInfo.PvdId)
                && name.Equals(control.DeviceName)
                && option.Equals(restoreOption))
            {
                ValidateControlButtons();
                return;
            }

            cvd = cvdInfo;
            restoreOption = option;
            // Unlike the other Init methods, this one loads the default join account even when a
            // user is already set; non-empty configured values replace it.
            SetJoinDomainAccountDefault();
            ContainerId deviceId = cvdInfo.ContainerId;
            ContainerCharacteristics characteristics = null;
            IList<AdGroupInfo> adGroups = null;
            AdData adData = null;
            ASyncInvoke(() =>
                      {
                          // With no container id, characteristics stay null, so the device is
                          // treated as a non-member with no domain, but the AD lists are still
                          // fetched.
                          if (deviceId != null)
                          {
                              characteristics = api.GetContainerCharacteristics(deviceId);
                              adGroups = api.ListAdGroups(deviceId);
                          }
                          adData = api.ListAdData();
                          return;
                      },
                      () =>
                          {
                              bool domainMember = IsDomainMember(characteristics);
                              string domain = GetDomainName(characteristics);
                              string ouname = (adGroups != null && adGroups.Count > 0)
                                                  ? adGroups[0].FullOU
                                                  : null;
                              InitControl(cvdInfo, name, mode, domainMember, domain, adData.Domains, ouname,
                                          ToList(adData.OrganizationalUnits));
                              ValidateControlButtons();
                              return;
                          });
        }

        /// <summary>
        /// A missing characteristics object means "not a domain member"; otherwise the text goes
        /// through bool.Parse.
        /// </summary>
        private static bool IsDomainMember(ContainerCharacteristics characteristics)
        {
            if (characteristics == null)
            {
                return false;
            }
            return bool.Parse(ContainerCharacteristics.ExtractCharacteristics(characteristics, DomainMembership));
        }

        private static string GetDomainName(ContainerCharacteristics characteristics)
        {
            if (characteristics == null)
            {
                return null;
            }
            return ContainerCharacteristics.ExtractCharacteristics(characteristics,
                                                                   DomainName);
        }

        /// <summary>
        /// A null array becomes an empty one; otherwise each pair's FullName is copied in order.
        /// </summary>
        private static string[] ToList(NamePair[] pairs)
        {
            if (pairs == null)
            {
                return new string[0];
            }
            var result = new string[pairs.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = pairs[i].FullName;
            }
            return result;
        }

        private void SetJoinDomainAccountDefault()
        {
            // Fetches config params, then hands them to the overload below, which applies them to
            // the control.
            ASyncInvoke<Dictionary<string, string>>(() =>
                       api.GetConfigParams(),
                       SetJoinDomainAccountDefault);
        }
        
        /// <summary>
        /// TryGetValue sets the out value to null for a missing key. The password is read only when
        /// a user value exists, each found value is passed through Descramble, and only non-empty
        /// results replace what the control holds. Example: a user value with no password value
        /// sets the user and leaves the password field as it was.
        /// </summary>
        private void SetJoinDomainAccountDefault(IDictionary<string, string> configParams)
        {
            string user;
            configParams.TryGetValue("jdau", out user);

            string password = string.Empty;

            if (!string.IsNullOrEmpty(user))
            {
                user = scrambler.Descramble(user);

                configParams.TryGetValue("jdap", out password);
                if (!string.IsNullOrEmpty(password))
                {
                    password = scrambler.Descramble(password);
                }
            }

            if (!string.IsNullOrEmpty(user))
            {
                control.User = user;
            }
            if (!string.IsNullOrEmpty(password))
            {
                control.Password = password;
            }
        }

        private void InitControl(ManagementCvdInfo cvdInfo, string name, RebaseWizardMode mode, bool domainMember, string domainName,
                                 string[] domainList, string ouName, string[] ouList)
        {
            control.CvdName = cvdInfo.Name;
            control.DeviceName = name;

            PopulateDomainAndOuDetails(domainMember, domainName, domainList, ouName, ouList);

            // HW mode keeps the existing name; any other mode selects SetName, which makes
            // validation require a valid NewName.
            if (mode.Equals(RebaseWizardMode.HW))
            {
                control.KeepName = true;
            }
            else
            {
                control.SetName = true;
            }
        }

        private void PopulateDomainAndOuDetails(bool domainMember, string domainName, string[] domainList, string ouName, string[] ouList)
        {
            // InitialDomain is set only for domain members. The same extracted name fills the
            // Domain field for members and the Workgroup field for non-members.
            control.InitialDomain = domainMember ? domainName : string.Empty;
            control.DomainOptions = domainList;
            control.OuOptions = ouList;
            control.DomainMember = domainMember;

            if (!string.IsNullOrEmpty(domainName))
            {
                if (domainMember)
                {
                    control.Domain = domainName;
                }
                else
                {
                    control.Workgroup = domainName;
                }
            }
            // An empty or null OU leaves the control's current OU untouched.
            if (!string.IsNullOrEmpty(ouName))
            {
                control.Ou = ouName;
            }
        }


        /// <summary>
        /// Called when presenter is closed.
        /// </summary>
        public override void Close()
        {
            base.Close();
            // After this the control's ValidateControlButtons event no longer triggers validation
            // here.
            control.ValidateControlButtons -= ValidateControlButtons;
        }

        /// <summary>
        /// Gets the <see cref="DomainInfo"/> from the provided user details.
        /// </summary>
        /// <returns>The <see cref="DomainInfo"/> for the current provisioning task.</returns>
        public DomainInfo GetDomainInfo()
        {
            // Returns null when no domain data is needed. Member credentials are scrambled with
            // the same Scrambler that descrambles the defaults; a workgroup member gets the
            // workgroup in DomainName and empty OU, user and password.
            if (!AreCredentialsNeeded())
            {
                return null;
            }

            var info = new DomainInfo
                           {
                               MachineName = GetNewName(),
                               DomainMember = control.DomainMember
                           };

            if (info.DomainMember)
            {
                info.DomainName = control.Domain;
                info.OU = control.Ou;
                info.User = scrambler.Scramble(control.User);
                info.Password = scrambler.Scramble(control.Password);
            }
            else
            {
                info.DomainName = control.Workgroup;
                info.OU = string.Empty;
                info.User = string.Empty;
                info.Password = string.Empty;
            }

            return info;
        }

        /// <summary>
        /// Priority is KeepName, then UseDeviceName, then the typed NewName.
        /// </summary>
        private string GetNewName()
        {
            if (control.KeepName)
            {
                return control.CvdName;
            }
            else if (control.UseDeviceName)
            {
                return control.DeviceName;
            }
            return control.NewName;
        }

        /// <summary>
        /// Gets the summary of the domain selection.
        /// </summary>
        /// <returns>A summary of the domain selection.</returns>
        public string GetDomainInfoSummary()
        {
            // The name line appears only when showNameInSummary is set. The domain part relies on
            // DomainGroupEnabled as last set by ValidateControl, so validation must have run for
            // it to match the current options.
            var sb = new StringBuilder();
            if (showNameInSummary)
            {
                if (control.KeepName)
                {
                    sb.AppendLine(control.KeepCvdDescription + ": " + control.CvdName);
                }
                else if (control.UseDeviceName)
                {
                    sb.AppendLine(control.UseDeviceDescription + ": " + control.DeviceName);
                }
                else
                {
                    sb.AppendLine(ManagementStrings.SetName() + control.NewName);
                }
            }

            if (control.DomainGroupEnabled)
            {
                if (control.DomainMember)
                {
                    sb.AppendLine(ManagementStrings.Domain() + ": " + control.Domain);
                    // The OU line is left out when no OU is chosen.
                    if (!string.IsNullOrEmpty(control.Ou))
                    {
                        sb.AppendLine(ManagementStrings.Ou() + ": " + control.Ou);
                    }
                }
                else
                {
                    sb.AppendLine(ManagementStrings.Workgroup() + ": " + control.Workgroup);
                }
            }
            return sb.ToString();
        }
    }
}
