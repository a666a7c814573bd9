/*
 * Adds a list of CVDs, named in a text file, to a static collection on a management server,
 * creating the collection when none of that name exists. Main parses three arguments, then Go runs
 * the steps in a fixed order: read names from the file, connect, resolve every name to exactly one
 * id through AdminApiHelper's cached listings, and only if no name failed, fetch or create the
 * collection and add the ids in one call. A missing input file or a wrong argument count ends the
 * process with exit code -1, and a failed lookup makes Main return -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Net;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common;

using StreamReader = System.IO.StreamReader;
using File = System.IO.File;

namespace Ralsalia.Server.Tools.AddToCollection {
  [PublicTool("Utilities", "Add CVDs to new or existing static collection")]
  public class AddToCollection {
    private ArgsParser args;
    private IAdminApi adminApi;
    private AdminApiHelper adminApiHelper;

    List<String> cvdNames = new List<string>();
    Dictionary<string, List<PvdId>> cvdNameToIdMap = new Dictionary<string, List<PvdId>>();
    /// <summary>
    /// Resolved ids in file order with duplicates removed; CvdNamesToIds fills it and Go sends it
    /// to the server.
    /// </summary>
    List<PvdId> cvdIds = new List<PvdId>();
    public AddToCollection(ArgsParser args) {
      this.args = args;
    }

    public static int Main(string[] args) {
      var argsParser= new ArgsParser(args);
      var tool = new AddToCollection(argsParser);
      return tool.Go() ? 0 : -1;
    }

    public bool Go() {
      Console.WriteLine("\nAdd to collection.");

      Console.WriteLine("Parsing input file: {0}", args.cvdListFile);
      cvdNames = LoadCvdListFromFile();
      
      Console.WriteLine("Connecting to mgmt server at: {0}", args.mgmtServerAddress);
      adminApi = ConnectToServer(args.mgmtServerAddress);
      adminApiHelper = new AdminApiHelper(adminApi);

      Console.WriteLine("Verifying all cvds exist");
      // Every name is checked before anything is written, so a single unknown or ambiguous name
      // leaves the server's collections untouched.
      var errors = CvdNamesToIds();
      if (errors.Count > 0) {
        Console.Error.WriteLine("** Errors found while verifying cvds. Collection not created:");
        foreach (var error in errors) {
          Console.WriteLine(error);
        }
        return false;
      }

      // The description is passed as null, and an existing collection is reused as is.
      var theCollection = CreateCollectionIfNotExist(args.collectionName, null);
      Console.WriteLine("Add cvds to collection: {0}", args.collectionName);

      AddCvdIdsToCollection(theCollection, cvdIds);
      Console.WriteLine("\n{0} cvds added to collection - '{1}', Successfully", cvdIds.Count, args.collectionName);
      return true;
    }

    private void AddCvdIdsToCollection(CollectionId collectionId, List<PvdId> cvdIds) {
      adminApi.AddCvdsToCollection(collectionId, cvdIds);
    }

    private CollectionId CreateCollectionIfNotExist(string collectionName, string desc) {
      // GetCollection builds the helper's name cache on its first call, so the second lookup in
      // the else branch is answered from that cache without another server round trip.
      if (adminApiHelper.GetCollection(collectionName) == null) {
        return adminApi.AddCollection(collectionName, desc, null);
      } else {
        return adminApiHelper.GetCollection(collectionName);
      }
    }

    /// <summary>
    /// Ends the whole process at once with exit code -1, so callers never see it return.
    /// </summary>
    private static void ErrorAndExit(string fmt, params object[] arg) {
      Console.Error.WriteLine(fmt, arg);
      Environment.Exit(-1);
    }

    /// <summary>
    /// Each line is trimmed, lines starting with '#' are skipped, and only the text before the
    /// first comma is kept; for example '  pc-01 , x' yields 'pc-01', while ', pc-02' is skipped
    /// because its first field is empty.
    /// </summary>
    private List<string> LoadCvdListFromFile() {
      var cvdNames = new List<string>();
      if (!File.Exists(args.cvdListFile)) {
        ErrorAndExit("** Error: Input cvd file doesn't exist.");
      }

      using (var sr = new StreamReader(args.cvdListFile)) {
        var lineNum = 0;
        String line;
        while ((line = sr.ReadLine()) != null) {
          lineNum++;
          line = line.Trim();
          if (line.StartsWith("#")) {
            // skip comment
            continue;
          }

          var values = line.Split(',');
          if (values.Length < 1) {
            // skip empty lines
            continue;
          }

          if (values[0].Trim().Length == 0) {
            // skip empty 
            continue;
          }

          cvdNames.Add(values[0].Trim());
        }
      }

      return cvdNames;
    }
    // returns list of errors while looking for cvd names (if any)
    private List<String> CvdNamesToIds() {
      var errors = new List<string>();
      foreach (var cvdName in cvdNames) {
        PvdId[] cvdId = adminApiHelper.GetCvdIds(cvdName);
        if (cvdId.Length == 0) {
          errors.Add (string.Format("Cvd: {0} cannot be found in server", cvdName));
        } else {
          if (cvdId.Length != 1) {
            var sb = new StringBuilder();
            foreach (var id in cvdId) {
              sb.Append(id.Id).Append(", ");
            }
            errors.Add(string.Format("Cvd: {0} cannot be uniquely identified. Server has several Ids for this cvd name: {1}", cvdName, sb.ToString()));
          }

          if (!cvdIds.Contains(cvdId[0])) {
            // add id to our cvd list only if it wasn't already added
            cvdIds.Add(cvdId[0]);
          }
        }
      }

      return errors;
    }

    private IAdminApi ConnectToServer(string mgmtServerAddress) {
      // NetUtils turns the address argument into a full management address before the proxy is
      // built.
      return new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
    }


    /// <summary>
    /// Holds the three positional arguments; any count other than three prints usage and exits with
    /// -1 from inside the constructor.
    /// </summary>
    public class ArgsParser {
      public String mgmtServerAddress;
      public String collectionName;
      public String cvdListFile;

      public static void UsageAndExit() {
        Console.WriteLine("\n{0} - Add cvds to EvteTo Mirage server collection", typeof(AddToCollection).Name);
        Console.WriteLine("Usage: {0} <mgmt server address> <collection name> <cvd file>", typeof(AddToCollection).Name);
        Console.WriteLine("\nNotes:");
        Console.WriteLine("1. <collection name> - the name of the new collection. Can exist before running the script, if missing, the collection is first created");
        Console.WriteLine("2. <cvd file> - path to a comma-separated file (csv). First entry in each line is cvd name. Ignore empty lines and lines beginning with a '#' character");
        Console.WriteLine("3. The cvds in <cvd file> are added to the collection - if cvd was already part of the collection, nothing happens.");
        Console.WriteLine("\nFor example:");
        Console.WriteLine("{0} srvr1 30-Oct-11_firstCollection cvdNameList.txt", typeof(AddToCollection).Name);

        Environment.Exit(-1);
      }
      public ArgsParser(string[] args) {
        if (args.Length != 3) {
          Console.Error.WriteLine("** Wrong number of arguments.");
          UsageAndExit();
        }

        mgmtServerAddress = args[0];
        collectionName =args[1];
        cvdListFile = args[2];
      }
    }
  }
}
