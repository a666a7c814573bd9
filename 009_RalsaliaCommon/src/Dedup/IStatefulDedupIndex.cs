/*
 * Dedup index that adds TearDown for releasing its state.
 */
namespace Ralsalia.Common.Dedup
{
    public interface IStatefulDedupIndex : IDedupIndex
    {
        void TearDown();
    }
}
