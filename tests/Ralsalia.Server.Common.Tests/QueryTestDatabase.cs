using NHibernate;
using NHibernate.Cfg;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// An in-memory SQLite session over the mappings the server ships, holding the given rows
    /// (their native ids count from 1 in the order given).
    /// </summary>
    public static class QueryTestDatabase
    {
        private static readonly object initLock = new object();
        private static ISessionFactory factory;
        private static Configuration configuration;

        public static ISession Open(params object[] rows)
        {
            lock (initLock)
            {
                if (factory == null)
                {
                    Init();
                }
            }
            ISession session = factory.OpenSession();
            SqliteDatabase.CreateTables(configuration, session);
            foreach (var row in rows)
            {
                session.Save(row);
            }
            session.Flush();
            session.Clear();
            return session;
        }

        private static void Init()
        {
            configuration = SqliteDatabase.Configure("Data Source=:memory:");
            configuration.DataBaseIntegration(db => db.ConnectionReleaseMode = ConnectionReleaseMode.OnClose);
            factory = configuration.BuildSessionFactory();
        }
    }
}
