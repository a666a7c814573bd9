namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using System;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// What an exported volume keeps of one of its layers (NonSis\ExportedLayers), so the volume
    /// import can add the layer to another system: the layer's information, with the fields
    /// BiInfo leaves out and the layer's upgrade codes.
    /// </summary>
    [Serializable]
    public class ExtendedBaseImageInfo : BiInfo
    {
        public LayerType LayerType { get; set; }

        public DateTime CaptureDate { get; set; }

        public string MachineName { get; set; }

        public string BiDriveLetters { get; set; }

        public string OsLicenseType { get; set; }

        public bool Laptop { get; set; }

        public string SecurityProducts { get; set; }

        public string[] UpgradeCodes { get; set; }
    }
}
