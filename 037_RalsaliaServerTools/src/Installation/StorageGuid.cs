/*
 * Creates a cluster storage GUID in a work directory's file system, or copies it into a SQL Server
 * database, and returns an exit code of 0, 1 or 2. With -s it generates a new GUID and stores it
 * through GuidProvider in StorageId.dat under the work directory's NonSis folder. With -d it reads
 * that same file and inserts the value into the ServerParam table, so the database receives
 * whatever -s last stored. Both modes take the work directory from the last argument.
 */
namespace Ralsalia.Server.Tools.Installation
{
    using System;
    using System.Data.SqlClient;
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Server.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Tools.Database;

    internal class StorageGuid
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} -d <db-server> <db-catalog> <work-dir>", (typeof(StorageGuid).Name));
            Console.WriteLine("       {0} -s <work-dir>", (typeof(StorageGuid).Name));
        }

        public static int Main(string[] args)
        {
            string dbServer, dbCatalog;
            // A missing or unknown first argument falls through to usage and exit code 2.
            if (args.Length > 0)
            {
                switch (args[0])
                {
                    case "-s":
                        return SetGuidInFileSystem(GetWorkDirRoot(args));

                    case "-d":
                        dbServer = args[1];
                        dbCatalog = args[2];
                        return SetGuidDb(dbServer, dbCatalog, GetWorkDirRoot(args));
                }
            }

            PrintUsage();
            return ExitCodeUsage;
        }

        private static string GetWorkDirRoot(string[] args)
        {
            // The work directory is always the last argument: "-s D:\Work" uses args[1], and "-d
            // srv cat D:\Work" uses args[3]. One trailing '?' is removed, so "D:\Work?" becomes
            // "D:\Work".
            string workDirRoot = args[args.Length - 1];
            int length = workDirRoot.Length - 1;
            if (workDirRoot[length] == '?')
            {
                workDirRoot = workDirRoot.Remove(length);
            }
            return workDirRoot;
        }

        private static int SetGuidDb(string dbServer, string dbCatalog, string root)
        {
            string cs = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, dbCatalog);
            using (var conn = new SqlConnection(cs))
            {
                try
                {
                    // A failure to open the connection returns 1 without printing anything.
                    SqlUtils.OpenSqlConnection(conn);
                }
                catch (Exception)
                {
                    return ExitCodeFailure;
                }
                try
                {
                    Guid uniqueId = GetGuidInFileSystem(root);
                    // Inserts a row with Key 'GUID', the value being the GUID's default text form
                    // of 32 hex digits in 8-4-4-4-12 groups.
                    string sql = string.Format("INSERT INTO [ServerParam] ([Key], [Value]) VALUES ('GUID', '{0}')", uniqueId);

                    // A false result from ExecuteNonQuery returns 1 without printing a message.
                    if (!SqlUtils.ExecuteNonQuery(conn, sql, false))
                    {
                        return ExitCodeFailure;
                    }
                    Console.WriteLine("EvteTo Mirage Cluster Storage GUID is set in database to: {0}", uniqueId);

                    return ExitCodeSuccess;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Setting EvteTo Mirage Cluster Storage GUID in database failed.\nUnexpected exception: {0}", ex);
                    return ExitCodeFailure;
                }
            }
        }

        private static int SetGuidInFileSystem(string root)
        {
            // A new GUID is generated on every -s run and written over the provider's StoredGuid.
            Guid uniqueId = NewGuid();

            IFileSystem physicalFsp = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            // Mounts root\NonSis, so the provider's "StorageId.dat" resolves inside that folder.
            IFileSystem fs = new MountedFileSystem(physicalFsp, StringUtils.ConcatPath(root, "NonSis"));
            GuidProvider provider = new GuidProvider(fs, "StorageId.dat");
            provider.StoredGuid = uniqueId;
            Console.WriteLine("EvteTo Mirage Cluster Storage GUID is set in filesystem to: {0}", uniqueId);

            return ExitCodeSuccess;
        }

        private static Guid GetGuidInFileSystem(string root)
        {
            // Builds the same mount and file name as SetGuidInFileSystem, so -d reads exactly the
            // location -s writes.
            IFileSystem physicalFsp = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            IFileSystem fs = new MountedFileSystem(physicalFsp, StringUtils.ConcatPath(root, "NonSis"));
            GuidProvider provider = new GuidProvider(fs, "StorageId.dat");
            return provider.StoredGuid;
        }

        private static Guid NewGuid()
        {
            return Guid.NewGuid();
        }
    }
}
