/*
 * Runs the MongoDB shell executable as a child process for each operation: a command list is
 * built, piped line by line to its standard input, and all of its standard output is read back as
 * text. Most lists select miragedb, may authenticate with the replica credentials from
 * MongoConfigurer, echo a marker string and then the real statements. Every list built here ends
 * with "exit" so the shell terminates. Results are judged by searching the output for the marker
 * or known phrases, or by cutting JSON out of the text after the marker. The shell connects either
 * by port for one node or by a replica-set connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MongoDB.Bson;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MongoServices
{
    public class MongoShellOperations : IMongoShellOperations
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(MongoShellOperations));
        /// <summary>
        /// Executable launched by every ExecuteMongoCommand call.
        /// </summary>
        private readonly string mongoShellExePath;

        public MongoShellOperations(string mongoShellExePath)
        {
            this.mongoShellExePath = mongoShellExePath;
        }

        /// <summary>
        /// Writes every command before reading any output, then reads standard output to its end
        /// before waiting for exit. ReadToEnd returns only once the shell closes its output, and
        /// standard input is never closed here, so the command list itself must end the shell,
        /// which is why the builders append "exit". Standard error is not redirected, so it is not
        /// part of the returned text.
        /// </summary>
        public string ExecuteMongoCommand(IList<string> commands, string arguments = null)
        {
            var proc = new Process();
            proc.StartInfo.FileName = mongoShellExePath;

            if (!string.IsNullOrEmpty(arguments))
            {
                proc.StartInfo.Arguments = arguments;
            }

            // Redirecting the standard streams requires UseShellExecute to be false.
            proc.StartInfo.UseShellExecute = false;

            // Send output to the StreamReader.
            proc.StartInfo.RedirectStandardOutput = true;

            // Send input from StreamWriter
            proc.StartInfo.RedirectStandardInput = true;

            proc.Start();

            // Read process shell output and dump it into the resultText 
            var resultText = new StringBuilder();
           
            foreach (var mongoCommand in commands)
            {
                proc.StandardInput.WriteLine(mongoCommand);
            }

            resultText.Append(proc.StandardOutput.ReadToEnd());

            proc.WaitForExit();

            return resultText.ToString();
        }

        /// <summary>
        /// Connects by port, authenticates, then sends the embedded script followed by the caller's
        /// statements.
        /// </summary>
        public string RunMirageScript(IEnumerable<string> args, MongoServerNode localNode)
        {
            return ExecuteMongoCommand(CreateShellCommandsWithMirageScripts(args), CreateMongoShellArgumentsForPort(localNode));
        }

        /// <summary>
        /// Sends no credentials, so the check also works before any user exists; true means the
        /// shell connected and echoed the marker.
        /// </summary>
        public bool RunIsMongoRespondingCheck(MongoServerNode localNode)
        {
            var commands = CreateShellCommandsWithMarkerWithoutAuthentication();
            var result = ExecuteMongoCommand(commands, CreateMongoShellArgumentsForPort(localNode));
            return VerifyMirageOutputMarker(result);
        }

        /// <summary>
        /// Fails only when the output contains "error:" in any letter case; empty output counts as
        /// success.
        /// </summary>
        public bool CreateUser(MongoServerNode node)
        {
            IList<string> commands = CreateShellCommandsForCreateUser();
            string result = ExecuteMongoCommand(commands, CreateMongoShellArgumentsForPort(node));
            logger.InfoFormat("Run create mongo users commands, res: {0}", result);

            if (!string.IsNullOrEmpty(result) && result.ToLower().Contains("error:"))
            {
                return false;
            }

            logger.Info("Mongo response looks good, continuing");
            return true;
        }

        /// <summary>
        /// Success means the output contains the shell's message about making a default
        /// configuration; any other output returns false.
        /// </summary>
        public bool CreateReplica(MongoServerNode node)
        {
            var result = ExecuteMongoCommand(CreateShellCommandsForInitiateMongoReplicaSet(), CreateMongoShellArgumentsForPort(node));
            return ReplicaCreationSuccess(result);
        }

        /// <summary>
        /// forceReplica defaults to true here, so the connection string always names the set.
        /// </summary>
        public BsonDocument GetReplicaStatus(IList<MongoServerNode> nodes)
        {
            var result = ExecuteMongoCommand(CreateShellCommandsForGetReplicaStatus(), CreateMongoShellArguemntsForReplicaConnection(nodes));
            return ExtractDataFromShell(result);
        }

        public BsonDocument GetReplicaConfiguration(MongoServerNode localNode)
        {
            var result = ExecuteMongoCommand(CreateShellCommandsForGetReplicaConfiguration(), CreateMongoShellArgumentsForPort(localNode));
            return ExtractDataFromShell(result);
        }

        /// <summary>
        /// Throws when the output is empty, reports no replica-set config, or lacks the marker.
        /// Otherwise it keeps the text from the marker onward and cuts from the first "{" to the
        /// last "}". Example: "...mirage-output-marker\n{ \"ok\" : 1 }\nbye" gives "{ \"ok\" : 1
        /// }". Missing braces or JSON that BsonDocument cannot parse raise an exception that wraps
        /// the whole output.
        /// </summary>
        private BsonDocument ExtractDataFromShell(string result)
        {
            if (string.IsNullOrEmpty(result) || result.ToLower().Contains("no replset config has been received") ||
                !VerifyMirageOutputMarker(result))
            {
                throw new Exception("Mongo down: " + result);
            }

            // Starting at the marker keeps braces printed by earlier commands out of the parsed
            // text.
            var jsonDataResult = result.Substring(result.IndexOf("mirage-output-marker", StringComparison.Ordinal));
            try
            {
                jsonDataResult = jsonDataResult.Substring(jsonDataResult.IndexOf("{"));
                jsonDataResult = jsonDataResult.Substring(0, jsonDataResult.LastIndexOf("}") + 1);

                return BsonDocument.Parse(jsonDataResult);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to parse mongo replica response: {0}", result), e);
            }                      
        }

        /// <summary>
        /// Case-insensitive; null gives false.
        /// </summary>
        private bool VerifyMirageOutputMarker(string shellResult)
        {
            return shellResult != null && shellResult.ToLower().Contains("mirage-output-marker".ToLower()); 
        }

        private bool ReplicaCreationSuccess(string result)
        {
            return result.ToLower().Contains("no configuration explicitly specified -- making one".ToLower());
        }

        /// <summary>
        /// Uses forceReplica false, so a single data node is reached without a set name. The
        /// character two places past the marker's end is read as the db.auth result: the marker has
        /// 20 characters, so a marker at index 100 means the character at 122 is checked, and "1"
        /// means Configured.
        /// </summary>
        public MongoConnectionStatus CheckCredentialsAreSet(IList<MongoServerNode> nodes)
        {
            IList<string> commands = CreateShellCommandsForReplicaAuthenticationCheck();
            string result = ExecuteMongoCommand(commands, CreateMongoShellArguemntsForReplicaConnection(nodes, false));
            
            LogForDebug("mongo authentication check result: {0}", result);

            // This search is case-sensitive, unlike VerifyMirageOutputMarker.
            if (!result.Contains("mirage-output-marker"))
            {
                return MongoConnectionStatus.NotConnected;
            }

            var successIndex = result.IndexOf("mirage-output-marker", StringComparison.Ordinal) + "mirage-output-marker".Length + 2;

            LogForDebug("result in expected success : {0} , is true: {1}", result[successIndex], result[successIndex].Equals('1'));

            if (result[successIndex].Equals('1'))
            {
                return MongoConnectionStatus.Configured;
            }
            
            // Checked only when the result character is not "1"; if neither test matches, the
            // status is Unknown.
            if (result.Contains("Authentication failed"))
            {
                return MongoConnectionStatus.CredentialsNotSet;
            }

            return MongoConnectionStatus.Unknown;
        }

        /// <summary>
        /// Lists only active, non-arbiter nodes. Example: active data nodes a:27017 and b:27018
        /// give "mirageRS/a:27017,b:27018/miragedb"; with forceReplica false and only a:27017
        /// active, the result is "a:27017/miragedb".
        /// </summary>
        public string CreateMongoShellArguemntsForReplicaConnection(IList<MongoServerNode> nodes, bool forceReplica = true)
        {
            string replicaSetArgument = AddReplicaSetToArgumentsIfNeeded(nodes, forceReplica);
            return replicaSetArgument + string.Join(",", nodes.Where(n => n.IsActive && !MongoConfigurer.IsArbiter(n)).Select(n => n.HostName + ":" + n.Port).ToArray()) + "/miragedb";
        }

        /// <summary>
        /// With forceReplica true the set name is always added; otherwise it is left out when at
        /// most one active non-arbiter node exists, including none.
        /// </summary>
        private string AddReplicaSetToArgumentsIfNeeded(IEnumerable<MongoServerNode> nodes, bool forceReplica)
        {
            if (!forceReplica)
            {
                if (nodes.Count(n => n.IsActive && !MongoConfigurer.IsArbiter(n)) <= 1)
                {
                    return string.Empty;
                }
            }

            return "mirageRS/";
        }

        /// <summary>
        /// Gives only a port, so the shell uses its default host.
        /// </summary>
        public string CreateMongoShellArgumentsForPort(MongoServerNode localNode)
        {
            return "-port " + localNode.Port;
        }

        /// <summary>
        /// The marker is echoed after "use" and db.auth, so their output comes before it and the
        /// caller's statements print after it.
        /// </summary>
        private IList<string> CreateShellCommandsWithMarker(params string[] args)
        {
            var commands = new List<string>();

            commands.Add("use miragedb");

            // The credentials sit inside single-quoted JavaScript strings, hence the escaping.
            commands.Add($"db.auth('{EscapeShellString(MongoConfigurer.GetMongoReplicaUser())}','{EscapeShellString(MongoConfigurer.GetMongoReplicaPassword())}');");

            commands.Add($"'{"mirage-output-marker"}';");

            foreach (var command in args)
            {
                commands.Add(command);
            }

            commands.Add("exit");

            return commands;
        }

        /// <summary>
        /// Same layout as CreateShellCommandsWithMarker, without db.auth, for probing a node that
        /// has no users yet.
        /// </summary>
        private IList<string> CreateShellCommandsWithMarkerWithoutAuthentication(params string[] args)
        {
            var commands = new List<string>();

            commands.Add("use miragedb");

            commands.Add($"'{"mirage-output-marker"}';");

            foreach (var command in args)
            {
                commands.Add(command);
            }

            commands.Add("exit");

            return commands;
        }

        private IList<string> CreateShellCommandsForGetReplicaStatus()
        {
            return CreateShellCommandsWithMarker("rs.status();");
        }

        private IList<string> CreateShellCommandsForGetReplicaConfiguration()
        {
            return CreateShellCommandsWithMarker("rs.conf();");
        }

        /// <summary>
        /// In admin, creates role ALL with any action on any resource, inheriting root and dbOwner
        /// on miragedb, then switches to miragedb and creates the replica user there with that
        /// role. Because the user lives in miragedb, the other lists authenticate after "use
        /// miragedb".
        /// </summary>
        private IList<string> CreateShellCommandsForCreateUser()
        {
            var commands = new List<string>();

            commands.Add("use admin");
            commands.Add("db.createRole( {role: 'ALL', privileges:[{resource:{anyResource:true},actions:['anyAction']}], roles: ['root',{role:'dbOwner', db:'miragedb'}]});");
            commands.Add("db = db.getSiblingDB('miragedb');");
            commands.Add("db.createUser( { user:'" + EscapeShellString(MongoConfigurer.GetMongoReplicaUser()) + "', pwd:'" + EscapeShellString(MongoConfigurer.GetMongoReplicaPassword()) +
                         "', roles: [ {role:'ALL', db:'admin'}] } );");
            commands.Add("exit");

            return commands;
        }

        private IList<string> CreateShellCommandsForInitiateMongoReplicaSet()
        {
            var commands = new List<string>();
            AddShellCommandsForAuthentication(commands);

            // No config argument, so the shell builds the default configuration that CreateReplica
            // looks for in the output.
            commands.Add("rs.initiate()");
            commands.Add("exit");

            return commands;
        }

        private void AddShellCommandsForAuthentication(IList<string> commands)
        {
            commands.Add("use miragedb");

            commands.Add($"db.auth('{EscapeShellString(MongoConfigurer.GetMongoReplicaUser())}','{EscapeShellString(MongoConfigurer.GetMongoReplicaPassword())}');");
        }

        /// <summary>
        /// The marker comes first, so the next output is the db.auth result that
        /// CheckCredentialsAreSet reads. There is no "use" line, so the database comes from the
        /// connection string.
        /// </summary>
        private IList<string> CreateShellCommandsForReplicaAuthenticationCheck()
        {
            var commands = new List<string>();

            commands.Add($"'{"mirage-output-marker"}';");
            commands.Add($"db.auth('{EscapeShellString(MongoConfigurer.GetMongoReplicaUser())}','{EscapeShellString(MongoConfigurer.GetMongoReplicaPassword())}')");
            commands.Add("exit");

            return commands;
        }

        private IList<string> CreateShellCommandsWithMirageScripts(IEnumerable<string> args)
        {
            var commands = new List<string>();
            AddShellCommandsForAuthentication(commands);

            // The whole script is written as one line before the caller's statements, so those
            // statements can use what the script declares.
            commands.Add(GetScriptText("MirageMongoScripts.js"));
            commands.AddRange(args);
            commands.Add("exit");

            return commands;
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes and line breaks are
        /// not doubled again. Example: it's becomes it\'s. Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string EscapeShellString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private string GetScriptText(string scriptName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Takes the first manifest resource whose name contains the script name, since
            // manifest names carry a namespace prefix.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.Contains(scriptName));
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Writes only when the setting logMongoAuthenticationDebug is true; it defaults to false.
        /// </summary>
        private void LogForDebug(string format, params object[] args)
        {
            if (ConfigEnvironment.GetConfigBool("logMongoAuthenticationDebug", false))
            {
                logger.DebugFormat(format, args);
            }
        }
    }
}
