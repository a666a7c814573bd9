/*
 * A thin wrapper that owns one SqlConnection to a server and catalog. OpenConnection must be
 * called before any command, and it opens through the retry helper in ExportDbUtils. ExecuteQuery
 * is a lazy iterator that yields the column names first and then each row as strings. Its command
 * and reader stay open until enumeration ends or is disposed, so the connection must stay open
 * until then. Dispose only closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Reports
{
    public class SimpleDbAccess : IDisposable
    {
        readonly SqlConnection connection;

        public SimpleDbAccess( string server, string catalog )
        {
            // The catalog goes into the connection string, so commands run against it without a
            // USE.
            string sqlConnectionstring = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString( server, catalog );

            connection = new SqlConnection( sqlConnectionstring );
        }

        public void OpenConnection()
        {
            ExportDbUtils.OpenConnectionWithRetries( connection );
        }

        public void ExecuteNonQuery( string commandText )
        {
            SqlUtils.ExecuteNonQuery( connection, commandText, false );
        }

        /// <summary>
        /// Nothing runs until the caller enumerates. The command and reader are released when
        /// enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<string[]> ExecuteQuery( string commandText )
        {
            using ( SqlCommand sqlCommand = SqlUtils.CreateSqlCommand( connection, commandText ) )
            {
                string[] fields;
                List<string> row = new List<string>();

                using ( SqlDataReader reader = sqlCommand.ExecuteReader() )
                {
                    for ( int i = 0; i < reader.FieldCount; ++i )
                    {
                        row.Add( reader.GetName( i ) );
                    }
                    fields = row.ToArray();

                    // The header array is yielded even when the query returns no rows, so an empty
                    // result still produces one array.
                    yield return fields;

                    while ( reader.Read() )
                    {
                        row = new List<string>();

                        for ( int i = 0; i < reader.FieldCount; ++i )
                        {
                            // Every value becomes text, and a database NULL becomes an empty
                            // string.
                            row.Add( reader[i].ToString() );
                        }

                        fields = row.ToArray();
                        yield return fields;
                    }
                }
            }
        }

        public void Close()
        {
            connection.Close();
        }

        /// <summary>
        /// Dispose closes the connection, so a using block ends the session.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
