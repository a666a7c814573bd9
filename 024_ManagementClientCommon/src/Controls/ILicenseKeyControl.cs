/*
 * License key editor. Keys are set and read back as lists, and SetMode switches between read-only
 * and save-button layouts. Save, close and text-change events report user actions.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Controls
{
    public interface ILicenseKeyControl
    {
        void SetLicenseKeys(IList<LicenseKey> objects);

        IList<LicenseKey> GetAllLicenseKeys();

        void SetMode(bool isReadOnly, bool isWithSaveButtonAndTitle);

        event Action SaveClicked;
        event Action CloseClicked;
        event Action KeyTextChanged;

        void ShowWarning(bool show, string text);

        void CloseWindow();
    }
}
