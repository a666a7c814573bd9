/*
 * Declares Block and two Unblock forms, one of them scoped by a software hive key name.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IInstallBlock
    {
        void Block();
        void Unblock();
        void Unblock(string softwareHiveKeyName);
    }
}
