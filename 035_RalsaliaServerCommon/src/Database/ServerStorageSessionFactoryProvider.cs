using System;
using NHibernate;
using NHibernate.Cfg;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Builds the one NHibernate session factory of the process for the SQL Server database named
    /// by the dbServer and dbServerCatalog settings, with the mappings embedded in this assembly.
    /// </summary>
    public class ServerStorageSessionFactoryProvider : ISessionFactoryProvider
    {
        private static readonly object factoryLock = new object();
        private static ISessionFactory sessionFactory;

        /// <summary>
        /// A null catalog leaves out Initial Catalog: ("db1", null) gives
        /// "Server=db1;Integrated Security=SSPI;".
        /// </summary>
        public static string GetMsSqlServerConnectionString(string databaseServer, string databaseCatalog)
        {
            string catalog = databaseCatalog != null ? String.Format("Initial Catalog={0};", databaseCatalog) : String.Empty;
            return String.Format("Server={0};{1}Integrated Security=SSPI;", databaseServer, catalog);
        }

        public ISessionFactory GetSessionFactory()
        {
            lock (factoryLock)
            {
                return sessionFactory ?? (sessionFactory = CreateConfiguration().BuildSessionFactory());
            }
        }

        public static Configuration CreateConfiguration()
        {
            string connectionString = GetMsSqlServerConnectionString(
                ConfigEnvironment.GetConfigString(ConfigParameter.DatabaseServer),
                ConfigEnvironment.GetConfigString(ConfigParameter.DatabaseServerCatalog));
            int poolSize = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.DatabaseConnectionPoolSize, 100);
            var configuration = new Configuration();
            configuration.SetProperty(NHibernate.Cfg.Environment.Dialect, typeof(NHibernate.Dialect.MsSql2008Dialect).AssemblyQualifiedName);
            configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionDriver, typeof(NHibernate.Driver.SqlClientDriver).AssemblyQualifiedName);
            configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionString, connectionString + String.Format("Max Pool Size={0};", poolSize));
            configuration.AddAssembly(typeof(ServerStorageSessionFactoryProvider).Assembly);
            return configuration;
        }
    }
}
