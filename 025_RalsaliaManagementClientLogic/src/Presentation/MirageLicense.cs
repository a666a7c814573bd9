/*
 * Runs the license dialog, in which the user either types a serial key or picks a license file.
 * The dialog's inner MirageLicensePresenter sends that key or file to the server, which describes
 * the license, and then fills in the edition, capacity and expiry. It records which kind of key
 * was used, the key or file bytes, and whether the server accepted them. On commit, the standalone
 * presenter reads that recorded state and, only if it was accepted, sends the serial or the file
 * bytes to the server as the new license, then closes the window. Server faults become an error
 * message, and Close unhooks the events in both presenters.
 */
using Management.ClientCommon;
using System;
using System.IO;
using System.ServiceModel;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Exceptions;
using Ralsalia.Management.Common;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class MirageLicenseStandlonePresenter : AbstractPresenter, IMirageLicenseStandlonePresenter
    {
        private readonly IManagementApi api;
        private readonly IMirageLicenseStandaloneWindow window;
        private readonly IMirageLicensePresenter licensePresenter;

        /// <summary>
        /// The inner presenter is built on the same window's license control, so both presenters
        /// react to one dialog.
        /// </summary>
        public MirageLicenseStandlonePresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, IMirageLicenseStandaloneWindow window)
            :base(serverIp, snapin)
        {
            this.api = api;
            this.window = window;
            this.window.OnHyperlinkClick += OnHyperlinkClick;
            this.window.OnCommit += OnLicenseCommit;
            this.licensePresenter = new MirageLicensePresenter(serverIp, snapin, api, window.LicenseControl);
        }

        /// <summary>
        /// Nothing is sent unless the inner presenter holds a license the server has already
        /// described. The window closes only after the update call completes, and a server fault
        /// keeps it open with the error text shown.
        /// </summary>
        private void OnLicenseCommit(object sender)
        {
            var activeWindow = (IMirageLicenseStandaloneWindow) sender;
            ASyncInvoke(() =>
            {
                if (licensePresenter.LicenseUpdated)
                {
                    if (licensePresenter.UseLicenseKey)
                    {
                        // UseLicenseKey says which input the user touched last, so only one of the
                        // serial or the file bytes is sent.
                        api.UpdateLicenseSerial(licensePresenter.LicenseKey);
                    }
                    else
                    {
                        api.UpdateLicense(licensePresenter.LicenseData);
                    }
                }
            }, () =>
            {
                activeWindow.Close();
            }, e => {
                var exception = e as FaultException<ManagementServerFaultCode>;
                if (exception != null)
                {
                    var errString = GetErrString(e);
                    // A null error string is shown as empty text.
                    window.ErrorMessage = errString ?? String.Empty;
                }
                else
                {
                    throw e;
                }
            });
        }

        /// <summary>
        /// Opening the link is done asynchronously, and the empty error handler drops any failure
        /// to open it.
        /// </summary>
        private void OnHyperlinkClick(object sender)
        {
            var panel = (IMirageLicenseStandaloneWindow) sender;
            var uri = panel.HyperlinkUrl;

            ASyncInvoke(() =>
            {
                ClientEnvironment.GetFileServices().OpenUri(uri);
            }, () => { }, e => { });
        }

        public IMirageLicensePresenter LicensePresenter
        {
            get { return licensePresenter; }
        }

        public void Show()
        {
            Snapin.ShowDialog(window);
        }

        /// <summary>
        /// The window's events are unhooked first, then the inner presenter is closed, then the
        /// base.
        /// </summary>
        public override void Close()
        {
            window.OnHyperlinkClick -= OnHyperlinkClick;
            window.OnCommit -= OnLicenseCommit;
            licensePresenter.Close();
            base.Close();
        }
    }

    /// <summary>
    /// Holds the license the user is entering and shows the server's description of it on the
    /// control; Close must be called to detach from the control's events.
    /// </summary>
    public class MirageLicensePresenter : AbstractPresenter, IMirageLicensePresenter
    {
        public event Action<object> OnValuesChanged;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MirageLicensePresenter));
        private readonly IManagementApi api;
        private readonly IMirageLicenseControl licenseControl;

        private bool useLicenseKey;
        private byte[] licenseData;
        private string licenseKey;
        /// <summary>
        /// Set only after the server has described the current file or serial; a partly typed
        /// serial clears it.
        /// </summary>
        private bool licenseUpdated;

        public MirageLicensePresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, IMirageLicenseControl licenseControl)
            : base(serverIp, snapin)
        {
            this.api = api;
            this.licenseControl = licenseControl;
            licenseControl.SetLicenseButtonPressed += AddLicense;
            licenseControl.SerialKeyChanged += OnSerialKeyChanged;
        }

        public bool LicenseUpdated { get { return licenseUpdated; }}

        public bool UseLicenseKey {get { return useLicenseKey; }}
        public string LicenseKey { get { return licenseKey; } }
        public byte[] LicenseData { get { return licenseData; } }

        /// <summary>
        /// A null info leaves the control unchanged.
        /// </summary>
        public void SetLicenseInfo( LicenseInfo licenseInfo)
        {
            if (licenseInfo == null)
            {
                return;
            }

            licenseControl.LicenseEdition = licenseInfo.Edition;
            licenseControl.CvdCapacity = ManagementStrings.LicenseCapacity(licenseInfo.CvdCount);
            licenseControl.ExpirationDate = GetLicenseString(licenseInfo.Expiration);

            switch (licenseInfo.KeyType)
            {
                case LicenseKeyType.VliSerial:
                    licenseControl.UseSerialKey = true;
                    // The serial is marked valid before its text is set, so the control shows it
                    // as an accepted key.
                    licenseControl.MarkSerialValid();
                    licenseControl.SerialKey = licenseInfo.Serial;
                    break;

                case LicenseKeyType.RalsaliaLicense:
                    licenseControl.UseSerialKey = false;
                    break;

                // Any key type other than VliSerial or RalsaliaLicense, including the placeholder -1 used
                // while typing, shows the serial box as partial.
                default:
                    licenseControl.UseSerialKey = true;
                    licenseControl.MarkSerialPartial();
                    break;
            }
        }

        /// <summary>
        /// The sentinel values are checked first: MinValue gives the missing-license text and
        /// MaxValue the perpetual text. Any other date is compared with DateTime.UtcNow, and a date
        /// at or before now counts as expired.
        /// </summary>
        private static string GetLicenseString(DateTime expiration)
        {
            if (expiration == DateTime.MinValue)
            {
                return ManagementStrings.MissingLicense();
            }
            if (expiration == DateTime.MaxValue)
            {
                return ManagementStrings.PerpetualLicense();
            }
            return (expiration <= DateTime.UtcNow) ? ManagementStrings.Expired(expiration) : ManagementStrings.Expires(expiration);
        }

        private void AddLicense()
        {
            // Cleared before the dialog opens, so picking a file, and even cancelling the dialog,
            // switches commit away from the serial key.
            useLicenseKey = false;
            IOpenFileDialog d = ClientEnvironment.FormFactory.CreateOpenFileDialog();
            if (!d.ShowDialog().Equals(DialogResult.OK))
            {
                return;
            }

            LicenseInfo licenseInfo = null;
            // A null result means the read failed and its message was already shown, so nothing is
            // sent to the server.
            licenseData = ReadData(d);
            if (licenseData == null)
            {
                return;
            }

            ASyncInvoke(
                () => {
                    // The completion delegate reads licenseInfo, which this delegate assigns from
                    // the server's reply.
                    licenseInfo = api.GetLicenseContent(licenseData);
                },
                () =>
                {
                    licenseUpdated = true;
                    SetLicenseInfo(licenseInfo);
                    NotifyValueChanges();
                },
                e =>
                {
                    var exception = e as FaultException<ManagementServerFaultCode>;
                    if (exception != null)
                    {
                        // Server faults are shown in a message box, and other exceptions are
                        // rethrown.
                        MessageBox.Show(GetErrString(e), ManagementStrings.ErrorOccurred(), MessageBoxButton.OK,
                                        MessageBoxImage.Hand);
                    }
                    else
                    {
                        throw e;
                    }
                });
        }

        private void NotifyValueChanges()
        {
            if (OnValuesChanged != null)
            {
                OnValuesChanged(this);
            }
        }

        /// <summary>
        /// Ignored while the control is in file mode. Each change records the typed key and marks
        /// it as the key to send.
        /// </summary>
        private void OnSerialKeyChanged(string key, bool completed)
        {
            if (!licenseControl.UseSerialKey)
            {
                return;
            }

            useLicenseKey = true;
            licenseKey = key;

            if (!completed)
            {
                licenseControl.MarkSerialPartial();
                licenseUpdated = false;
                // The placeholder has a MinValue expiry, which shows the missing-license text, a
                // count of 0, and key type -1, which hits SetLicenseInfo's default branch and
                // marks the serial partial again.
                SetLicenseInfo(new LicenseInfo(DateTime.MinValue, 0, (LicenseType)(-1), string.Empty, (LicenseKeyType)(-1), null));
                NotifyValueChanges();
                return;
            }

            LicenseInfo licenseInfo = null;
            
            ASyncInvoke(
                () =>
                {
                    licenseInfo = api.GetLicenseSerialContent(licenseKey);
                },
                () =>
                {
                    licenseUpdated = true;
                    SetLicenseInfo(licenseInfo);
                    NotifyValueChanges();
                },
                e =>
                {
                    var exception = e as FaultException<ManagementServerFaultCode>;
                    if (exception != null)
                    {
                        // A server fault only marks the serial invalid, and licenseUpdated keeps
                        // its earlier value.
                        licenseControl.MarkSerialInvalid();
                    }
                    else
                    {
                        throw e;
                    }
                });
        }

        private static byte[] ReadData(IOpenFileDialog fileDialog)
        {
            try
            {
                var stream = fileDialog.OpenFile();
                // The buffer is sized to the stream's whole length, cast to int, and filled with a
                // single Read.
                var buffer = ArrayAllocator<byte>.Allocate((int)stream.Length);
                stream.Read(buffer, 0, (int)stream.Length);
                stream.Close();
                return buffer;
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown. Any other failure is shown to the user, logged at
                // info level, and returns null.
                ExceptionUtils.ReThrowExceptionIfFatal(e);
                MessageBox.Show(ManagementStrings.CouldNotReadFromFileSeeLogForErrors(),
                                ManagementStrings.MissingLicense(), MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                logger.Info("Could not read license file", e);
                return null;
            }
        }

        public override void Close()
        {
            licenseControl.SerialKeyChanged -= OnSerialKeyChanged;
            licenseControl.SetLicenseButtonPressed -= AddLicense;
            base.Close();
        }
    }
}
