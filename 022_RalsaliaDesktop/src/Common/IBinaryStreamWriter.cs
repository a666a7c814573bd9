/*
 * A disposable binary sink that accepts byte arrays and can be flushed.
 */
using System;

namespace Ralsalia.Desktop.Common
{
    public interface IBinaryStreamWriter : IDisposable
    {
        void Write(Byte[] bytes);

        void Flush();
    }
}
