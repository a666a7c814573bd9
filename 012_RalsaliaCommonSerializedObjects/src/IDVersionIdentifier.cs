/*
 * Pairs a read-only int named Guid with a settable ImageVersion and ID.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public interface IDVersionIdentifier
    {
        int Guid { get; }
        ImageVersion Version { get; set; }
        int ID { get; set; }
    }
}
