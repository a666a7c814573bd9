/*
 * A debug tool that decodes one SimpleSerializer-encoded argument into key/value parameters and
 * prints each pair. Null and empty strings are labeled so they are not confused with each other in
 * the output.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Server.Common;
using Ralsalia.Server.Tools.ManTools;

namespace Ralsalia.Server.Tools.Debug
{
    public class SimpleDeserialize
    {
        public static void Main(string[] args)
        {
            // The encoded data must be a single argument, so it has to be quoted if it contains
            // spaces.
            if (args.Length != 1)
            {
                Console.WriteLine(@"Usage: {0} <data>", typeof(SimpleDeserialize).Name);
                return;
            }

            var data = args[0];

            IDictionary<string, string> parameters = SimpleSerializer.DecodeParameters(data);

            foreach (var entry in parameters)
            {
                Console.WriteLine(@"Paramter-key:   {0}", GetString(entry.Key));
                Console.WriteLine(@"Paramter-value: {0}", GetString(entry.Value));
                Console.WriteLine(@"---------------");
            }
        }

        /// <summary>
        /// Labels each value explicitly: null becomes &lt;null-string&gt;, "" becomes
        /// &lt;empty-string&gt;, and abc becomes 'abc'.
        /// </summary>
        private static string GetString(string s)
        {
            if (s == null)
            {
                return "<null-string>";
            }

            if (s.Equals(string.Empty))
            {
                return "<empty-string>";
            }

            return string.Format(@"'{0}'", s);
        }
    }
}
