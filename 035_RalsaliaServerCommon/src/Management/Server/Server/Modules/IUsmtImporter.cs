/*
 * Declares a disposable importer session with an id. It opens files by path to get file ids and
 * writes their data in chunks, flagging the last one. It then analyzes and validates the result
 * and commits it.
 */
using System;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IUsmtImporter : IDisposable
    {
        int SessionId { get; }
        void Initialize();
        int OpenFile(string path);
        void WriteData(int fileId, byte[] data, bool isLast);
        UsmtStoreObject AnalyzeAndValidateUsmt();
        UsmtStoreObject AnalyzeAndValidateUsmt(string location, string relativePath);
        void Commit();
    }
}
