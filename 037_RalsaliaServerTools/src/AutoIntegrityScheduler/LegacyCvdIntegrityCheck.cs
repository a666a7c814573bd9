/*
 * Gathers the CVDs named by integrity-error events into a new collection, then runs an
 * IntegrityScheduler over that collection. Main builds an instance from the arguments (defaults,
 * parsing, validation, then connecting) and calls Go. CreatCollectionForIntegrityScan fetches the
 * events and the non-archived CVDs they name. It keeps only events whose CVD was found, is not
 * being force-restored and has not uploaded since the event, and only then creates the collection
 * and adds those CVDs. When no event survives, an ApplicationException ends the run and Go prints
 * that no scan is needed.
 */
namespace Ralsalia.Server.Tools.AutoIntegrityScheduler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Ralsalia.Server.Tools.Common;
    using Ralsalia.Server.Tools.IntegrityScheduler;

    using Management.Common;
    using Ralsalia.Common.SerializedObjects;

    public class LegacyCvdIntegrityCheck
    {
        /// <summary>
        /// With a supplied adapter only the public CreatCollectionForIntegrityScan is reachable,
        /// and the collection name and scan settings stay unset.
        /// </summary>
        public LegacyCvdIntegrityCheck(IAutoIntegrityAdminApiAdapter adminApi)
        {
            this.adminApi = adminApi;
        }

        private LegacyCvdIntegrityCheck(IEnumerable<string> args)
        {
            this.serverAddress = null;
            // The name carries the current UTC time, formatted by the current culture, so runs at
            // different times get different collection names.
            this.collection = DateTime.UtcNow + " Auto Integrity Scan";
            // -1 marks the value as not given, and ParamsSanity rejects it, so an explicit
            // "-concurrentScans -1" is also treated as missing.
            this.concurrentScans = -1;
            // No argument changes daysBack; it is always 30.
            this.daysBack = 30;
            this.scanMode = "FixForUpload";

            this.ParseArguments(args.ToList());
            this.ParamsSanity();

            // The server connection is opened only after the arguments have passed validation.
            this.adminApi = new AutoIntegrityAdminApiAdapter(this.serverAddress);
        }

        public static int Main(string[] args)
        {
            try
            {
                (new LegacyCvdIntegrityCheck(args)).Go();
            }
            catch (SyntaxException exception)
            {
                // Syntax errors print the message and the usage text, then fall through to exit
                // code 0.
                Console.Out.WriteLine(exception.Message);
                Usage();
            }
            catch (Exception exception)
            {
                // Other exceptions are printed in full and return -1. Errors that Go prints and
                // rethrows therefore appear twice.
                Console.Out.WriteLine(exception);
                return -1;
            }

            return 0;
        }

        private void Go()
        {
            try
            {
                // The collection step runs first, so an empty event set stops the run before any
                // scheduler is started.
                this.CreatCollectionForIntegrityScan();
                (new IntegrityScheduler(this.serverAddress, this.collection, this.concurrentScans, this.daysBack, this.cvdIntegrityMode)).Go();
            }
            catch (SyntaxException exception)
            {
                Console.Out.WriteLine(exception.Message);
                Usage();
            }
            catch (ApplicationException)
            {
                // ValidateEvents throws this when no event remains, and it is treated as a normal
                // end.
                Console.Out.WriteLine("No CVD needs an integrity scan");
                return;
            }
            catch (Exception exception)
            {
                Console.Out.WriteLine(exception);
                throw;
            }
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0}", typeof(LegacyCvdIntegrityCheck).Name);
            Console.Out.WriteLine("\t-serverAddress [Management Server Address]");
            Console.Out.WriteLine("\t-concurrentScans [number of concurrent integrity scans. Recommended 1-5]");
            Console.Out.WriteLine("\t-scanMode [Optional. FixForUpload (Default), CheckOnly, FixForRestore, ProactiveFixForRestore, ProactiveFixForUpload]");
        }

        /// <summary>
        /// Consumes the list from the front, lowercasing each option name before matching and
        /// taking the next element as its value. An option with no value raises a SyntaxException.
        /// A non-numeric concurrentScans makes Convert.ToInt32 throw a FormatException, which Main
        /// reports with -1.
        /// </summary>
        private void ParseArguments(IList<string> argsList)
        {
            while (argsList.Count > 0)
            {
                string arg = RemoveFirstArgument(argsList);

                switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
                {
                    case "-serveraddress":
                        this.serverAddress = RemoveFirstArgument(argsList);
                        break;
                    case "-concurrentscans":
                        this.concurrentScans = Convert.ToInt32(RemoveFirstArgument(argsList));
                        break;
                    case "-scanmode":
                        this.scanMode = RemoveFirstArgument(argsList);
                        break;
                    default:
                        throw new SyntaxException(string.Format("Unexpected parameter: {0}", arg));
                }
            }
        }

        private void ParamsSanity()
        {
            if (this.serverAddress == null)
            {
                throw new SyntaxException("Missing parameter: serverAddress");
            }

            if (this.concurrentScans == -1)
            {
                throw new SyntaxException("Missing parameter: concurrentScans");
            }

            this.ValidateIntegrityMode(this.scanMode);
        }

        private void ValidateIntegrityMode(string integrityMode)
        {
            try
            {
                // Parsing ignores case, so "checkonly" selects CheckOnly. An unknown name throws
                // ArgumentException, which is turned into a SyntaxException.
                this.cvdIntegrityMode = (CvdIntegrityMode)Enum.Parse(typeof(CvdIntegrityMode), integrityMode, true);
            }
            catch (ArgumentException)
            {
                throw new SyntaxException("Illegal scan mode");
            }
        }

        private static string RemoveFirstArgument(IList<string> argsList)
        {
            if (argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }

            string arg = argsList[0];
            argsList.RemoveAt(0);
            return arg;
        }

        private void GetAllRelevantEventsAndCvds()
        {
            this.GetEventsAndCvds();
            this.FilterEvents();
            this.ValidateEvents();
        }

        private void FilterEvents()
        {
            // Duplicate CVD ids among the returned CVDs would make ToDictionary throw.
            this.cvdIdToCvd = this.realCvds.ToDictionary(cvd => cvd.PvdId, cvd => cvd);
            // Where is deferred, so this filtering runs again, and events are re-fetched through
            // the adapter, each time events is enumerated.
            this.events = this.events.Where(evnt =>
                this.cvdIdToCvd.Keys.Contains(evnt.CvdId) &&
                !CvdInRestore(this.cvdIdToCvd[evnt.CvdId]) &&
                this.CvdDidntUploadAfterEvent(evnt));
        }

        private bool CvdDidntUploadAfterEvent(EventInfo evnt)
        {
            // Strictly earlier: an upload at exactly the event time keeps the CVD out of the
            // collection.
            return this.cvdIdToCvd[evnt.CvdId].LastUploadTime < evnt.LastTime;
        }

        private static bool CvdInRestore(ManagementCvdInfo cvd)
        {
            // A CVD without status is treated as not being restored.
            if (cvd.Status == null)
            {
                return false;
            }

            var cvdStatus = (DesktopState)cvd.Status.State;
            // Any one of the three forced-restore flags excludes the CVD.
            return cvdStatus.HasFlag(DesktopState.ForcingRestoreSnapshot) ||
                   cvdStatus.HasFlag(DesktopState.ForcingRestoreReference) ||
                   cvdStatus.HasFlag(DesktopState.ForcingRestoringVhd);
        }

        private void GetEventsAndCvds()
        {
            this.events = this.adminApi.GetAllRelevantEvents();
            // Several events can name the same CVD. The sequence stays lazy and is enumerated by
            // GetCvds.
            var cvds = this.events.Select(evnt => evnt.CvdId).Distinct();
            this.realCvds = this.adminApi.GetCvds(cvds);
        }

        public void CreatCollectionForIntegrityScan()
        {
            // Events are filtered and validated before anything is created on the server, so no
            // empty collection is added.
            this.GetAllRelevantEventsAndCvds();
            this.CreateCollection();
            this.AddCvdsToCollection();
        }

        private void ValidateEvents()
        {
            if (this.EventsNullOrEmpty())
            {
                Console.WriteLine("No CVDs with previous integrity error were found");
                throw new ApplicationException();
            }
        }

        private void AddCvdsToCollection()
        {
            // Distinct, because several remaining events can belong to one CVD.
            var cvdIds = this.events.Select(evnt => evnt.CvdId).Distinct().ToList();
            this.adminApi.AddCvdsToCollection(this.collectionId, cvdIds);
            Console.WriteLine("Created a collection named '{0}', with {1} CVDs", this.collection, cvdIds.Count);
        }

        private void CreateCollection()
        {
            var description = DateTime.UtcNow + " Collection of CVDs with error on previous integrity scan";
            this.collectionId = this.adminApi.AddCollection(this.collection, description, null);
            Console.WriteLine("Collection created with name {0} and ID {1}", this.collection, this.collectionId);
        }

        private bool EventsNullOrEmpty()
        {
            // Any runs the deferred query, so this check already calls the server.
            return this.events == null || !this.events.Any();
        }

        private readonly IAutoIntegrityAdminApiAdapter adminApi;
        private IEnumerable<EventInfo> events;
        private string serverAddress;
        private readonly string collection;
        private CollectionId collectionId;
        private int concurrentScans;
        private readonly int daysBack;
        private string scanMode;
        private IEnumerable<ManagementCvdInfo> realCvds;
        private Dictionary<PvdId, ManagementCvdInfo> cvdIdToCvd;
        private CvdIntegrityMode cvdIntegrityMode;
    }
}
