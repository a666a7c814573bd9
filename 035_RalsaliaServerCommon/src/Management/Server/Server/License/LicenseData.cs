namespace Ralsalia.Server.Common.Management.Server.Server.License
{
    /// <summary>
    /// A license as an administrator hands it in: the content of a license file or a serial.
    /// </summary>
    public class LicenseData
    {
        public LicenseData(byte[] payload)
        {
            Payload = payload;
        }

        public LicenseData(string serial)
        {
            Serial = serial;
        }

        public byte[] Payload { get; private set; }

        public string Serial { get; private set; }
    }
}
