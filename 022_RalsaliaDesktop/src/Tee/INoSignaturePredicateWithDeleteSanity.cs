/*
 * Single bool test applied to one ManifestNode at a time.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Tee
{
    public interface INoSignaturePredicateWithDeleteSanity
    {
        bool NoSignatureWithDeleteSanity(ManifestNode node);
    }
}
