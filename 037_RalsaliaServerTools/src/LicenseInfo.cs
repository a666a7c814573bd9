/*
 * Command-line tool that reads the license file named by its first argument, asks LicenseManager
 * to decode it, and prints the end date, CVD capacity, license type and comment to the console.
 * Any non-fatal failure, including a refused license, is printed rather than thrown.
 */
namespace Ralsalia.Server.Tools
{
    using System;
    using Ralsalia.Common.Exceptions;
    using System.IO;
    using Ralsalia.Server.Common.Management.Server.Server.License;

    /// <summary>
    /// Tool to print information out of the license file.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// The main method of the license information tool.
        /// </summary>
        /// <param name="args">The command line argument. First argument is the license file to process.</param>
        public static void Main(string[] args)
        {
            // With no argument it prints a usage line and returns before touching the file system.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} <input file>", typeof(LicenseInfo).Name);
                return;
            }

            try
            {
                DateTime licenseEndDate;
                int cvdCapacity;
                Ralsalia.Management.Common.LicenseType licenseType;
                string comment;
                string edition;
                string licenseFilePath = args[0];
                var license = new LicenseData(File.ReadAllBytes(licenseFilePath));
                // GetLicenseInfo reports refusal only through its return value; turning that into
                // an exception routes it to the same catch block that prints read and parse
                // errors.
                if (!new LicenseManager().GetLicenseInfo(license, out licenseEndDate, out cvdCapacity, out licenseType, out comment, out edition))
                {
                    throw new InvalidDataException("The license in " + licenseFilePath + " was refused");
                }
                Console.WriteLine("License end date will be {0}", licenseEndDate);
                Console.WriteLine("CVD capacity is {0}", cvdCapacity);
                Console.WriteLine("LicenseType is {0}", licenseType);
                if (!string.IsNullOrEmpty(comment))
                {
                    Console.WriteLine("License comment included: {0}", comment);
                }
                else
                {
                    Console.WriteLine("No comment is included in the license file");
                }
            }
            catch (Exception ex)
            {
                // Exceptions the helper treats as fatal are thrown again; every other one is
                // written to the console in full, so Main returns without throwing.
                ex.ReThrowExceptionIfFatal();
                Console.WriteLine(ex);
            }
        }
    }
}
