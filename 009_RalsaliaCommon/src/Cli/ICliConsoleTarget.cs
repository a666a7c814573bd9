/*
 * Contract for a console command target that executes command lines, prints parameter help for a
 * part, and lists completion options.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.Cli
{
    public interface ICliConsoleTarget
    {
        bool ProcessCommand(string commandLine);
        void PrintCommandParameters(string part);
        IList<string> GetPossibleOptions(string part, bool includeDev);
    }
}
