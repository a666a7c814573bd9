/*
 * Sieve tests on manifest nodes, offering both the in-sieve and the not-in-sieve form.
 */
using System;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.DesktopUtils
{
    public interface ISievePredicate
    {
        Boolean IsFileInSieve(ManifestNode node);
        Boolean IsFileNotInSieve(ManifestNode node);
    }
}
