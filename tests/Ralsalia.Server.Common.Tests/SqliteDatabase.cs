using System;
using System.Data.Common;
using System.IO;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Engine;
using NHibernate.Tool.hbm2ddl;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// Mono's own SQLite provider, loaded by name as NHibernate loads its drivers; it runs the
    /// several queries of one multi-criteria in one command.
    /// </summary>
    public class MonoSqliteDriver : ReflectionBasedDriver
    {
        public MonoSqliteDriver()
            : base("Mono.Data.Sqlite", "Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756",
                "Mono.Data.Sqlite.SqliteConnection", "Mono.Data.Sqlite.SqliteCommand")
        {
        }

        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "@";
        public override bool SupportsMultipleOpenReaders => false;
        public override bool SupportsMultipleQueries => true;

        public override IResultSetsCommand GetResultSetsCommand(ISessionImplementor session)
        {
            return new BasicResultSetsCommand(session);
        }

        /// <summary>
        /// The layer lookup's given query hashes with SQL Server's exclusive or, which SQLite
        /// lacks: a ^ b is (a | b) - (a &amp; b) there.
        /// </summary>
        public override void AdjustCommand(DbCommand command)
        {
            Func<string, string, string> xor = (a, b) => "((" + a + " | " + b + ") - (" + a + " & " + b + "))";
            command.CommandText = command.CommandText.Replace("((biid * 397) ^ (minorVersion * 397) ^ majorVersion)",
                                                              xor(xor("(biid * 397)", "(minorVersion * 397)"), "majorVersion"));
            base.AdjustCommand(command);
        }
    }

    /// <summary>
    /// The server's database in place of SQL Server: the tables of the mappings the server ships
    /// and the view its database scripts make, on a temporary SQLite file, and the server's storage
    /// over it.
    /// </summary>
    public sealed class SqliteDatabase : IDisposable
    {
        private class FactoryProvider : ISessionFactoryProvider
        {
            public ISessionFactory Factory;

            public ISessionFactory GetSessionFactory()
            {
                return Factory;
            }
        }

        private readonly string file = Path.GetTempFileName();
        public readonly ServerStorage Storage;
        public readonly DatabaseOnlyEnvironment Environment;

        /// <summary>
        /// A timeout (seconds) makes a connection give up that long after it found the file locked.
        /// With a write-ahead log, a transaction that has read does not hold back another
        /// connection's commit, as SQL Server's read committed lets it.
        /// </summary>
        public SqliteDatabase(EventSource source = EventSource.Server, int timeout = 0, bool writeAheadLog = false)
        {
            Configuration configuration = Configure("Data Source=" + file + (writeAheadLog ? ";Journal Mode=WAL" : ""));
            if (timeout > 0)
            {
                configuration.SetProperty(NHibernate.Cfg.Environment.CommandTimeout, timeout.ToString());
            }
            var provider = new FactoryProvider { Factory = configuration.BuildSessionFactory() };
            using (ISession session = provider.Factory.OpenSession())
            {
                CreateTables(configuration, session);
            }
            Storage = new ServerStorage(new BasicEventLogger(source, "test"), provider, new ServerStorage.DeadlockRetryChecker());
            Environment = new DatabaseOnlyEnvironment(Storage);
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        public static Configuration Configure(string connectionString)
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<MonoSqliteDriver>();
                db.ConnectionString = connectionString;
            });
            configuration.AddAssembly(typeof(ServerStorage).Assembly);
            return configuration;
        }

        public static void CreateTables(Configuration configuration, ISession session)
        {
            new SchemaExport(configuration).Execute(false, true, false, session.Connection, null);
            // The database views the volume and layer lists read, as the server's database scripts
            // make them.
            session.CreateSQLQuery("CREATE VIEW VolumeWithCvdCount AS SELECT v.ID, v.Name, v.Description, v.Path, v.Capacity, v.FreeSpace, "
                + "IFNULL(s.CvdsCount, 0) AS CvdsCount, IFNULL(s.Files, 0) AS FilesCount, 0 AS VolumeType, v.State, v.UserState FROM Volume v "
                + "LEFT OUTER JOIN (SELECT VolumeId, COUNT(*) AS CvdsCount, SUM(PvdFileCount) AS Files FROM Pvd "
                + "WHERE VolumeId IS NOT NULL AND PendingRemoval = 0 GROUP BY VolumeId) s ON v.ID = s.VolumeId").ExecuteUpdate();
            session.CreateSQLQuery("CREATE VIEW BaseImageWithCvdCount AS SELECT d.ID, d.BIID, d.MajorVersion, d.MinorVersion, d.Name, d.Path, d.Description, "
                + "d.FileCount, d.ByteCount, d.CaptureDate, d.MachineName, d.BiDriveLetters, d.OSVersion, d.OsLicenseType, d.Vendor, d.Laptop, d.Obsolete, "
                + "d.Invisible, d.LayerType, d.SecurityProducts, r.NumAssigned AS CvdsCount, r.NumPending AS PendingCvdsCount, "
                + "(CASE WHEN r.AvgCompliance IS NULL THEN 0 ELSE r.AvgCompliance END) AS Compliance FROM ("
                + "SELECT LayerId, SUM(CASE WHEN ComplexSum >= 2 THEN 1 ELSE 0 END) AS NumAssigned, SUM(CASE WHEN ComplexSum = 1 THEN 1 ELSE 0 END) AS NumPending, "
                + "SUM(TotalCompliance) / NULLIF(SUM(ComplianceSamples), 0) AS AvgCompliance FROM (SELECT b.ID AS LayerId, p.ID AS CvdId, "
                + "SUM(CASE WHEN p.ActualBaseImageId = b.ID THEN 2 ELSE 0 END) + SUM(CASE WHEN p.PendingBaseImageId = b.ID THEN 1 ELSE 0 END) AS ComplexSum, "
                + "SUM(CASE WHEN p.ActualBaseImageId = b.ID THEN p.Compliance ELSE 0 END) AS TotalCompliance, "
                + "SUM(CASE WHEN p.ActualBaseImageId = b.ID THEN 1 ELSE 0 END) AS ComplianceSamples FROM BaseImage b "
                + "LEFT OUTER JOIN Pvd p ON (b.ID = p.ActualBaseImageId OR b.ID = p.PendingBaseImageId) WHERE b.LayerType = 0 GROUP BY b.ID, p.ID) GROUP BY LayerId "
                + "UNION SELECT LayerId, SUM(CASE WHEN ComplexSum >= 2 THEN 1 ELSE 0 END), SUM(CASE WHEN ComplexSum = 1 THEN 1 ELSE 0 END), "
                + "SUM(TotalCompliance) / NULLIF(SUM(ComplianceSamples), 0) FROM (SELECT b.ID AS LayerId, a.cvd_id AS CvdId, "
                + "SUM(CASE WHEN a.LayerStatus = 0 THEN 2 ELSE 0 END) + SUM(CASE WHEN a.LayerStatus = 1 THEN 1 ELSE 0 END) AS ComplexSum, "
                + "SUM(CASE WHEN a.LayerStatus = 0 THEN p.Compliance ELSE 0 END) AS TotalCompliance, SUM(CASE WHEN a.LayerStatus = 0 THEN 1 ELSE 0 END) AS ComplianceSamples "
                + "FROM BaseImage b, Cvd_BaseImage a, Pvd p WHERE b.LayerType > 0 AND a.layer_id = b.ID AND a.cvd_id = p.ID GROUP BY b.ID, a.cvd_id) GROUP BY LayerId "
                + "UNION SELECT b.ID, 0, 0, NULL FROM BaseImage b LEFT OUTER JOIN Cvd_BaseImage a ON b.ID = a.layer_id WHERE b.LayerType > 0 AND a.layer_id IS NULL"
                + ") r JOIN BaseImage d ON d.ID = r.LayerId").ExecuteUpdate();
        }
    }
}
