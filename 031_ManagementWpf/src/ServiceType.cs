namespace Management.Wpf
{
    /// <summary>
    /// The Windows service types of a machine inventory's service and driver entries.
    /// </summary>
    public enum ServiceType
    {
        KernelDriver = 0x1,
        FileSystemDriver = 0x2,
        Adapter = 0x4,
        RecognizerDriver = 0x8,
        Win32OwnProcess = 0x10,
        Win32ShareProcess = 0x20,
        Win32OwnProcessInteractive = 0x110,
        Win32ShareProcessInteractive = 0x120
    }
}
