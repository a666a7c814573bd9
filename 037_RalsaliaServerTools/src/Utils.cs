/*
 * Shared helpers for the server command-line tools: parsing identifiers and numbers from text,
 * checking machine names and CSV name duplicates, building filter page properties for CVD and
 * device lookups, formatting validation problems as a CSV field, splitting CSV lines and reading
 * CSV input files, and opening or closing the admin API proxy. Most parse failures surface as
 * SyntaxException so callers can report them as input errors, while blank inputs usually map to
 * null, -1 or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Common;
using System.Text;

namespace Ralsalia.Server.Tools
{
    public class Utils
    {
        /// <summary>
        /// Returns null when either part is null or empty; otherwise a failure of either parse
        /// becomes a SyntaxException carrying both inputs and the parse error.
        /// </summary>
        public static ImageIdentifier ParseImageIdentifier(String imageId, String imageVersion)
        {
            if (string.IsNullOrEmpty(imageId) || string.IsNullOrEmpty(imageVersion))
            {
                return null;
            }
            try
            {
                return new ImageIdentifier(Int32.Parse(imageId), ImageVersion.Parse(imageVersion));
            }
            catch (Exception e)
            {
                throw new SyntaxException(String.Format("Failed to parse Image Identifier {0} {1} (Error: {2})", imageId,
                                                        imageVersion, e.Message));
            }
        }

        /// <summary>
        /// Same rules as ParseImageIdentifier; the policy version is also parsed with
        /// ImageVersion.Parse.
        /// </summary>
        public static PolicyIdentifier ParsePolicyId(String policyId, String policyVersion)
        {
            if (string.IsNullOrEmpty(policyId) || string.IsNullOrEmpty(policyVersion))
            {
                return null;
            }
            try
            {
                return new PolicyIdentifier(Int32.Parse(policyId), ImageVersion.Parse(policyVersion));
            }
            catch (Exception e)
            {
                throw new SyntaxException(String.Format("Failed to parse Policy Identifier {0} {1} (Error: {2})", policyId,
                                                        policyVersion, e.Message));
            }
        }

        public static String GetError(Exception e)
        {
            // Management server faults get their coded description; any other exception reports
            // only its Message.
            if (e is FaultException<ManagementServerFaultCode>)
                return ManagementServerFaultCode.GetExceptionDescription(e);

            return e.Message;
        }

        public static AdminApiProxy ConnectToServer(string serverAddress, TextWriter outStream)
        {
            outStream.WriteLine("Connecting to server at: {0}", serverAddress);

            return new AdminApiProxy(NetUtils.ConstructMgmtAddress(serverAddress));
        }

        /// <summary>
        /// A null proxy is ignored, and any exception from Close is swallowed, so this never
        /// throws.
        /// </summary>
        public static void SafeCloseConnection(AdminApiProxy adminApi)
        {
            if (adminApi == null)
                return;

            try
            {
                adminApi.Close();
            }
            catch (Exception)
            {
            }
        }

        public static String CreateOUString(String ou)
        {
            return ou == null ? null : ou.Trim();
        }

        /// <summary>
        /// Names longer than 15 characters are rejected first, then any name holding one of the
        /// listed punctuation characters or any whitespace, e.g. "PC 01" fails on its space. A null
        /// name throws NullReferenceException at the length check.
        /// </summary>
        public static void CheckNewMachineName(string machineName)
        {
            if (machineName.Length > 15)
                throw new SyntaxException(String.Format("New machine name {0} is two long, more then 15 chars", machineName));

            Regex r = new Regex("[+=;,\\>\\<\\\\/:*\"?|\\s]");
            bool isMatch = r.IsMatch(machineName);
            if (isMatch)
                throw new SyntaxException(String.Format("New machine name {0} contains illegal characters", machineName));
        }

        /// <summary>
        /// Both filters sit under one AND expression, so only CVDs with that exact name and an
        /// upload time that is not null match.
        /// </summary>
        public static PageProperties CreateCvdNamePageProperties(string cvdName)
        {
            var pageProperties = new PageProperties();
            FilterAndExpression filter = FilterExpressions.And();
            pageProperties.Filter = filter;

            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_UPLOAD_TIME, QueryFilterOperator.Neq, null));
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_NAME, QueryFilterOperator.Eq, cvdName));

            return pageProperties;
        }

        public static PageProperties CreateDeviceNamePageProperties(string deviceName)
        {
            var pageProperties = new PageProperties();
            FilterAndExpression filter = FilterExpressions.And();
            pageProperties.Filter = filter;
            
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Eq, deviceName));
            
            return pageProperties;
        }

        /// <summary>
        /// Folds one more validation result into a running answer: once oldResult is true it stays
        /// true; for null or false, the answer is whether this result has any blocking problem.
        /// </summary>
        public static bool AtleastOneBlocking(AssignmentCompatibilityValidationResult validationResult, bool? oldResult)
        {
            var newResult = validationResult.ValidationProblems.Any(validationProblem => validationProblem.Blocking);

            if (oldResult == null)
                return newResult;

            if (oldResult == false)
                return newResult;

            return true;
        }

        /// <summary>
        /// Wraps the text in double quotes and turns inner double quotes into single quotes, e.g.
        /// say "hi" becomes "say 'hi'" as one CSV field.
        /// </summary>
        public static string NormalizeForCsv(string message)
        {
            return String.Format("\"{0}\"", message.Replace('"', '\''));
        }

        /// <summary>
        /// Each problem becomes a "* Title" line followed by its error indented three spaces, with
        /// every line of a multi-line error indented the same way; the whole block is then one
        /// quoted CSV field.
        /// </summary>
        public static string CreateErrorForCsv(AssignmentCompatibilityValidationResult result)
        {
            var messageBuilder = new StringBuilder();
            foreach (var validationProblem in result.ValidationProblems)
            {
                AddValidation(messageBuilder, validationProblem);
            }

            return NormalizeForCsv(messageBuilder.ToString());
        }

        private static void AddValidation(StringBuilder stringBuilder, ValidationProblem validationProblem)
        {
            stringBuilder.AppendLine(String.Format("* {0}", validationProblem.Title));
            if (validationProblem.Error != null)
                stringBuilder.AppendLine(String.Format("   {0}", validationProblem.Error.Replace("\n", "\n   ")));
        }

        /// <summary>
        /// Returns null for any failure, including null input, whose Trim throws inside the try;
        /// e.g. " 42 " gives 42 and "abc" gives null.
        /// </summary>
        public static int? ConvertToInt32(string number)
        {
            try
            {
                number = number.Trim();
                return Convert.ToInt32(number);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only newNames is updated here, and empty or null new names skip the duplicate check but
        /// are still added to the set.
        /// </summary>
        public static void CheckForNameDuplicates(string oldName, string newName, IList<string> oldNames, HashSet<string> newNames)
        {
            if (oldNames.Contains(oldName))
                throw new SyntaxException(
                    String.Format("Device name {0} appears multiple times in CSV.", oldName));

            if (!String.IsNullOrEmpty(newName) && newNames.Contains(newName))
                throw new SyntaxException(
                    String.Format("New machine name {0} appears multiple times in CSV.", newName));

            newNames.Add(newName);
        }

        /// <summary>
        /// Blank or whitespace-only input gives -1, the value VolumeIdToString turns back into an
        /// empty string; other text that is not a number throws from Convert.ToInt32.
        /// </summary>
        public static int GetVolume(String volume)
        {
            return volume.Trim() == "" ? -1 : Convert.ToInt32(volume.Trim());
        }

        public static string GetTaskId(TaskInfo taskInfo)
        {
            return taskInfo == null ? "" : taskInfo.TaskId.Id.ToString();
        }

        public static string VolumeIdToString(int volume)
        {
            return volume != -1 ? volume.ToString() : "";
        }

        /// <summary>
        /// Each match is either a quoted field, in which doubled quotes stand for one quote, or
        /// unquoted text up to a comma, each with its trailing comma. E.g. a,"b""c", gives a, b"c,
        /// and an empty item for the empty match after the final comma.
        /// </summary>
        public static List<string> ParseCsvLineItems(string csvLine)
        {
            var numberRegex = new Regex("\"(\"\"|[^\"])*\",?|[^,]*,?");
            Match matching = numberRegex.Match(csvLine);
            return GetRegexMatchedItems(matching);
        }

        /// <summary>
        /// An empty match adds an empty item only when the previous match ended with a comma, so a
        /// line ending in a comma gets a final empty field while the empty match after a last
        /// unquoted field is dropped. Items are trimmed of the comma, the outer quotes and
        /// surrounding spaces.
        /// </summary>
        private static List<String> GetRegexMatchedItems(Match regexMatch)
        {
            var items = new List<String>();
            String previous = string.Empty;
            while (regexMatch.Success)
            {
                if (!String.IsNullOrEmpty(regexMatch.Value))
                {
                    items.Add(regexMatch.Value.TrimEnd(',').Trim('"').Replace("\"\"", "\"").Trim());
                }
                else if (previous.EndsWith(","))
                {
                    items.Add(String.Empty);
                }

                previous = regexMatch.Value;

                regexMatch = regexMatch.NextMatch();
            }
            return items;
        }

        public static string[] GetSubnetsAsList(string subnets)
        {
            // Null or empty input gives null; the split is on single spaces, so two spaces in a
            // row produce an empty element.
            return string.IsNullOrEmpty(subnets) ? null : subnets.Trim().Split(' ');
        }

        /// <summary>
        /// Lines starting with "#" are skipped as comments; blank lines are kept, and a missing
        /// file raises a SyntaxException before any reading.
        /// </summary>
        public static List<string> GetInputCsvLines(string csvFilePath)
        {
            if (!File.Exists(csvFilePath))
            {
                throw new SyntaxException(string.Format(OutputMessagesConstants.INPUT_CSV_FILE_NOT_EXIST_FORMAT, csvFilePath));
            }
            var resultList = new List<string>();

            using (var reader = new StreamReader(csvFilePath))
            {
                while (true)
                {
                    var line = reader.ReadLine();

                    if (line == null)
                        break;

                    if (!line.StartsWith("#"))
                        resultList.Add(line);
                }
            }

            return resultList;
        }
    }
}
