/*
 * Declares three contracts for log analysis: a sink that accepts a line with its context, a named
 * table of rows with a column-name map, and a parser fed one table line at a time.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.Analysis
{
    public interface ILogEventAcceptor
    {
        void Accept(string context, string line);
    }

    public interface ITable
    {
        string GetName();
        IEnumerable<object[]> GetRows();
        Dictionary<string, int> GetColumnMap();
    }

    public interface ITableParser 
    {
        void AcceptLine(string line, int inTableLine);
    }
}
