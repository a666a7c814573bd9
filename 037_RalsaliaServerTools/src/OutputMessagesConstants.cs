/*
 * Shared message texts for tool console output; the entries containing {0}, {1} or {2} are
 * composite format strings for string.Format or Console.WriteLine. The fields are public static
 * and not readonly, so any code can reassign them.
 */
namespace Ralsalia.Server.Tools
{
    class OutputMessagesConstants
    {
        public static string BLOCKING_VALIDATION = "Error: at least one blocking validation. Operation aborted.";
        public static string PARSING_INPUT_CSV_FILE_FORMAT = "Parsing {0} file";
        public static string INPUT_CSV_FILE_NOT_EXIST_FORMAT = "Input CSV file {0} doesn't exist.";
        public static string VOLUME_ID_NOT_EXIST_FORMAT = "Volume ID {0} doesn't exist.";
        public static string BI_ID_NOT_EXIST_FORMAT = "BI {0} doesn't exist.";
        public static string POLICY_ID_NOT_EXIST_FORMAT = "Policy {0} doesn't exist.";
        public static string ABORTING_PROVISION = "At least one blocking validation, aborting the provisioning.";
        public static string VALIDATION_ISSUES_FORMAT = "Done: {0} validation issues found.";
        public static string RECORDS_COUNTER_FORMAT = "Parsed {0} records.";
        public static string WRONG_CSV_STRUCTURE_FORMAT = "Warning: CSV was malformed in line {0}. Expected columns: {1} ; Line columns: {2}. Skipping.";
        public static string PROVISIONING_STATUS_FORMAT = "Done: {0} devices provisioned, {1} failed.";
        public static string OUTPUT_CSV_FILE_ADDITIONAL_INFORMATION_FORMAT = "For more details see {0}";
        public static string DOMAIN_NOT_DEFINED = "Domain is not defined.";
        public static string DUPLICATE_SOURCE_DAVEICE_NAME_FORMAT = "Source CVD {0} appears multiple times in CSV.";
        public static string DUPLICATE_TARGET_DAVEICE_NAME_FORMAT = "Target device name {0} appears multiple times in CSV.";
        public static string DUPLICATE_NEW_CVD_NAME_FORMAT = "New CVD name {0} appears multiple times in CSV.";

    }
}
