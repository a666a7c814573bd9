using System;
using System.Linq;
using System.Net;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using System.Text.RegularExpressions;

namespace Web.Common.Utils
{
    public class IpUtils
    {
        /// <summary>
        /// Captures everything after "name:" up to the line end; Multiline lets it match in any
        /// output line.
        /// </summary>
        private static readonly Regex keyRegex = new Regex(@"name[:]\s*(.+)", (RegexOptions.IgnoreCase | (RegexOptions.Multiline | RegexOptions.Compiled)));
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(IpUtils));

        private const string DefaultIp = "127.0.0.1";
        public const string DefaultHost = "localhost";

        /// <summary>
        /// Find current IP address
        /// </summary>
        public static string GetCurrentIp()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            string currIp = DefaultIp;
            foreach (var item in host.AddressList)
            {
                // Only IPv4 addresses are considered; IPv6 entries are skipped.
                if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    currIp = item.ToString();
                    // When no IPv4 address reverse-resolves, the last IPv4 address seen is
                    // returned.
                    if (GetHostUsingNsLookup(currIp) != null)
                    {
                        // we break the loop when we know for sure that the current ip belongs to a seam appliance 
                        break;
                    }
                }
            }
            return currIp;
        }

        /// <summary>
        /// A function to do the reverse lookup for the current ip
        /// </summary>
        /// <returns>The host-name for the current ip. If the ip is not found will return the current ip</returns>
        public static string GetHostUsingNsLookup()
        {
            var currIp = GetCurrentIp();
            var host = GetHostUsingNsLookup(currIp);
            return host ?? currIp;
        }

        private static string GetHostUsingNsLookup(string ip)
        {
            try
            {
                using (Process nslookupProcess = new Process())
                {
                    nslookupProcess.StartInfo.UseShellExecute = false;
                    nslookupProcess.StartInfo.RedirectStandardOutput = true;
                    nslookupProcess.StartInfo.FileName = "nslookup.exe";
                    nslookupProcess.StartInfo.Arguments = ip;
                    nslookupProcess.Start();
                    string strOutput = nslookupProcess.StandardOutput.ReadToEnd();
                    // Output has already been read to the end, so this wait only bounds the exit
                    // after output closes.
                    nslookupProcess.WaitForExit(5 * 1000);

                    // Parse the result to extract the host from it
                    return ExtractHost(strOutput);
                }
            }
            catch (Exception e)
            {
                logger.Warn("Falied to execute nslookup for ip " + ip, e);
            }

            return null;
        }

        public static string ExtractHost(string nalookupResult)
        {
            // we use the regex keyRegex to find the name value in the nslookup result
            if (string.IsNullOrWhiteSpace(nalookupResult))
            {
                return null;
            }

            var matches = keyRegex.Matches(nalookupResult);
            if (matches.Count <= 0)
            {
                return null;
            }

            foreach (Match match in matches)
            {
                // Group 0 is the whole match and group 1 the name, so the first match wins.
                if (match.Groups.Count == 2)
                {
                    Group group = match.Groups[1];
                    return group.Value.Trim();
                }
            }

            return null;
        }
    }
}
