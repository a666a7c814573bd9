/*
 * Copies a server's driver library, its driver profiles (the "rules") and its folder tree into a
 * local directory, or loads such a copy back into a server. Main parses the arguments and connects
 * to the server. The cloner's constructor then finds the service-files volume, checks the
 * directory and mounts the volume before Go runs. Export extracts each driver's files into
 * Drivers\<folder>, then writes the profiles with their folder lists to rules.bin and the server's
 * folders to folders.bin. Import hands Drivers to a server import task and waits for it. It then
 * maps old folder ids to current ones by name and parent, and recreates each profile on the mapped
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using System.IO;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Sis;
using BinaryFormatter = System.Runtime.Serialization.Formatters.Binary.BinaryFormatter;
using SisExtract = Ralsalia.Server.Tools.Sis.CommonExtract;
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;

namespace Ralsalia.Server.Tools.DriverLibraryCloner
{
    [PublicTool]
    internal class DriverLibraryClonerArgs
    {
        public bool shouldExport;
        public bool shouldImport;
        public bool shouldOverwriteProfiles;
        public String path;
        public String serverAddress;

        public DriverLibraryClonerArgs(String[] args)
        {
            shouldExport = false;
            shouldImport = false;
            shouldOverwriteProfiles = false;
            path = null;
            serverAddress = null;
            // ToList copies the array, so RemoveFirstArgument consumes the copy and leaves the
            // caller's args intact. Validation runs only after every argument is consumed.
            ParseArguments(args.ToList());
            ValidateArgs();
        }

        private void ValidateArgs()
        {
            // Exactly one mode is required, and both the server address and the path must be
            // given. -overwriteProfiles is accepted in either mode, but only the import path reads
            // it.
            if (shouldExport && shouldImport)
            {
                throw new SyntaxException("Both -import and -export were used, chose one");
            }
            if (!shouldExport && !shouldImport)
            {
                throw new SyntaxException("Neither -import nor -export were used, chose one");
            }
            if (serverAddress == null)
            {
                throw new SyntaxException("Missing parameter: serverAddress");
            }
            if (path == null)
            {
                throw new SyntaxException("Missing parameter: path");
            }

        }
        private static String RemoveFirstArgument(IList<String> argsList)
        {
            // A value option given as the last argument, such as a trailing "-path", lands here
            // and is reported as a syntax error.
            if (argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }
            String ret = argsList[0];
            argsList.RemoveAt(0);
            return ret;
        }
        private void ParseArguments(IList<String> argsList)
        {
            // Arguments are consumed front to back. Options that take a value pull the next
            // argument as well. Matching ignores case, so "-Path" and "-path" are the same option.
            // A repeated value option keeps its last value.
            while (argsList.Count > 0)
            {
                var arg = RemoveFirstArgument(argsList);
                switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
                {
                    case "-export":
                        shouldExport = true;
                        break;
                    case "-import":
                        shouldImport = true;
                        break;
                    case "-path":
                        path = RemoveFirstArgument(argsList);
                        break;
                    case "-serveraddress":
                        serverAddress = RemoveFirstArgument(argsList);
                        break;
                    case "-overwriteprofiles":
                        shouldOverwriteProfiles = true;
                        break;
                    default:
                        throw new SyntaxException(string.Format("Unexpected parameter: {0}", arg));
                }
            }
        }
    }

    [PublicTool]
    public class DriverLibraryCloner
    {
        private const String FolderHierarchyFile = "folders.bin";
        private const String RulesFile = "rules.bin";
        private const String DriversDirectory = "Drivers";

        /// <summary>
        /// Each entry pairs a profile with the folders it is attached to. Export fills the list
        /// from the server. Import replaces it with the list read from rules.bin.
        /// </summary>
        private IList<KeyValuePair<ProfileInfo, IList<FolderInfo>>> driverLibraryProfiles;
        private IAdminApi adminApi;
        private String path;
        private String driversDirectory;
        /// <summary>
        /// Filesystem path of the volume named by the "serviceFilesVolumeId" config parameter; it
        /// is mounted as mountedFs.
        /// </summary>
        private String storage;
        private bool shouldExport;
        private bool shouldOverwirteProfiles;
        private IDedupFileSystem mountedFs;
        /// <summary>
        /// Always 2. It is the length of a drive prefix such as "C:", which is stripped from
        /// manifest file paths.
        /// </summary>
        private readonly int DrivePreifxLenght = "C:".Length;
        /// <summary>
        /// Maps a driver logical id to the Drivers subfolders it has already been extracted into,
        /// so no driver is written twice into one folder.
        /// </summary>
        private Dictionary<String, HashSet<String>> logicalIdToFolder;
        /// <summary>
        /// Shared by ExtractDriver and ExtractEntry. It is only open inside ExportDriverLibrary's
        /// using block.
        /// </summary>
        private TextWriter outputLog;

        public DriverLibraryCloner(IAdminApi adminApi, bool shouldExport, bool shouldOverwriteProfiles, String path)
        {
            this.adminApi = adminApi;
            string serviceFilesVolumeIdStr = adminApi.GetConfigParam("serviceFilesVolumeId");
            // The config value must parse as an integer, or Convert throws. The first volume
            // returned supplies the storage path.
            this.storage = adminApi.GetVolumes(new[] { Convert.ToInt32(serviceFilesVolumeIdStr) })[0].Path;
            this.shouldExport = shouldExport;
            this.shouldOverwirteProfiles = shouldOverwriteProfiles;
            this.path = path;
            driverLibraryProfiles = new List<KeyValuePair<ProfileInfo, IList<FolderInfo>>>();
            logicalIdToFolder = new Dictionary<String, HashSet<String>>();
            // The target folder is created before ParamsSanity runs. On export, the folder
            // therefore already exists when it is checked, and the check that decides is whether
            // it holds files.
            CreateTargetFolder();
            this.driversDirectory = Path.Combine(path, DriversDirectory);
            ParamsSanity();
            // Mounting happens last, so bad paths or a missing import file fail before the volume
            // is touched.
            MountFileSystem();
        }
        public DriverLibraryCloner(IAdminApiProxy adminApi, bool shouldExport, String path) : this(adminApi, shouldExport, false, path) { }

        private void CreateTargetFolder()
        {
            if (shouldExport && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private void MountFileSystem()
        {
            this.mountedFs = VolumeMountingUtils.MountVolume(new NativeFileSystem(ToolsEntryPoint.ThreadPool), storage);
        }

        private void ParamsSanity()
        {
            if (shouldExport && !Directory.Exists(path))
            {
                throw new SyntaxException(String.Format("Unable to export drivers (non-existing target folder '{0}')", path));
            }
            // Only files directly in the folder count; subdirectories do not block an export.
            if (shouldExport && Directory.Exists(path) && Directory.GetFiles(path).Any())
            {
                String[] files = Directory.GetFiles(path);
                throw new SyntaxException(String.Format("Unable to export drivers (non-empty target folder '{0}' files are: {1})", path, String.Join(", ", files)));
            }
            // An import needs all three parts of an export: the Drivers directory, rules.bin and
            // folders.bin.
            if (!shouldExport && !Directory.Exists(Path.Combine(path, DriversDirectory)))
            {
                throw new SyntaxException(String.Format("No drivers to import (missing '{0}' directory)", Path.Combine(path, DriversDirectory)));
            }
            if (!shouldExport && !File.Exists(Path.Combine(path, RulesFile)))
            {
                throw new SyntaxException(String.Format("No rules to import (missing '{0}' file)", Path.Combine(path, RulesFile)));
            }
            if (!shouldExport && !File.Exists(Path.Combine(path, FolderHierarchyFile)))
            {
                throw new SyntaxException(String.Format("No rules to import (missing '{0}' file)", Path.Combine(path, FolderHierarchyFile)));
            }
        }

        public static void Main(string[] args)
        {
            try
            {
                var clonerArgs = new DriverLibraryClonerArgs(args);
                var adminApi = Utils.ConnectToServer(clonerArgs.serverAddress, Console.Out);
                new DriverLibraryCloner(adminApi, clonerArgs.shouldExport, clonerArgs.shouldOverwriteProfiles, clonerArgs.path).Go();
                Utils.SafeCloseConnection(adminApi);
            }
            catch (SyntaxException se)
            {
                Console.Out.WriteLine(se.Message);
                Usage();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0}",typeof(DriverLibraryCloner).Name);
            Console.Out.WriteLine("\t-serverAddress [Management Server Address]");
            Console.Out.WriteLine("\t-Path [full directory path]");
            Console.Out.WriteLine("\t-import \tImport driver library and rules");
            Console.Out.WriteLine("\t-export \tExport driver library and rules ");
            Console.Out.WriteLine("\t-overwriteProfiles \tIf Imported profile alreadt exists overwrite it");
        }

        public void Go() 
        {
            if (shouldExport)
            {
                ExportDriverLibrary();
               ExportDriverRules();
               ExportFolderHierarchy();
            }
            else
            {
                ImporDriverLibrary();
                ImportDriverRules();
            }
            Console.Out.WriteLine("Done");
            
        }

        private void ExportFolderHierarchy()
        {
            Console.Out.WriteLine("Exporting folder Hierarchy");
            Serialize(adminApi.ListAllFolders(), Path.Combine(path, FolderHierarchyFile));
        }

        private void ImporDriverLibrary()
        {
            Console.Out.WriteLine("Imporintg drivers");
            var taskInfo = adminApi.ImportDrivers(driversDirectory, null, true);
            Console.Out.WriteLine("Waiting for import to complete");
            // Polls every five seconds for as long as the task reports Running. Any other status
            // ends the wait, and the rule import runs afterwards either way.
            while (taskInfo.StatusCode.Equals(TaskStatusCode.Running))
            {
                Console.Out.Write(".");
                Thread.Sleep(5000);
                taskInfo = adminApi.GetTasks(new List<TaskId> { taskInfo.TaskId })[0];
            }
            Console.Out.WriteLine();
        }

        private void ImportDriverRules()
        {
            Console.Out.WriteLine("Importing rules");
            ReadDriverLibraryProfile();
            var oldFolderHierarchy = GetOldFolderHierarchy();
            var currentFolderHierarchy = new HashSet<FolderInfo>(adminApi.ListAllFolders());
            var folderMap = new Dictionary<FolderId, FolderId>();
            // folderMap starts empty and ends up holding each old folder id that could be matched,
            // mapped to the id of the matching current folder.
            BuildFolderMap(currentFolderHierarchy, oldFolderHierarchy, folderMap);
            ImportDriverRules(folderMap);   
        }

        private void ImportDriverRules(IDictionary<FolderId, FolderId> folderMap)
        {
            
            foreach (var profileInfo in driverLibraryProfiles)
            {
                var folders = profileInfo.Value;
                // Folders whose old id was never mapped are dropped without a message. A profile
                // whose folders all failed to map is still added, with an empty folder list.
                var intersect = folders.Where((folderInfo => folderMap.ContainsKey(folderInfo.FolderId)));
                var newFolders = intersect.Select((folderInfo => folderMap[folderInfo.FolderId])).ToList();
                AddProfile(profileInfo.Key, newFolders);
            }

        }

        private void AddProfile(ProfileInfo profileInfo, IList<FolderId> newFolders)
        {
            try
            {
                if (shouldOverwirteProfiles)
                {
                    // When overwriting, removing the profile first by name lets the add succeed on
                    // a name that already exists. A failed removal, for example for a profile that
                    // does not exist yet, is printed, and the add still goes ahead.
                    try
                    {
                        adminApi.RemoveProfileByName(profileInfo.Name);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("failed to delete: {0}, reason: {1}", profileInfo.Name, e.Message);
                    }
                }
                adminApi.AddProfile(profileInfo.Name, profileInfo.Description, profileInfo.Filter, newFolders);
            }
            catch (FaultException<ManagementServerFaultCode> e)
            {
                Console.Out.WriteLine(e.Detail);
            }
           
        }

        private static void BuildFolderMap(HashSet<FolderInfo> currentFolderHierarchy, HashSet<FolderInfo> oldFolderHierarchy, IDictionary<FolderId, FolderId> folderMap)
        {
            var ignoreSet = new HashSet<FolderId>();
            // The query is lazy, so the filter is checked again as iteration reaches each folder.
            // Ancestors that recursive calls already mapped are skipped when iteration reaches
            // them, so they are not added a second time.
            var intersect = oldFolderHierarchy.Where(folderInfo => !folderMap.ContainsKey(folderInfo.FolderId));
            foreach (var folder in intersect)
            {
                AddFolderToMap(folder, currentFolderHierarchy, oldFolderHierarchy, folderMap, ignoreSet);
            }
        }

        private static void AddFolderToMap(FolderInfo oldFolder, IEnumerable<FolderInfo> currentFolderHierarchy, HashSet<FolderInfo> oldFolderHierarchy, IDictionary<FolderId, FolderId> folderMap, HashSet<FolderId> ignoreSet)
        {
            FolderInfo newParentFolder, newFolder, oldParentFolder;
            try
            {
                
                
                // Single throws InvalidOperationException when zero or several current folders
                // match. The catch below turns either case into an ignored folder.
                if (oldFolder.Parent == null)
                {
                    newParentFolder = currentFolderHierarchy.Single(folder => folder.Parent == null && folder.Name == oldFolder.Name);
                    folderMap.Add(oldFolder.FolderId, newParentFolder.FolderId);
                    return;
                }

                if (folderMap.ContainsKey(oldFolder.Parent))
                {
                    //the parentId is contained in the new Folder hierarchy just add him to the folderMap
                    newFolder = currentFolderHierarchy.Single((folder => folderMap[oldFolder.Parent].Equals(folder.Parent) && folder.Name == oldFolder.Name));
                    folderMap.Add(oldFolder.FolderId, newFolder.FolderId);
                    return;
                }


                //else is not in the new Hierarchy, get him from the old one and add him recursively
                oldParentFolder = oldFolderHierarchy.Single((folder => folder.FolderId.Equals(oldFolder.Parent)));
                // A folder whose parent could not be matched cannot be matched either, so it is
                // ignored and a message is printed for it.
                if (ignoreSet.Contains(oldParentFolder.FolderId))
                {
                    AddToIgnoreSet(oldFolder, oldFolderHierarchy, ignoreSet);
                    return;
                }
                AddFolderToMap(oldParentFolder, currentFolderHierarchy, oldFolderHierarchy, folderMap, ignoreSet);

                // This retry either finds the parent mapped and matches by name, or finds the
                // parent ignored and ignores this folder too.
                AddFolderToMap(oldFolder, currentFolderHierarchy, oldFolderHierarchy, folderMap, ignoreSet);
            }
            catch (InvalidOperationException)
            {
                // The folder may already be in the ignore set from a deeper call. In that case no
                // second failure message is printed.
                if (ignoreSet.Contains(oldFolder.FolderId))
                {
                    return;
                }
                AddToIgnoreSet(oldFolder, oldFolderHierarchy, ignoreSet);
            }

        }

        private static void AddToIgnoreSet(FolderInfo oldFolder, HashSet<FolderInfo> oldFolderHierarchy, HashSet<FolderId> ignoreSet)
        {
            WriteFailedImport(oldFolder, oldFolderHierarchy);
            ignoreSet.Add(oldFolder.FolderId);
        }

        private static void WriteFailedImport(FolderInfo oldFolder, IEnumerable<FolderInfo> oldFolderHierarchy)
        {
            Console.Out.Write("Failed to import: '");
            WriteFailedImportRecursion(oldFolder, oldFolderHierarchy);
            Console.Out.WriteLine("' Probably didn't contain a .inf file");
        }

        /// <summary>
        /// Recursing to the root before writing prints the path top-down. Root &gt; A &gt; B prints
        /// "Root\A\B\" when the separator is '\'.
        /// </summary>
        private static void WriteFailedImportRecursion(FolderInfo oldFolder, IEnumerable<FolderInfo> oldFolderHierarchy)
        {
            if (oldFolder.Parent == null)
            {
                Console.Out.Write(oldFolder.Name + Path.DirectorySeparatorChar);
                return;
            }
            WriteFailedImportRecursion(oldFolderHierarchy.Single(folder => folder.FolderId.Equals(oldFolder.Parent)), oldFolderHierarchy);
            Console.Out.Write(oldFolder.Name + Path.DirectorySeparatorChar);
        }

        private HashSet<FolderInfo> GetOldFolderHierarchy()
        {
            FileStream f = File.OpenRead(Path.Combine(path, FolderHierarchyFile));
            // The binder limits the types the stream may contain. The cast expects the list that
            // ExportFolderHierarchy wrote.
            BinaryFormatter binForm = new BinaryFormatter { Binder = new ExportedTypesBinder() };
            var ret = new HashSet<FolderInfo>((IList<FolderInfo>)binForm.Deserialize(f));
            f.Close();
            return ret;
        }

        private void ReadDriverLibraryProfile()
        {
            FileStream f = File.OpenRead(Path.Combine(path, RulesFile));
            BinaryFormatter binForm = new BinaryFormatter { Binder = new ExportedTypesBinder() };
            // The cast must match the List type that export serialized, which is the list built in
            // the constructor and filled by AddAllDriverRules.
            driverLibraryProfiles = (List<KeyValuePair<ProfileInfo, IList<FolderInfo>>>)binForm.Deserialize(f);
            f.Close();
        }

        private void ExportDriverRules()
        {
            Console.Out.WriteLine("Exporting driver rules");
            AddAllDriverRules();
            WriteAllDriverRules();
        }

        private void WriteAllDriverRules()
        {
            Serialize(driverLibraryProfiles, Path.Combine(path, RulesFile));
        }

        private void Serialize(object serializeMe, String filePath)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // File.Create overwrites any existing file at filePath. Only reading goes through
            // ExportedTypesBinder; writing uses the plain formatter.
            FileStream f = File.Create(filePath);
            BinaryFormatter binForm = new BinaryFormatter();
            binForm.Serialize(f, serializeMe);
            f.Close();
        }

        private void AddAllDriverRules()
        {
            var pageProperties = new PageProperties { PageSize = 200 };
            AddProfileFilter(pageProperties);
            QueryPage<ProfileInfo> queryPage;
            // At least one page is always fetched. The loop stops once the incremented index
            // passes the page count from the most recent response. If indexes start at 1 and there
            // are three pages, the index reaches 4 after page 3 and the loop ends.
            do
            {
                queryPage = adminApi.NextProfiles(pageProperties);
                foreach (var profileInfo in queryPage.Elements)
                {

                    driverLibraryProfiles.Add(new KeyValuePair<ProfileInfo, IList<FolderInfo>>(
                            profileInfo,
                            adminApi.ListProfileFolders(profileInfo.ProfileId)));
                }
                ++pageProperties.PageIndex;
            } while (pageProperties.PageIndex <= queryPage.PageCount);
        }

        private static void AddProfileFilter(PageProperties pageProperties)
        {
            // An existing filter on the page properties is wrapped inside a new AND expression.
            // The previous filter is kept, not replaced.
            FilterAndExpression filter = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filter.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filter;
        }

        private void ExportDriverLibrary()
        {
            Console.Out.WriteLine("Exporting driver library");
            var pageProperties = new PageProperties { PageSize = 200 };
            AddDriverFilter(pageProperties);
            // The log file is created inside the export folder after ParamsSanity has checked that
            // folder. outputLog must not be used once this block ends.
            using (outputLog = new StreamWriter(StringUtils.ConcatPath(path, "SisExtract.txt")))
            {
                QueryPage<DriverInfo> queryPage;
                do
                {
                    queryPage = adminApi.NextDrivers(pageProperties);
                    foreach (var driverInfo in queryPage.Elements)
                    {
                        // Each listed driver is read again by its id, and that result, including
                        // its folder list, is what ExportDriver extracts.
                        ExportDriver(adminApi.GetDriverInfo(driverInfo.DriverId));
                    }
                    ++pageProperties.PageIndex;
                } while (pageProperties.PageIndex <= queryPage.PageCount);
            }
            
        }
        private void ExportDriver(DriverInfo driver)
        {
            // A driver attached to several folders is extracted once into each of them, and each
            // folder gets its own copy under Drivers.
            foreach (var folder in driver.Folders)
            {
                
                if (!GetLogialIdToFolder(driver.LogicalId).Contains(folder))
                {
                    var remotePath = StringUtils.ConcatPath("ServiceFiles\\", "Drv\\", driver.LogicalId);
                    var dest = StringUtils.ConcatPath(driversDirectory,folder);
                    ExtractDriver(remotePath, dest, driver.LogicalId);
                    // The key is guaranteed to exist, because GetLogialIdToFolder inserted an
                    // empty set on the first lookup for this logical id.
                    logicalIdToFolder[driver.LogicalId].Add(folder);
                }
                
            }
        }

        private HashSet<String> GetLogialIdToFolder(String logicalId)
        {

            if (!logicalIdToFolder.ContainsKey(logicalId))
            {
                // The assignment expression stores the new set and returns it in one step.
                return logicalIdToFolder[logicalId] = new HashSet<string>();
            }
            return logicalIdToFolder[logicalId];
        }

        private void ExtractDriver(String remotePath, String dest, String logicalId)
        {
            var fileOpener = CreateDriverCombinedFileOpener(remotePath);
            var manifestPath = StringUtils.ConcatPath(remotePath, StaticUtils.GetDriverManifestPath(logicalId));
            IStreamingManifest sm = BinaryStreamingManifest.GetBinaryStreamingManifest(mountedFs, manifestPath);
            int exceptionCount = 0;
            // A failing entry is logged and counted but does not stop the driver. Its remaining
            // files are still extracted.
            foreach (ManifestNode node in sm)
            {
                try
                {
                    ExtractEntry(fileOpener, node, dest, remotePath);
                }
                catch (Exception e)
                {
                    string exceptionMessage = string.Format("Failed extracting from: {0}, node: {1}\r\n Exception: {2}",
                            logicalId, node, e.Message);
                    ++exceptionCount;
                    outputLog.WriteLine(exceptionMessage);
                }
            }
            if (exceptionCount > 0)
            {
                Console.WriteLine("Driver extraction completed with warnings. {0} files reported warnings.", exceptionCount);
            }
        }

        private void ExtractEntry(CombinedFileOpener fileOpener, ManifestNode manifestNode, String dest, String remotePath)
        {
            // Only file nodes are copied; every other node type is skipped.
            if (manifestNode.Type != EntryType.File)
            {
                return;
            }
            var fileEntry = (FileEntry)manifestNode;
            // This local shadows the export path field inside this method.
            var path = fileEntry.Path;
            using (var fs = fileOpener.OpenDataAccessStream(fileEntry.ToFileProperties(null)))
            {
                // Example: "C:\Windows\inf\x.inf" loses its first two characters and becomes
                // "\Windows\inf\x.inf", which is then joined under dest.
                string targetPath = StringUtils.ConcatPath(dest, GetFilePathWithoutDrivePrefix(path));
                SisExtract.CopyStreamToLocal(fs, targetPath,outputLog, true);
            }
        }

        private String GetFilePathWithoutDrivePrefix(String filePath)
        {
            // The first two characters are removed whatever they are. A path shorter than two
            // characters makes Substring throw, and ExtractDriver logs that as a failed entry.
            return filePath.Substring(DrivePreifxLenght);
        }

        private CombinedFileOpener CreateDriverCombinedFileOpener(String remotePath)
        {
             // The driver file opener reads from a file system rooted at the driver's remote path.
             // The combined opener built on it also uses the mounted volume.
             IFileOpener opener = new DriverAndUsmtFileOpener(new MountedFileSystem(mountedFs, remotePath), "c:\\", null);
            return new CombinedFileOpener(opener, mountedFs);
        }
        private static void AddDriverFilter(PageProperties pageProperties)
        {
            FilterAndExpression filter = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filter.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filter;
        }

        /// <summary>
        /// Admits only the types the export writes: the folder and profile lists, the profiles'
        /// filters and the plain values a filter holds. Any other type in the files is refused.
        /// </summary>
        private sealed class ExportedTypesBinder : SerializationBinder
        {
            /// <summary>
            /// Generic types are listed by their open definitions. Their type arguments are checked
            /// one by one in IsExported.
            /// </summary>
            private static readonly HashSet<Type> ExportedTypes = new HashSet<Type>
            {
                typeof(List<>), typeof(IList<>), typeof(KeyValuePair<,>),
                typeof(FolderInfo), typeof(FolderId), typeof(ProfileInfo), typeof(ProfileId),
                typeof(FilterExpression), typeof(FilterAndExpression), typeof(FilterOrExpression), typeof(FilterNandExpression), typeof(FilterNorExpression),
                typeof(FilterDescription), typeof(QueryFilterOperator),
                typeof(String), typeof(DateTime), typeof(Guid), typeof(Decimal), typeof(TimeSpan)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // The assembly is resolved by its simple name only. A type that cannot be found is
                // refused the same way as a type that is not allowed.
                Type type = Type.GetType(typeName + ", " + assemblyName, name => Assembly.Load(name.Name), null);
                if (type == null || !IsExported(type))
                {
                    throw new SerializationException(String.Format("Unexpected type '{0}' in the exported files", typeName));
                }
                return type;
            }

            private static bool IsExported(Type type)
            {
                if (type.IsArray)
                {
                    return IsExported(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    // Example: List<KeyValuePair<ProfileInfo, IList<FolderInfo>>> passes because
                    // List<>, KeyValuePair<,>, ProfileInfo, IList<> and FolderInfo are each
                    // allowed.
                    return ExportedTypes.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsExported);
                }
                // Primitive types such as int and bool pass without being listed.
                return type.IsPrimitive || ExportedTypes.Contains(type);
            }
        }
    }
}
