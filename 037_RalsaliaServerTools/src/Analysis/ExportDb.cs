/*
 * Reads an exported server database through the ExportDbParser base and turns its rows into typed,
 * cross-linked objects held in public dictionaries keyed by id. Parse builds an instance.
 * ParseInternal then runs the base parse to fill Tables and reads the tables in a fixed order:
 * event codes, volumes, Pvd, Transactions, DataTransaction, SubTransaction, BaseImage,
 * ContainerObjects and Container. The order matters because later rows look up objects built
 * earlier, such as a Pvd's volume, a subtransaction's data transaction and a container's
 * characteristics XML. Two final passes over the Pvd and subtransaction dictionaries fill in base
 * images, machine and user names, and Pvd links. A failure anywhere in the table reading is
 * rethrown with the current table name, row count and row contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;

namespace Ralsalia.Server.Tools.Analysis
{
    /// <summary>
    /// Provides an access to server DB. It enables a custom query on relational objects.
    /// </summary>
    public class ExportDb : ExportDbParser
    {
        /// <summary>
        /// DateTime.ParseExact is called with the invariant culture, so '/' and ':' stand for those
        /// literal separators. Example: "03/15/2020 14:05:09" parses on any machine culture.
        /// </summary>
        public static string DateFormat = "MM/dd/yyyy HH:mm:ss";

        /// <summary>
        /// Maps a PvdId to a relevant Pvd object.
        /// </summary>
        public Dictionary<PvdId, PvdEx> PvdTable
        { get; set; }
        /// <summary>
        /// Maps a ContainerId to a relevant Container information object.
        /// </summary>
        public Dictionary<ContainerId, Container> ContainerTable
        { get; set; }
        /// <summary>
        /// Maps Container characteristics objects Ids to the objects.
        /// </summary>
        public Dictionary<long, ContainerObjects> ContainerObjectsTable
        { get; set; }
        /// <summary>
        /// Maps a BaseImageId to a relevant BaseImage object.
        /// </summary>
        public Dictionary<int, BaseImage> BaseImageTable
        { get; set; }
        /// <summary>
        /// Maps a SubTransactionId to a relevant SubTransaction object.
        /// </summary>
        public Dictionary<long, SubTransactionEx> SubTransactionTable
        { get; set; }
        /// <summary>
        /// Maps a TransactionId to a relevant TransactionInfo object.
        /// </summary>
        public Dictionary<TransactionId, TransactionInfoEx> TransactionTable
        { get; set; }
        /// <summary>
        /// Maps a DataTransactionId to a relevant DataTransaction object.
        /// </summary>
        public Dictionary<long, DataTransactionEx> DataTransactionTable
        { get; set; }
        /// <summary>
        /// Maps a VolumeId to a relevant Volume object.
        /// </summary>
        public Dictionary<int, Volume> VolumeTable
        { get; set; }
        /// <summary>
        /// Maps EventIds to a relevant short event code.
        /// Allows the users to present the short description or long description
        /// (For audit UI).
        /// </summary>
        public Dictionary<int, string> ShortEventCodes
        { get; set; }
        /// <summary>
        /// Maps event ids to the long event text and is filled from the LongEventCodes table the
        /// same way ShortEventCodes is filled. When an id repeats, the value from the later row is
        /// kept.
        /// </summary>
        public Dictionary<int, string> LongEventCodes
        { get; set; }
        /// <summary>
        /// When set to True the parsing ignores any CC data.
        /// </summary>
        public bool isExcludeCC;
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="src">the TextReader to read the DB content from</param>
        protected ExportDb(TextReader src, bool isExcludeCC) : base(src)
        {
            // Every dictionary starts empty and is filled only by ParseInternal. Cross-table
            // lookups there depend on that method's fixed order, not on anything set at
            // construction.
            PvdTable = new Dictionary<PvdId, PvdEx>();
            BaseImageTable = new Dictionary<int, BaseImage>();
            ContainerTable = new Dictionary<ContainerId, Container>();
            ContainerObjectsTable = new Dictionary<long, ContainerObjects>();
            SubTransactionTable = new Dictionary<long, SubTransactionEx>();
            TransactionTable = new Dictionary<TransactionId, TransactionInfoEx>();
            DataTransactionTable = new Dictionary<long, DataTransactionEx>();
            VolumeTable = new Dictionary<int, Volume>();
            ShortEventCodes = new Dictionary<int, string>();
            LongEventCodes = new Dictionary<int, string>();
            // Stored before any parsing runs because TryParsingContainerCharacteristics checks it
            // for each Container row.
            this.isExcludeCC = isExcludeCC;
        }
        /// <summary>
        /// Static factory method accepts the TextReader with DB content.
        /// It reads the content, constructs and maps the relevant objects. 
        /// </summary>
        /// <param name="src">TextReader</param>
        /// <returns>New instance of the ExportDb</returns>
        public static ExportDb Parse(System.IO.TextReader src)
        {
            // Includes container characteristics by default, so each Container row's
            // ContainerObjectsId must be numeric and present in ContainerObjectsTable, or the
            // parse fails.
            return Parse(src, false);
        }
        public static ExportDb Parse(System.IO.TextReader src, bool isExcludeCC)
        {
            // The constructor is protected, so this overload is the public way to get an instance.
            // The dictionaries stay empty until ParseInternal has run.
            var db = new ExportDb(src, isExcludeCC);
            db.ParseInternal();
            return db;
        }
        /// <summary>
        /// converts row of strings to a printable string.
        /// seperates the cells by a comma.
        /// </summary>
        /// <param name="row">array of strings</param>
        /// <returns>string</returns>
        protected static string RowToString(object[] row)
        {
            // A null row gives an empty string. Otherwise each element, including the last, is
            // followed by a comma, and a null element contributes only the comma. For example,
            // {"a", 5, null} gives "a,5,,".
            string str = "";
            if (row == null)
            {
                return str;
            }

            foreach (var elem in row)
            {
                str += elem + ",";
            }

            return str;
        }

        #region parsing helpers

        /// <summary>
        /// Returns defaultVal for any input int.Parse rejects, including null, empty text,
        /// non-digits and values outside the int range. For example, ParseInt("", 0) is 0 and
        /// ParseInt(" 42", 0) is 42, because int.Parse allows surrounding whitespace.
        /// </summary>
        private static int ParseInt(string val, int defaultVal)
        {
            int res = defaultVal;
            try
            {
                res = int.Parse(val);
            }
            catch (Exception)
            {
            }

            return res;
        }
        /// <summary>
        /// Strict variant. Any exception from the parser is wrapped in an ApplicationException
        /// whose message quotes the offending text. That exception then reaches ParseInternal's
        /// catch, which wraps it again with the table name and row.
        /// </summary>
        private static T ParseString<T>(string val, Func<string, T> parser)
        {
            try
            {
                return parser(val);
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Exception thrown while parsing: '{0}'", val), ex);
            }
        }
        /// <summary>
        /// Lenient variant. Any exception yields defaultVal, so a blank or malformed cell never
        /// stops parsing. For DateTime? targets the default can be a non-null date, as the Pvd
        /// LastUploadTime read shows.
        /// </summary>
        private static T ParseString<T>(string val, Func<string, T> parser, T defaultVal)
        {
            try
            {
                return parser(val);
            }
            catch (Exception)
            {
                return defaultVal;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the SubTransaction column is absent or the cell
        /// cannot be read. This lets an optional column be handed straight to the lenient
        /// ParseString.
        /// </summary>
        private string GetSubtranColumn(object[] row, string colName)
        {
            try
            {
                return row[GetColumnIndex("SubTransaction", colName)].ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves a column position through the base parser's Tables map. A missing table or
        /// column becomes an ApplicationException that names it. Any other failure is rethrown by
        /// the bare throw, which keeps its original stack trace. The table check comes first
        /// because reading the column map of a missing table would throw again inside the handler.
        /// </summary>
        private int GetColumnIndex(string tableName, string columnName)
        {
            try
            {
                return Tables[tableName].GetColumnMap()[columnName];
            }
            catch (Exception)
            {
                if (!Tables.ContainsKey(tableName))
                {
                    throw new ApplicationException("Missing Table: '" + tableName + "' - probably incompatibility between the tool version and DB version");
                }

                if (!Tables[tableName].GetColumnMap().ContainsKey(columnName))
                {
                    throw new ApplicationException("Missing Column: '" + columnName + "' in table: '" + tableName + "' - probably incompatibility between the tool version and DB version");
                }

                throw;
            }
        }

        #endregion

        /// <summary>
        /// Declared with new, so it hides the base method rather than overriding it. The typed
        /// dictionaries are filled only when the call goes through an ExportDb reference, as Parse
        /// does.
        /// </summary>
        protected new void ParseInternal()
        {
            // Must run first, because it fills Tables, which every lookup below reads.
            base.ParseInternal();

            // row, table and rowprint record the current position for the message built in the
            // catch block. row is incremented before each row is processed, so it counts data rows
            // from 1 within each table.
            long row = 0;
            string table = "";
            object[] rowprint = null;
            // Column positions are resolved once per table and reused for every row, so reading
            // each cell is a plain array index.
            int colId;
            int colVal;
            int colName;
            int colPvdFileCount;
            int colPvdByteCount;
            int colOsVer;
            int colLaptop;
            int colReference;
            int colPendingRemoval;
            int colUploadCounter;
            int colBiId;
            int colLastUploadTime;
            int colVolId;
            int colUploadTotalByteCount;
            int colUploadTotalByteDone;
            int colUploadTotalCount;
            int colUploadTotalDone;
            int colDownloadTotalByteCount;
            int colDownloadTotalByteDone;
            int colDownloadTotalCount;
            int colDownloadTotalDone;

            // A single try covers every table, so the first bad cell stops the whole parse. No
            // partially parsed instance is returned.
            try
            {
                // Populate the short events codes Map
                colId = Tables["ShortEventCodes"].GetColumnMap()["ID"];
                colVal = Tables["ShortEventCodes"].GetColumnMap()["Value"];
                row = 0;
                table = "ShortEventCodes";
                // Skip(1) leaves out the first row GetRows returns. Every table below is read the
                // same way.
                foreach (object[] r in Tables["ShortEventCodes"].GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    // int.Parse is strict here, so a non-numeric ID aborts the parse, and the
                    // error reports this table and row.
                    int id = int.Parse(r[colId].ToString());
                    string val = r[colVal].ToString();
                    // Assigning through the indexer means a repeated id overwrites the earlier
                    // entry instead of throwing. Every table below is filled this way.
                    ShortEventCodes[id] = val;
                }

                // Populate the long events codes Map
                colId = Tables["LongEventCodes"].GetColumnMap()["ID"];
                colVal = Tables["LongEventCodes"].GetColumnMap()["Value"];
                row = 0;
                table = "LongEventCodes";
                foreach (object[] r in Tables["LongEventCodes"].GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    int id = int.Parse(r[colId].ToString());
                    string val = r[colVal].ToString();
                    LongEventCodes[id] = val;
                }

                // Populate the Volumes Map
                colId = Tables["Volume"].GetColumnMap()["ID"];
                colName = Tables["Volume"].GetColumnMap()["Name"];
                row = 0;
                table = "Volume";
                foreach (object[] r in Tables["Volume"].GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    Volume volume = new Volume();
                    volume.Id = int.Parse(r[colId].ToString());
                    volume.Name = r[colName].ToString();
                    // VolumeTable must be complete before the Pvd loop, because that loop resolves
                    // each Pvd's VolumeId against it.
                    VolumeTable[volume.Id] = volume;
                }

                // Table PVD

                colId = GetColumnIndex("Pvd", "ID");
                // GetColumnIndex gives an error that names a missing column. The direct
                // GetColumnMap lookup used for VolumeId fails with whatever the column map throws,
                // reported only through the outer catch.
                colPvdFileCount = GetColumnIndex("Pvd", "PvdFileCount");
                colPvdByteCount = GetColumnIndex("Pvd", "PvdByteCount");
                colOsVer = GetColumnIndex("Pvd", "OsVersion");
                colVolId = Tables["Pvd"].GetColumnMap()["VolumeId"];
                colBiId = GetColumnIndex("Pvd", "ActualBaseImageId");
                colLaptop = GetColumnIndex("Pvd", "Laptop");
                colUploadCounter = GetColumnIndex("Pvd", "UploadCounter");
                colLastUploadTime = GetColumnIndex("Pvd", "LastUploadTime");
                colReference = GetColumnIndex("Pvd", "Reference");
                colPendingRemoval = GetColumnIndex("Pvd", "PendingRemoval");
                row = 0;
                table = "Pvd";
                foreach (object[] r in Tables["Pvd"].GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    PvdEx pvd = new PvdEx();
                    pvd.PvdId = PvdId.Parse(r[colId].ToString());
                    // File and byte counts use strict long.Parse. OsVersion, base image id,
                    // Laptop, UploadCounter, LastUploadTime and Reference fall back to 0, false or
                    // DateTime.MinValue when a cell does not parse.
                    pvd.PvdFileCount = long.Parse(r[colPvdFileCount].ToString());
                    pvd.PvdByteCount = long.Parse(r[colPvdByteCount].ToString());
                    pvd.OSVersion = ParseInt(r[colOsVer].ToString(), 0);
                    pvd.ActualBaseImageID = ParseInt(r[colBiId].ToString(), 0);
                    pvd.Laptop = ParseString<bool>(r[colLaptop].ToString(), bool.Parse, false);
                    // A blank or malformed LastUploadTime becomes DateTime.MinValue rather than
                    // null, even though the target is nullable.
                    pvd.LastUploadTime = ParseString<DateTime?>(r[colLastUploadTime].ToString(), val => { return DateTime.ParseExact(val, DateFormat, CultureInfo.InvariantCulture); }, DateTime.MinValue);
                    pvd.UploadCounter = ParseString<int>(r[colUploadCounter].ToString(), int.Parse, 0);
                    pvd.Reference = ParseString<bool>(r[colReference].ToString(), bool.Parse, false);
                    pvd.ActualBaseImageID = ParseInt(r[colBiId].ToString(), 0);
                    // bool.Parse accepts only True or False, in any letter case and with
                    // surrounding whitespace. Anything else, including a blank cell, aborts the
                    // parse.
                    pvd.PendingRemoval = bool.Parse(r[colPendingRemoval].ToString());

                    pvd.Volume = null;
                    // An empty VolumeId leaves Volume null. A non-empty id that is not in
                    // VolumeTable makes the indexer throw KeyNotFoundException, which the outer
                    // catch reports.
                    if (r[colVolId].ToString().Length > 0)
                    {
                        int volID = int.Parse(r[colVolId].ToString());
                        pvd.Volume = VolumeTable[volID];
                    }

                    PvdTable[pvd.PvdId] = pvd;
                }

                // Table Transactions

                row = 0;
                table = "Transactions";
                // In this loop the column map is looked up again for each cell rather than cached
                // in the col variables.
                ITable transactionsTable = Tables[table];

                foreach (object[] r in transactionsTable.GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    TransactionInfoEx trninfo = new TransactionInfoEx();
                    trninfo.TransactionId = TransactionId.Parse(r[transactionsTable.GetColumnMap()["ID"]].ToString());
                    trninfo.PvdId = PvdId.Parse(r[transactionsTable.GetColumnMap()["PvdId"]].ToString());
                    trninfo.PvdName = r[transactionsTable.GetColumnMap()["PvdName"]].ToString();
                    trninfo.ActualSize = ParseString<long>(r[transactionsTable.GetColumnMap()["ActualTransferSize"]].ToString(), long.Parse);
                    // A blank EndTime is stored as DateTime.MaxValue, which compares later than
                    // any real end time. A non-blank EndTime must match DateFormat exactly, or the
                    // strict ParseString throws.
                    if (r[transactionsTable.GetColumnMap()["EndTime"]].ToString().Trim().Length > 0)
                        trninfo.EndTime = ParseString<DateTime?>(r[transactionsTable.GetColumnMap()["EndTime"]].ToString(), val => { return DateTime.ParseExact(val, DateFormat, CultureInfo.InvariantCulture); });
                    else 
                        trninfo.EndTime = DateTime.MaxValue;
                                             
                    trninfo.PostDedupDataSize = ParseString<long>(r[transactionsTable.GetColumnMap()["PostDedupDataSize"]].ToString(), long.Parse);
                    trninfo.PostDedupFileCount = ParseString<long>(r[transactionsTable.GetColumnMap()["PostDedupFileCount"]].ToString(), long.Parse);
                    trninfo.PreLzTransferSize = ParseString<long>(r[transactionsTable.GetColumnMap()["PreLzTransferSize"]].ToString(), long.Parse);
                    trninfo.StartTime = ParseString<DateTime>(r[transactionsTable.GetColumnMap()["StartTime"]].ToString(), val => { return DateTime.ParseExact(val, DateFormat, CultureInfo.InvariantCulture); });
                    // TrnStatus is read here as an integer and cast to ServerError.Code. Only
                    // numeric text is accepted, and any integer passes the cast, even one that
                    // matches no named Code.
                    trninfo.Status = ParseString<ServerError>(r[transactionsTable.GetColumnMap()["TrnStatus"]].ToString(), val => { return new ServerError((ServerError.Code)int.Parse(val)); });
                    trninfo.TotalSize = ParseString<long>(r[transactionsTable.GetColumnMap()["TotalDataSize"]].ToString(), long.Parse);
                    trninfo.TotalFileCount = ParseString<long>(r[transactionsTable.GetColumnMap()["TotalFileCount"]].ToString(), long.Parse);
                    // TrnType gets the same integer-then-cast treatment as TrnStatus, so a member
                    // name in this column aborts the parse.
                    trninfo.TransactionType = ParseString<Ralsalia.Common.SerializedObjects.TransactionType>(r[transactionsTable.GetColumnMap()["TrnType"]].ToString(), val => { return (Ralsalia.Common.SerializedObjects.TransactionType)int.Parse(val); });

                    // A blank BaseImageId gives a null identifier instead of a parse failure. A
                    // non-blank one goes to ImageIdentifier.Parse, outside any fallback.
                    if (r[transactionsTable.GetColumnMap()["BaseImageId"]].ToString().Trim().Length > 0)
                        trninfo.BaseImageIdentifier = ImageIdentifier.Parse(r[transactionsTable.GetColumnMap()["BaseImageId"]].ToString());
                    else
                        trninfo.BaseImageIdentifier = null;

                    // Transactions are only stored by id. They are not linked to Pvd or
                    // subtransaction objects anywhere in this method.
                    TransactionTable[trninfo.TransactionId] = trninfo;
                }

                row = 0;
                table = "DataTransaction";
                ITable datatransTable = Tables[table];

                foreach (object[] r in datatransTable.GetRows().Skip(1))
                {
                    row++;

                    rowprint = r;
                    DataTransactionEx dataTransd = new DataTransactionEx();
                    dataTransd.ID = ParseString<long>(r[datatransTable.GetColumnMap()["ID"]].ToString(), long.Parse);
                    dataTransd.PvdId = PvdId.Parse(r[datatransTable.GetColumnMap()["PvdId"]].ToString());
                    // An unknown PvdId here leaves Pvd null instead of throwing, unlike a Pvd's
                    // volume lookup. This is also why PvdTable must be filled before this loop.
                    dataTransd.Pvd = PvdTable.ContainsKey(dataTransd.PvdId) ? PvdTable[dataTransd.PvdId] : null;
                    dataTransd.PvdName = r[datatransTable.GetColumnMap()["PvdName"]].ToString();
                    dataTransd.ActualTransferSize = ParseString<long>(r[datatransTable.GetColumnMap()["ActualTransferSize"]].ToString(), long.Parse);
                    if (r[datatransTable.GetColumnMap()["EndTime"]].ToString().Trim().Length > 0)
                        dataTransd.EndTime = ParseString<DateTime?>(r[datatransTable.GetColumnMap()["EndTime"]].ToString(), val => { return DateTime.ParseExact(val, DateFormat, CultureInfo.InvariantCulture); });
                    else
                        dataTransd.EndTime = DateTime.MaxValue;

                    dataTransd.PostDedupDataSize = ParseString<long>(r[datatransTable.GetColumnMap()["PostDedupDataSize"]].ToString(), long.Parse);
                    dataTransd.PostDedupFileCount = ParseString<long>(r[datatransTable.GetColumnMap()["PostDedupFileCount"]].ToString(), long.Parse);
                    dataTransd.PreLzTransferSize = ParseString<long>(r[datatransTable.GetColumnMap()["PreLzTransferSize"]].ToString(), long.Parse);
                    dataTransd.StartTime = ParseString<DateTime>(r[datatransTable.GetColumnMap()["StartTime"]].ToString(), val => { return DateTime.ParseExact(val, DateFormat, CultureInfo.InvariantCulture); });
                    // Enum.Parse accepts either a member name or a numeric string. In this table,
                    // TrnStatus and TrnType may hold either form, whereas the Transactions table
                    // accepts only integers.
                    dataTransd.Status = ParseString<ServerError>(r[datatransTable.GetColumnMap()["TrnStatus"]].ToString(), val => { return new ServerError((ServerError.Code)Enum.Parse(typeof(ServerError.Code), val)); });
                    dataTransd.TotalDataSize = ParseString<long>(r[datatransTable.GetColumnMap()["TotalDataSize"]].ToString(), long.Parse);
                    dataTransd.TotalFileCount = ParseString<long>(r[datatransTable.GetColumnMap()["TotalFileCount"]].ToString(), long.Parse);
                    dataTransd.TransactionType = ParseString<Ralsalia.Common.SerializedObjects.TransactionType>(r[datatransTable.GetColumnMap()["TrnType"]].ToString(), val => { return (Ralsalia.Common.SerializedObjects.TransactionType)Enum.Parse(typeof(Ralsalia.Common.SerializedObjects.TransactionType), val); });
                    dataTransd.ReflectorActualTransferSize = ParseString<long>(r[datatransTable.GetColumnMap()["ReflectorActualTransferSize"]].ToString(), long.Parse);
                    
                    // A blank BaseImageId skips the assignment, leaving the property as the new
                    // object holds it. A non-blank but non-numeric value becomes -1 through
                    // ParseInt.
                    if (r[datatransTable.GetColumnMap()["BaseImageId"]].ToString().Trim().Length > 0)
                        dataTransd.BaseImageId = ParseInt(r[datatransTable.GetColumnMap()["BaseImageId"]].ToString(), -1);

                    // DataTransactionTable must be complete before the SubTransaction rows are
                    // read, because each subtransaction attaches itself to an entry here by id.
                    DataTransactionTable[dataTransd.ID] = dataTransd;
                }

                // Table subtransaction

                row = 0;
                table = "SubTransaction";
                ITable subtransTable = Tables[table];

                foreach (object[] r in subtransTable.GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    SubTransactionEx sub = new SubTransactionEx();
                    // Every cell in this loop goes through GetColumnIndex, so a missing column is
                    // named in the error message.
                    sub.Id = ParseString<long>(r[GetColumnIndex("SubTransaction", "ID")].ToString(), long.Parse);
                    sub.PvdId = PvdId.Parse(r[GetColumnIndex("SubTransaction", "PvdId")].ToString());
                    sub.PvdName = r[GetColumnIndex("SubTransaction", "PvdName")].ToString();
                    sub.ActualTransferSize = ParseString<long>(r[GetColumnIndex("SubTransaction", "ActualTransferSize")].ToString(), long.Parse);
                    // Here a blank EndTime is not special-cased as in the two transaction tables.
                    // Each SubTransaction row must therefore carry an EndTime matching DateFormat,
                    // or the parse aborts.
                    sub.EndTime = ParseString<DateTime?>(r[GetColumnIndex("SubTransaction", "EndTime")].ToString(), val => { return DateTime.ParseExact(val, DateFormat, CultureInfo.InvariantCulture); });
                    sub.PostDedupDataSize = ParseString<long>(r[GetColumnIndex("SubTransaction", "PostDedupDataSize")].ToString(), long.Parse);
                    sub.PostDedupFileCount = ParseString<long>(r[GetColumnIndex("SubTransaction", "PostDedupFileCount")].ToString(), long.Parse);
                    sub.PreLzTransferSize = ParseString<long>(r[GetColumnIndex("SubTransaction", "PreLzTransferSize")].ToString(), long.Parse);
                    sub.StartTime = ParseString<DateTime>(r[GetColumnIndex("SubTransaction", "StartTime")].ToString(), val => { return DateTime.ParseExact(val, DateFormat, CultureInfo.InvariantCulture); });
                    sub.Status = ParseString<ServerError>(r[GetColumnIndex("SubTransaction", "TrnStatus")].ToString(), val => { return new ServerError((ServerError.Code)Enum.Parse(typeof(ServerError.Code), val)); });
                    sub.TotalDataSize = ParseString<long>(r[GetColumnIndex("SubTransaction", "TotalDataSize")].ToString(), long.Parse);
                    sub.TotalFileCount = ParseString<long>(r[GetColumnIndex("SubTransaction", "TotalFileCount")].ToString(), long.Parse);
                    sub.TransactionType = ParseString<Ralsalia.Common.SerializedObjects.TransactionType>(r[GetColumnIndex("SubTransaction", "TrnType")].ToString(), val => { return (Ralsalia.Common.SerializedObjects.TransactionType)Enum.Parse(typeof(Ralsalia.Common.SerializedObjects.TransactionType), val); });
                    
                    // TransactionId is optional. GetSubtranColumn returns null rather than
                    // throwing when the column is missing, and any parse failure falls back to a
                    // null TransactionId, which leaves the subtransaction unlinked.
                    sub.TransactionId = ParseString<TransactionId>(GetSubtranColumn(r, "TransactionId"), TransactionId.Parse, null);
                    // A blank BaseImageId becomes -1, the marker the final pass checks before
                    // looking up a base image. " 7 " becomes 7 because int.Parse trims whitespace,
                    // while non-numeric text still throws.
                    sub.BiID = ParseString<int>(r[GetColumnIndex("SubTransaction", "BaseImageId")].ToString(), val => { return val.Trim().Length != 0 ? int.Parse(val) : -1; });
                    
                    sub.Transaction = null;
                    // The link runs both ways: the subtransaction points at its DataTransaction,
                    // and it is appended to that transaction's Subtransactions list, keyed by the
                    // TransactionId's Id. If two rows share a subtransaction ID, both are appended
                    // to the list, while SubTransactionTable keeps only the later one.
                    if (sub.TransactionId != null && DataTransactionTable.ContainsKey(sub.TransactionId.Id))
                    {
                        sub.Transaction = DataTransactionTable[sub.TransactionId.Id];
                        DataTransactionTable[sub.TransactionId.Id].Subtransactions.Add(sub);
                    }

                    SubTransactionTable[sub.Id] = sub;
                }

                // Table BaseImage

                colBiId = GetColumnIndex("BaseImage", "ID");
                row = 0;
                table = "BaseImage";
                foreach (object[] r in Tables["BaseImage"].GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    BaseImage bi = new BaseImage();
                    // colBiId now holds the position of the BaseImage ID column, reassigned above
                    // from the Pvd position it held earlier.
                    bi.BIID = int.Parse(r[colBiId].ToString());
                    bi.Name = r[GetColumnIndex("BaseImage", "Name")].ToString();
                    // ByteCount and FileCount default to 0 when blank or malformed. The ID is read
                    // strictly and Name is taken as is.
                    bi.ByteCount = ParseString<long>(r[GetColumnIndex("BaseImage", "ByteCount")].ToString(), long.Parse, 0);
                    bi.FileCount = ParseString<long>(r[GetColumnIndex("BaseImage", "FileCount")].ToString(), long.Parse, 0);
                    BaseImageTable[bi.BIID] = bi;
                }

                // Table Container

                int colContainerId = GetColumnIndex("Container", "ID");
                int colPvdId = GetColumnIndex("Container", "PvdId");
                int colMachineName = GetColumnIndex("Container", "MachineName");
                int colUsername = GetColumnIndex("Container", "UserName");
                int colObsolete = GetColumnIndex("Container", "Obsolete");
                int colPendingState = GetColumnIndex("Container", "PendingState");
                int colRejected = GetColumnIndex("Container", "Rejected");
                int colProdVer = GetColumnIndex("Container", "ProductVersion");
                // ContainerObjectsId ties each Container row to a ContainerObjects row that holds
                // the container's characteristics XML.
                int colContainerObjId = GetColumnIndex("Container", "ContainerObjectsId");

                int colContainerCharsId = GetColumnIndex("ContainerObjects", "ID");
                int colContainerCharsValue = GetColumnIndex("ContainerObjects", "Characteristics");

                // The eight transfer-progress columns are looked up directly in the column map
                // rather than through GetColumnIndex.
                colUploadTotalByteCount = Tables["Container"].GetColumnMap()["UploadTotalByteCount"];
                colUploadTotalByteDone = Tables["Container"].GetColumnMap()["UploadTotalByteDone"];
                colUploadTotalCount = Tables["Container"].GetColumnMap()["UploadTotalCount"];
                colUploadTotalDone = Tables["Container"].GetColumnMap()["UploadTotalDone"];
                colDownloadTotalByteCount = Tables["Container"].GetColumnMap()["DownloadTotalByteCount"];
                colDownloadTotalByteDone = Tables["Container"].GetColumnMap()["DownloadTotalByteDone"];
                colDownloadTotalCount = Tables["Container"].GetColumnMap()["DownloadTotalCount"];
                colDownloadTotalDone = Tables["Container"].GetColumnMap()["DownloadTotalDone"];

                // ContainerObjects rows are read before Container rows because
                // TryParsingContainerCharacteristics resolves each container's ContainerObjectsId
                // against this dictionary.
                foreach (object[] r in Tables["ContainerObjects"].GetRows().Skip(1))
                {
                    ContainerObjects containerObjects = new ContainerObjects();
                    containerObjects.Id = long.Parse(r[colContainerCharsId].ToString());
                    containerObjects.Characteristics = r[colContainerCharsValue].ToString();
                    ContainerObjectsTable[containerObjects.Id] = containerObjects;
                }

                table = "Container";
                row = 0;
                foreach (object[] r in Tables["Container"].GetRows().Skip(1))
                {
                    row++;
                    rowprint = r;
                    Container cont = new Container();
                    // Characteristics are parsed before any other Container cell. They are null
                    // when isExcludeCC is set or when the XML does not deserialize.
                    cont.Characteristics = TryParsingContainerCharacteristics(r, colContainerObjId);
                    cont.ContainerId = ContainerId.Parse(r[colContainerId].ToString());
                    // A blank or malformed PvdId gives a null PvdId. The container is still stored
                    // but is never attached to a Pvd.
                    cont.PvdId = ParseString<PvdId>(r[colPvdId].ToString(), PvdId.Parse, null);
                    cont.MachineName = r[colMachineName].ToString();
                    cont.Username = r[colUsername].ToString();
                    cont.Obsolete = bool.Parse(r[colObsolete].ToString());
                    // Enum.Parse takes a PendingState member name or a number. Anything else,
                    // including a blank cell, aborts the parse.
                    cont.PendingState = (PendingState)Enum.Parse(typeof(PendingState), r[colPendingState].ToString());
                    cont.Rejected = bool.Parse(r[colRejected].ToString());
                    cont.ProductVersion = r[colProdVer].ToString();
                    cont.Username = r[colUsername].ToString();
                    cont.UploadTotalByteCount = ParseString<long>(r[colUploadTotalByteCount].ToString(), long.Parse);
                    cont.UploadTotalByteDone = ParseString<long>(r[colUploadTotalByteDone].ToString(), long.Parse);
                    cont.UploadTotalCount = ParseString<long>(r[colUploadTotalCount].ToString(), long.Parse);
                    cont.UploadTotalDone = ParseString<long>(r[colUploadTotalDone].ToString(), long.Parse);
                    cont.DownloadTotalByteCount = ParseString<long>(r[colDownloadTotalByteCount].ToString(), long.Parse);
                    cont.DownloadTotalByteDone = ParseString<long>(r[colDownloadTotalByteDone].ToString(), long.Parse);
                    cont.DownloadTotalCount = ParseString<long>(r[colDownloadTotalCount].ToString(), long.Parse);
                    cont.DownloadTotalDone = ParseString<long>(r[colDownloadTotalDone].ToString(), long.Parse);

                    // Pvd is assigned only when the PvdId is found in PvdTable. Otherwise the
                    // property is left as the new Container holds it.
                    if (cont.PvdId != null)
                    {
                        PvdEx pvd;
                        PvdTable.TryGetValue(cont.PvdId, out pvd);
                        if (pvd != null)
                            cont.Pvd = pvd;
                    }

                    // Containers are keyed by ContainerId, and the final pass below scans all of
                    // them for each Pvd.
                    ContainerTable[cont.ContainerId] = cont;
                }

                //HACK
                //In the case of a PVD that was uploaded to server 
                //but did not complete, need to fill in
                //missing information or report will not show the PVD.
                foreach (PvdEx pvd in PvdTable.Values)
                {
                    // TryGetValue sets biTmp to null when the id is missing, so ActualBaseImage
                    // ends up null rather than throwing. This happens, for example, with the 0
                    // that ParseInt substitutes for a blank ActualBaseImageId, unless a base image
                    // has id 0.
                    BaseImage biTmp;
                    BaseImageTable.TryGetValue(pvd.ActualBaseImageID, out biTmp);
                    pvd.ActualBaseImage = biTmp;

                    // A local copy gives the lambdas below a variable that belongs to this
                    // iteration's Pvd.
                    PvdEx pvd1 = pvd; //for lambdas

                    // MachineName comes from the first container, in ContainerTable enumeration
                    // order, that is not obsolete, is NotPending and belongs to this Pvd. When no
                    // container matches, MachineName is null.
                    var cont1 = ContainerTable.Values
                                .Where(cont =>
                                       cont.Obsolete == false
                                       && cont.PendingState == PendingState.NotPending)
                                .Where(cont => pvd1.PvdId.Equals(cont.PvdId));

                    if (cont1.Any())
                        pvd.MachineName = ContainerTable.Values.Where(cont => cont.Obsolete == false
                                       && cont.PendingState == PendingState.NotPending)
                                     .Where(cont => pvd1.PvdId.Equals(cont.PvdId)).First().MachineName;
                    else
                        pvd.MachineName = null;

                    // UserName ignores the obsolete and pending filters, so it can come from a
                    // container that the MachineName query skipped. For example, a Pvd whose only
                    // container is obsolete gets a UserName but a null MachineName.
                    var cont2 = ContainerTable.Values
                                      .Where(cont => pvd1.PvdId.Equals(cont.PvdId));

                    if (cont2.Any())
                        pvd.UserName = ContainerTable.Values
                                    .Where(cont => pvd1.PvdId.Equals(cont.PvdId))
                                    .First().Username;
                    else
                        pvd.UserName = null;
                }
                
                //HACK 1.
                //In the case of a subtransaction that was uploaded to server 
                //but did not complete, need to fill in
                //missing information (Particular - base image and Pvd info) 
                //for proper report to be generated otherwise INDEXOUTOFRANGE 
                //exceptions will be thrown and file not generated.
                foreach (SubTransactionEx subtran in this.SubTransactionTable.Values)
                {
                    // A BiID of -1 marks a blank BaseImageId and leaves BaseImage unassigned. Any
                    // other id that is missing from BaseImageTable sets BaseImage to null.
                    if (subtran.BiID != -1)
                    {
                        BaseImage biTmp;
                        BaseImageTable.TryGetValue(subtran.BiID, out biTmp);

                        subtran.BaseImage = biTmp;
                    }

                    // Pvd is null when the subtransaction's PvdId has no row in PvdTable, which
                    // was filled earlier in this method.
                    PvdEx pvdTmp;
                    PvdTable.TryGetValue(subtran.PvdId, out pvdTmp);
                    subtran.Pvd = pvdTmp;
                }
            }
            catch (Exception ex)
            {
                // Every failure above ends here. It is wrapped with the table name, the 1-based
                // data row count, the comma-joined row and the inner message and stack trace. For
                // example, a bad cell in the third Pvd data row reports table Pvd and row#3.
                throw new ApplicationException(string.Format("Exception thrown while parsing table: {0}, row#{1}\nrow={2}\n\nMessage: {3}\nException: {4}\n", table, row, RowToString(rowprint), ex.Message, ex.StackTrace));
            }
        }

        private ContainerCharacteristics TryParsingContainerCharacteristics(object[] row, int index)
        {
            // When characteristics are excluded, the ContainerObjects lookup is skipped entirely,
            // so a ContainerObjectsId that is blank or has no matching row is accepted.
            if(isExcludeCC)
            {
                return null;
            }
            // This lookup sits outside the try. A non-numeric or unknown ContainerObjectsId
            // therefore throws into ParseInternal's catch instead of yielding null.
            string characteristics = ContainerObjectsTable[long.Parse(row[index].ToString())].Characteristics;
            try
            {
                // replace BEL characters in the xml before deserializing
                if (characteristics.IndexOf('\x7') != -1)
                {
                    // BEL (0x07) is not a legal XML 1.0 character, so each occurrence is replaced
                    // with a space before deserializing.
                    characteristics = characteristics.Replace('\x7', ' ');
                }

                return XmlUtils.XmlDeserializeFromString<ContainerCharacteristics>(characteristics);
            }
            catch (Exception ex)
            {
                // A deserialization failure is only written to the console, followed by at most
                // the first 100 characters of the XML. For example, a 250-character string shows
                // its first 100. The container then keeps a null Characteristics.
                Console.WriteLine(ex.Message);
                Console.WriteLine("Line: {0} [...]", characteristics.Substring(0, Math.Min(100, characteristics.Length)));
                return null;
            }
        }
    }
}
