/*
 * Helpers for the database tools: open a connection with retries, run non-queries that throw on
 * failure, and run a query whose result is echoed to the console as comma-separated text while the
 * raw values are collected. ExecuteQuery writes a header of column names and then one line per
 * row. A field goes through an IParser when the dictionary has one for its column name. Rows are
 * fetched through DbReadWithRetries, so a SqlException during Read is retried. The quiet flag
 * suppresses all console output but still collects the values, and ConnectRetries limits both
 * retry loops.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace Ralsalia.Server.Tools.Database
{
    public static class ExportDbUtils
    {
        //######################################################################
        #region Members

        private const int ConnectRetries = 5;

        #endregion

        //######################################################################
        #region Public

        public static void OpenConnectionWithRetries( IDbConnection sqlConnection )
        {
            // With ConnectRetries at 5, Open is tried at most five times with no delay between
            // tries. After the first failure "4 retries left" is printed. The fifth failure brings
            // the counter to 0 and the SqlException is rethrown. Other exception types leave at
            // once. A connection that is already open is left as it is.
            bool connected = false;
            int retries = ConnectRetries;
            if( sqlConnection.State != ConnectionState.Open )
            {
                while( !connected )
                {
                    try
                    {
                        sqlConnection.Open();
                        connected = true;
                    }
                    catch( SqlException )
                    {
                        // The failed connection is closed before the next Open attempt.
                        sqlConnection.Close();
                        if( --retries == 0 )
                        {
                            Console.WriteLine( "{0}: Unable to open connection to database. No more retries left.", DateTime.Now );
                            throw;
                        }
                        Console.WriteLine( "{0}: Unable to open connection to database. {1} retries left.", DateTime.Now, retries );
                    }
                }
            }
        }

        #endregion

        //######################################################################
        #region Private

        private static bool DbReadWithRetries( IDataReader dataReader )
        {
            // Read is tried up to ConnectRetries times in total. Only SqlException is retried, and
            // the last one is rethrown.
            int retries = ConnectRetries;
            bool read;
            while( true )
            {
                try
                {
                    read = dataReader.Read();
                    break;
                }
                catch( SqlException )
                {
                    if( --retries == 0 )
                    {
                        throw;
                    }
                }
            }

            return read;
        }

        public static void ExecuteNonQuery( SqlConnection sqlConnection, StringBuilder commandText )
        {
            // SqlUtils.ExecuteNonQuery reports failure by returning false, and this turns that
            // into an ApplicationException that carries the command text.
            if( !SqlUtils.ExecuteNonQuery( sqlConnection, commandText, false ) )
            {
                throw new ApplicationException( string.Format( "Error executing query [{0}]", commandText ) );
            }
        }

        /// <summary>
        /// Same as the overload above, with timeOut passed through to SqlUtils.
        /// </summary>
        public static void ExecuteNonQuery( SqlConnection sqlConnection, StringBuilder commandText, int timeOut )
        {
            if( !SqlUtils.ExecuteNonQuery( sqlConnection, commandText, false, timeOut ) )
            {
                throw new ApplicationException( string.Format( "Error executing query [{0}]", commandText ) );
            }
        }

        public static IList<string> ExecuteQuery( SqlConnection sqlConnection, StringBuilder commandText, IDictionary<string, IParser> fieldNameParsers, bool quiet )
        {
            using( SqlCommand sqlCommand = SqlUtils.CreateSqlCommand( sqlConnection, commandText.ToString() ) )
            {
                try
                {
                    IList<string> stringValues = new List<string>();

                    using( SqlDataReader reader = sqlCommand.ExecuteReader() )
                    {
                        // Parsers are looked up once per column from the header name, not once per
                        // field.
                        IParser[] fieldParsers = new IParser[ reader.FieldCount ];

                        for( int i = 0; i < reader.FieldCount; ++i )
                        {
                            string fieldName = reader.GetName( i );
                            Write( StripCsvControlChars( fieldName ), quiet );
                            fieldParsers[ i ] = GetParser( fieldNameParsers, fieldName );
                            // A ", " follows every field, the last one included, so each printed
                            // line ends with a separator.
                            Write( ", ", quiet );
                        }

                        WriteLine( quiet );

                        while( DbReadWithRetries( reader ) )
                        {
                            for( int i = 0; i < reader.FieldCount; ++i )
                            {
                                // A database NULL arrives as DBNull, and its ToString gives an
                                // empty string.
                                string fieldValue = reader[ i ].ToString();
                                // Only the printed text is parsed. The collected list below keeps
                                // the raw unparsed value.
                                Write( fieldParsers[ i ] != null ? StripCsvControlChars( Parse( fieldParsers[ i ], fieldValue ) ) : StripCsvControlChars( fieldValue ), quiet );
                                Write( ", ", quiet );
                                // The returned list is flat, holding row after row, so the number
                                // of rows is Count divided by FieldCount.
                                stringValues.Add( fieldValue );
                            }

                            WriteLine( quiet );
                        }
                    }

                    // Four blank lines separate this result from any output that follows.
                    WriteLine( quiet );
                    WriteLine( quiet );
                    WriteLine( quiet );
                    WriteLine( quiet );

                    return stringValues;
                }
                catch( Exception e )
                {
                    // The failing command is logged and the exception is rethrown to the caller.
                    Console.WriteLine( "Exception in command: {0}", commandText );
                    Console.WriteLine( e );
                    Console.WriteLine();
                    throw;
                }
            }
        }

        /// <summary>
        /// A parser that throws makes the raw string appear unchanged.
        /// </summary>
        private static string Parse( IParser parser, string s )
        {
            try
            {
                return parser.Parse( s );
            }
            catch( Exception )
            {
                return s;
            }
        }

        private static IParser GetParser( IDictionary<string, IParser> fieldNameParsers, string name )
        {
            IParser pasrer;
            // A null dictionary means that no column has a parser.
            if( fieldNameParsers != null && fieldNameParsers.TryGetValue( name, out pasrer ) )
                return pasrer;
            return null;
        }

        private static void Write( string s, bool quiet )
        {
            if( !quiet )
                Console.Write( s );
        }

        private static void WriteLine( bool quiet )
        {
            if( !quiet )
                Console.WriteLine();
        }

        private static string StripCsvControlChars( string s )
        {
            // The output has no quoting, so commas and line breaks become spaces; for example
            // "a,b\nc" becomes "a b c".
            return s.Replace( ',', ' ' ).Replace( '\n', ' ' ).Replace( '\r', ' ' );
        }

        #endregion
    }
}
