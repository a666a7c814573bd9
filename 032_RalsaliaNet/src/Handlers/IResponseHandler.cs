/*
 * Base handler interface with a single completion call that carries a ServerError.
 */
using Ralsalia.Common;

namespace Ralsalia.Net.Handlers
{
    public interface IResponseHandler
    {
        void OnComplete(ServerError status);
    }
}
