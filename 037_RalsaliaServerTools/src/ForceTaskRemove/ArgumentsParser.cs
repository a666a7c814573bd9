/*
 * Turns ForceTaskRemove command-line tokens into a ForceTaskRemoveParameters object. The
 * constructor consumes the whole token list flag by flag, then rejects the result if any of task
 * id, DB server or DB catalog is still empty. All failures surface as SyntaxException.
 */
namespace Ralsalia.Server.Tools.ForceTaskRemove
{
    using System;
    using System.Collections.Generic;
    using Common;

    public class ArgumentsParser
    {
        /// <summary>
        /// Holds the caller's list itself, so parsing empties the list that was passed in.
        /// </summary>
        public List<String> ArgsList { get; set; }
        public ForceTaskRemoveParameters Parameters { get; set; }

        public ArgumentsParser(List<String> argsList)
        {
            // Empty strings mark parameters as not yet given, and MissingParameter tests for
            // exactly that.
            Parameters = new ForceTaskRemoveParameters
            {
                taskId = "",
                dbServer = "",
                dbCatalog = "",
                containerIds = new List<String>(),
                cvdIds = new List<String>()
            };

            ArgsList = argsList;
            while (ArgsList.Count > 0)
            {
                ParseArguments();
            }

            if (MissingParameter())
            {
                throw new SyntaxException("Missing parameter");
            }
        }

        public static void PrintUsage()
        {
            System.Console.WriteLine("Usage: ForceTaskRemove [Parameters]");
            System.Console.WriteLine("Parameters:");
            System.Console.WriteLine("  -taskId <Id>                   The task ID remove delete.");
            System.Console.WriteLine("  -dbServer <Name>               DB server location.");
            System.Console.WriteLine("  -dbCatalog <Catalog>           DB catalog name.");
            System.Console.WriteLine("Example: ArgumentsParser -taskId 123 -dbServer test\\sqlexpress -dbCatalog MirageDB");
        }

        private Boolean MissingParameter()
        {
            // A value given explicitly as an empty string counts as missing too.
            return Parameters.taskId == "" || Parameters.dbServer == "" || Parameters.dbCatalog == "";
        }

        private String RemoveFirstArgument()
        {
            if (ArgsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }

            String argument = ArgsList[0];
            ArgsList.RemoveAt(0);
            return argument;
        }

        private void ParseArguments()
        {
            String argument = RemoveFirstArgument();
            // Flags match case-insensitively. A repeated flag overwrites its earlier value, and
            // any unknown token throws, so stray values after a flag's argument are rejected.
            switch (ToolsEntryPoint.FixScpecialCharacters(argument.ToLowerInvariant()))
            {
                case "-taskid":
                    Parameters.taskId = RemoveFirstArgument();
                    break;
                case "-dbserver":
                    Parameters.dbServer = RemoveFirstArgument();
                    break;
                case "-dbcatalog":
                    Parameters.dbCatalog = RemoveFirstArgument();
                    break;
                default:
                    throw new SyntaxException(string.Format("Unexpected parameter: {0}", argument));
            }
        }
    }
}
