/*
 * License entry view. SerialKeyChanged reports a key string and a flag, and the key can be marked
 * as valid, invalid or partial.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface IMirageLicenseControl
    {
        event Action<string, bool> SerialKeyChanged;
        event Action SetLicenseButtonPressed;
        bool UseSerialKey { get; set; }
        string LicenseEdition { set; }
        string CvdCapacity { set; }
        string ExpirationDate { set; }
        string SerialKey { get; set; }
        void MarkSerialValid();
        void MarkSerialInvalid();
        void MarkSerialPartial();
    }
}
