/*
 * Disposable query runner whose returned IDataReader is itself IDisposable.
 */
using System;
using System.Data;

namespace Ralsalia.Desktop.Tee
{
    public interface ISqliteWrapper : IDisposable
    {
        IDataReader Query(String query);
    }
}
