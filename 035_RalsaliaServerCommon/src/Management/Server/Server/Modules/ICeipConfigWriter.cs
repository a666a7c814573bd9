/*
 * Contract that writes a startup flag or a vertical and region, reports success, and reads the
 * last two back through out parameters.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ICeipConfigWriter
    {
        bool WriteStartupConfigure(bool startup);
        bool WriteConfigure(string vertical, string region);
        void ReadConfigure(out string vertical, out string region);
    }
}
