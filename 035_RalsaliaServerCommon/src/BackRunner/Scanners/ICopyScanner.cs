namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// A scanner that copies the files it goes over, as the driver importer is given it.
    /// </summary>
    public interface ICopyScanner
    {
    }
}
