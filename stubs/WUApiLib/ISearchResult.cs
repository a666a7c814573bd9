// Stand-in for WUApiLib.ISearchResult, IUpdateCollection and OperationResultCode (see UpdateSession).
using System.Collections;

namespace WUApiLib
{
    public interface ISearchResult
    {
        OperationResultCode ResultCode { get; }
        IUpdateCollection Updates { get; }
    }

    public interface IUpdateCollection : IEnumerable
    {
        int Count { get; }
    }

    public enum OperationResultCode
    {
        orcSucceeded = 2
    }
}
