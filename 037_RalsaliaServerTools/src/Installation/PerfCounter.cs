/*
 * Command-line installer for a performance counter category. The first argument picks the
 * management or server category, and the second picks install, repair or uninstall. Main matches
 * both without regard to case and returns an InstallationErrorCodes value as the exit code. A
 * wrong argument count or an unknown value prints usage and returns UsageError. Install creates
 * the category from PerformanceCountersCreator data. Repair creates it as well, and on
 * CategoryAlreadyExistsException deletes it and installs again. Uninstall deletes it. Failures are
 * printed and returned as Failure, never thrown.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.PerformanceCounters;
using Ralsalia.Server.Common.PerformanceCounters;

namespace Ralsalia.Server.Tools.Installation
{
    class PerfCounter
    {
        #region Constants

        /// <summary>
        /// These values are compared ignoring case, so "SERVER" or "-I" are accepted as well.
        /// </summary>
        private const string ArgumentCategoryNameManagement = "management";
        private const string ArgumentCategoryNameServer = "server";
        private const string ArgumentInstallationSwitchInstall = "-i";
        private const string ArgumentInstallationSwitchRepair = "-r";
        private const string ArgumentInstallationSwitchUninstall = "-u";

        #endregion

        #region Private Methods

        private static void PrintUsage()
        {
            Console.WriteLine( "Usage: {0} <{1} | {2}> <{3} | {4} | {5}>",
                               typeof( PerfCounter ).Name, ArgumentCategoryNameManagement, ArgumentCategoryNameServer,
                               ArgumentInstallationSwitchInstall, ArgumentInstallationSwitchRepair, ArgumentInstallationSwitchUninstall );
        }
        #endregion

        #region Public Methods

        public static int Main( string[] args )
        {
            // Exactly two arguments are required, the category and the switch.
            if( args.Length != 2 )
            {
                PrintUsage();
                return ( ( int )InstallationErrorCodes.UsageError );
            }

            // Undefined remains when the first argument matches neither category, and execution
            // then falls through to usage.
            PerformanceCountersCategoryType categoryType = PerformanceCountersCategoryType.Undefined;

            if( string.Equals( args[ 0 ], ArgumentCategoryNameManagement, StringComparison.CurrentCultureIgnoreCase ) )
            {
                categoryType = PerformanceCountersCategoryType.Management;
            }

            if( string.Equals( args[ 0 ], ArgumentCategoryNameServer, StringComparison.CurrentCultureIgnoreCase ) )
            {
                categoryType = PerformanceCountersCategoryType.Server;
            }

            // A valid category with an unknown switch also reaches the usage output below.
            if( categoryType != PerformanceCountersCategoryType.Undefined )
            {
                if( string.Equals( args[ 1 ], ArgumentInstallationSwitchInstall, StringComparison.CurrentCultureIgnoreCase ) )
                {
                    return InstallPerformanceCounters( categoryType );
                }

                if( string.Equals( args[ 1 ], ArgumentInstallationSwitchRepair, StringComparison.CurrentCultureIgnoreCase ) )
                {
                    return RepairPerformanceCounters( categoryType );
                }

                if( string.Equals( args[ 1 ], ArgumentInstallationSwitchUninstall, StringComparison.CurrentCultureIgnoreCase ) )
                {
                    return UninstallPerformanceCounters( categoryType );
                }
            }

            PrintUsage();
            return ( int )InstallationErrorCodes.UsageError;
        }

        private static int InstallPerformanceCounters( PerformanceCountersCategoryType categoryType )
        {
            try
            {
                // Install will not replace an existing category. CategoryAlreadyExistsException is
                // reported separately from other errors so the user knows to remove the old
                // category first.
                PerformanceCountersUtils.CreateCategory( categoryType, PerformanceCountersCreator.GetCounterCreationData( categoryType ));
            }
            catch ( CategoryAlreadyExistsException e )
            {
                Console.WriteLine("Category already exists, if it's the wrong category, try removing the previous category first.");
                Console.WriteLine("{0}", e.Message);
                return ((int)InstallationErrorCodes.Failure);
            }
            catch( Exception e )
            {
                Console.WriteLine( "Unhandled exception when trying to create counters: {0}", e );
                return ( ( int )InstallationErrorCodes.Failure );
            }

            return ( ( int )InstallationErrorCodes.Success );
        }

        private static int RepairPerformanceCounters( PerformanceCountersCategoryType categoryType )
        {
            try
            {
                PerformanceCountersUtils.CreateCategory( categoryType, PerformanceCountersCreator.GetCounterCreationData( categoryType ) );
            }
            catch( CategoryAlreadyExistsException )
            {
                // Repair treats an existing category as something to replace rather than an error.
                Console.WriteLine( "Category already exists, removing and recreating." );

                try
                {
                    // When the delete fails, Failure is returned and nothing is recreated.
                    PerformanceCountersUtils.DeleteCategory( categoryType );
                }
                catch( Exception e )
                {
                    Console.WriteLine( "Delete old category failed: {0}", e );
                    return ( ( int )InstallationErrorCodes.Failure );
                }

                // The second create goes through InstallPerformanceCounters, so its errors are
                // reported by that method's handlers and its code is returned.
                return InstallPerformanceCounters( categoryType );
            }
            catch( Exception e )
            {
                Console.WriteLine( "Unhandled exception when trying to create counters: {0}", e );
                return ( int )InstallationErrorCodes.Failure;
            }

            // Reached only when the first create succeeded, meaning the category did not exist
            // before.
            return ( int )InstallationErrorCodes.Success;
        }

        private static int UninstallPerformanceCounters( PerformanceCountersCategoryType categoryType )
        {
            try
            {
                // Any exception from the delete, including a category that is missing, ends as
                // Failure.
                PerformanceCountersUtils.DeleteCategory( categoryType );
            }
            catch( Exception e )
            {
                Console.WriteLine( "Delete catagory failed: {0}", e );
                return ( ( int )InstallationErrorCodes.Failure );
            }

            return ( ( int )InstallationErrorCodes.Success );
        }
        #endregion
    }
}
