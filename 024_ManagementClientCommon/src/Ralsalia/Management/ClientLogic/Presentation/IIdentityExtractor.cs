/*
 * Contract that maps an element of type T to its identity value of type TS.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
    public interface IIdentityExtractor<T, TS>
    {
        TS ExtractIdentity(T element);
    }
}
