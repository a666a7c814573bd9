/*
 * Declares an empty public class with no members and no behaviour.
 */
namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    public class DifffilesAnalayzer
    {
    }
}
