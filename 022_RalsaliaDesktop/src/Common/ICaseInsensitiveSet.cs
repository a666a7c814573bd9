/*
 * Exposes only a membership test for strings; how items are matched is left to implementations.
 */
using System;

namespace Ralsalia.Desktop.Common
{
    public interface ICaseInsensitiveSet
    {
        Boolean Contains(String item);
    }
}
