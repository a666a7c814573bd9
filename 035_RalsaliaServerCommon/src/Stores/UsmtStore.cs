using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// The USMT versions kept in the database, and the import sessions of new ones, each through
    /// its own importer. A session not used for "usmtImportSessionTimeout" minutes is no longer
    /// alive and is dropped when another starts. A device gets the newest USMT that supports the
    /// OS it is to get: its new base image's, else its desktop's, else its own.
    /// </summary>
    public class UsmtStore : IUsmtStore
    {
        private const int DefaultSessionTimeoutMinutes = 60;

        private readonly IServerCommonEnvironment environment;
        private readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();

        private class Session
        {
            public IUsmtImporter Importer;
            public DateTime LastUse;
        }

        public UsmtStore(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        private bool IsAlive(Session session)
        {
            int timeout = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.UsmtImportSessionTimeout, DefaultSessionTimeoutMinutes);
            return environment.TimeService.UtcNow - session.LastUse < TimeSpan.FromMinutes(timeout);
        }

        private IUsmtImporter Use(int sessionId)
        {
            lock (sessions)
            {
                Session session = sessions[sessionId];
                session.LastUse = environment.TimeService.UtcNow;
                return session.Importer;
            }
        }

        private void End(int sessionId)
        {
            IUsmtImporter importer;
            lock (sessions)
            {
                importer = sessions[sessionId].Importer;
                sessions.Remove(sessionId);
            }
            importer.Dispose();
        }

        public int StartImport()
        {
            lock (sessions)
            {
                foreach (int expired in sessions.Where(s => !IsAlive(s.Value)).Select(s => s.Key).ToList())
                {
                    sessions[expired].Importer.Dispose();
                    sessions.Remove(expired);
                }
            }
            IUsmtImporter importer = environment.CreateUsmtImporter();
            importer.Initialize();
            lock (sessions)
            {
                sessions.Add(importer.SessionId, new Session { Importer = importer, LastUse = environment.TimeService.UtcNow });
            }
            return importer.SessionId;
        }

        public int OpenFile(int sessionId, string path, byte[] data, bool isLast)
        {
            IUsmtImporter importer = Use(sessionId);
            int fileId = importer.OpenFile(path);
            importer.WriteData(fileId, data, isLast);
            return fileId;
        }

        public void TransferFileData(int sessionId, int fileId, byte[] data, bool isLast)
        {
            Use(sessionId).WriteData(fileId, data, isLast);
        }

        public void FinishImport(int sessionId)
        {
            try
            {
                IUsmtImporter importer = Use(sessionId);
                importer.AnalyzeAndValidateUsmt();
                importer.Commit();
            }
            finally
            {
                End(sessionId);
            }
        }

        public void Cancel(int sessionId)
        {
            End(sessionId);
        }

        private IList<UsmtStoreObject> ListUsmtVersions()
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.ListUsmtVersions(s));
        }

        public bool AnyUsmtAvailable()
        {
            return ListUsmtVersions().Count > 0;
        }

        public bool IsUsmtAvailable(OSVersion osVersion)
        {
            return GetMatchingUsmt(osVersion) != null;
        }

        public UsmtStoreObject GetMatchingUsmt(OSVersion osVersion)
        {
            return ListUsmtVersions()
                .Where(u => u.OsVersions != null && u.OsVersions.Split(';').Contains(osVersion.ToString()))
                .OrderByDescending(u => ParseVersion(u.BinariesVersion))
                .FirstOrDefault();
        }

        private static Version ParseVersion(string version)
        {
            Version parsed;
            return Version.TryParse(version, out parsed) ? parsed : new Version();
        }

        public UsmtStoreObject GetMatchingUsmt(Container device, Pvd cvd, BaseImage baseImage)
        {
            var os = (OSVersion)(baseImage != null ? baseImage.OsVersion : cvd != null ? cvd.OSVersion : device.OSVersion);
            return GetMatchingUsmt(os);
        }

        public bool IsUsmtImportSessionAlive()
        {
            lock (sessions)
            {
                return sessions.Values.Any(IsAlive);
            }
        }
    }
}
