/*
 * Takes string values through Add, with Flush and Dispose as separate steps.
 */
using System;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    public interface IStorageInsertBuffer : IDisposable
    {
        void Add(string value);
        void Flush();
    }
}
