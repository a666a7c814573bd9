using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Events;
using Ralsalia.Common.Io;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.WakeOnLan;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Drivers;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.BackRunner;
using Ralsalia.Server.Common.Management.Server.BackRunner.Drivers;
using Ralsalia.Server.Common.Management.Server.Server.License;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;
using Ralsalia.Server.Common.Management.Server.Services;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Common.Reports;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Server.Server;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// The management server's environment (ManagementLoader hands it to
    /// ManagementEnvironment.SetProvider): storage, stores and services come from the server's
    /// common environment; the validation chain, licence manager and licence store, the
    /// authenticator, its cache, the dashboard agent and the admin API logic are created here once.
    /// </summary>
    public class ManagementEnvironmentProvider : IManagementEnvironment
    {
        private readonly IServerCommonEnvironment environment;
        private readonly IMongoMetricManager mongoMetricManager;
        private readonly ILicenseManager licenseManager = new LicenseManager();
        private readonly IDriveLetterValidator driveLetterValidator = new DriveLetterValidator();
        private readonly IDataFetcherFactory dataFetcherFactory = new DataFetcherFactory();
        private readonly IOsFlowUtils osFlowUtils = new OsFlowUtils();
        private readonly IValidationMechanics validationMechanics;
        private readonly IValidationMechanics verificationMechanics;
        private EventHandler<UnhandledExceptionEventArgs> unhandledExceptionHandler;
        private IWorkQueueScheduler workQueueScheduler;
        private IAdminApiLogic adminApiLogic;
        private readonly IExplorerTaskObserver explorerTaskObserver = new ExplorerTaskObserver();
        private IDashboardAgent dashboardAgent;

        public ManagementEnvironmentProvider(IServerCommonEnvironment environment, IMongoMetricManager mongoMetricManager)
        {
            this.environment = environment;
            this.mongoMetricManager = mongoMetricManager;
            validationMechanics = CreateMechanics(false);
            verificationMechanics = CreateMechanics(true);
        }

        /// <summary>
        /// A fetching station gathers the fetchers of one validation, so the long-lived mechanics
        /// get a station that uses a new one for each validation.
        /// </summary>
        private IValidationMechanics CreateMechanics(bool verification)
        {
            return new ValidationMechanics(CreateRegulator(), GetValidationSmith(), new StationPerValidation(this),
                                           GetValidationsOperator(), GetDriveLetterValidator(), verification);
        }

        private class StationPerValidation : IFetchingStation
        {
            private readonly ManagementEnvironmentProvider provider;

            public StationPerValidation(ManagementEnvironmentProvider provider)
            {
                this.provider = provider;
            }

            public ValidationDataOut FetchData(IList<IValidator> validators, ValidationDataIn infos)
            {
                return provider.GetDataFetchingStation().FetchData(validators, infos);
            }
        }

        #region Storage and environments

        public IStorage Storage
        {
            get { return environment.Storage; }
        }

        public IServerCommonEnvironment CreateServerEnvironment()
        {
            return environment;
        }

        public IPagingStorageOperations GetPagingStorageOperations()
        {
            return environment.PagingStorageOperations;
        }

        public IManagementStorageOperations GetManagementStorageOperations()
        {
            return environment.ManagementStorageOperations;
        }

        public ICommonStorageOperations GetCommonStorageOperations()
        {
            return environment.CommonStorageOperations;
        }

        public ICollectionStorageOperations GetCollectionStorageOperations()
        {
            return environment.CollectionStorageOperations;
        }

        public IAuditEventGenerator CreateAuditEventGenerator()
        {
            return new AuditEventGenerator(Storage, GetManagementStorageOperations(), GetCommonStorageOperations());
        }

        public ITaskMonitor GetTaskMonitor()
        {
            return new TaskMonitor(environment);
        }

        public IEventLogger CreateEventLogger()
        {
            return environment.EventLogger;
        }

        public IMessageEnqueuer CreateMessageEnqueuer()
        {
            return environment.CreateMessageEnqueuer();
        }

        public IProjectionTransformer CreateProjectionTransformer()
        {
            return environment.CreateProjectionTransformer();
        }

        public IQueryFilterManager CreateQueryFilterManager()
        {
            return environment.CreateQueryFilterManager();
        }

        public IUsmtImporter CreateUsmtImporter()
        {
            return environment.CreateUsmtImporter();
        }

        public ISimpleValidations CreateSimpleValidations()
        {
            return environment.SimpleValidations;
        }

        public void InitGlobalFileSystems(IFileSystem mirageFileSystem, IFileSystem nasFileSystem)
        {
            environment.InitGlobalFileSystems(mirageFileSystem, nasFileSystem);
        }

        public IFileSystem GlobalFileSystem
        {
            get { return environment.GlobalFileSystem; }
        }

        public IFileSystem GlobalNasFileSystem
        {
            get { return environment.GlobalNasFileSystem; }
        }

        public IVolumeMounter VolumeMounter
        {
            get { return environment.VolumeMounter; }
        }

        /// <summary>
        /// The volume mounter also synchronizes the volumes.
        /// </summary>
        public IVolumeSynchronizer VolumeSynchronizer
        {
            get { return environment.VolumeMounter; }
        }

        public Volume DefaultVolume
        {
            get { return environment.DefaultVolume; }
        }

        public IVolumeStore CreateVolumeStore()
        {
            return environment.VolumeStore;
        }

        public ICvdAccessorCreator CvdAccessorCreator
        {
            get { return environment.CvdAccessorCreator; }
        }

        public IBiLocator GetBiLocator()
        {
            return environment.GetBiLocator();
        }

        public IProfileStore GetProfileStore()
        {
            return environment.GetProfileStore();
        }

        public IOsFlowUtils OsFlowUtils
        {
            get { return osFlowUtils; }
        }

        public IManagementServiceManager CreateManagementServiceManager()
        {
            return new ManagementServiceManager();
        }

        /// <summary>
        /// One scheduler runs the management tasks of the work queue; the loader starts and stops
        /// it through this member. Management tasks read the database directly, so the queue has
        /// no server storage adapter.
        /// </summary>
        public IWorkQueueScheduler GetWorkQueueScheduler()
        {
            lock (this)
            {
                if (workQueueScheduler == null)
                {
                    int pollingIntervalMs = ConfigEnvironment.GetConfigNumericInt("workQueuePollingInterval", 15000);
                    int threadNumber = ConfigEnvironment.GetConfigNumericInt("workQueueThreadNumber", 5);
                    var workQueue = new WorkQueue(environment, null, TaskDispatcherType.ManagementTask);
                    workQueueScheduler = new WorkQueueScheduler(workQueue, pollingIntervalMs, threadNumber, environment.Scheduler,
                                                                environment.ThreadSleepUtils, environment, new WaitServices(), ReporterProvider);
                }
                return workQueueScheduler;
            }
        }

        /// <summary>
        /// One admin logic serves the admin API that LicensedAdminApi publishes and the server's
        /// own callers; it is built on first use, from this environment.
        /// </summary>
        public IAdminApiLogic GetAdminApiLogic()
        {
            lock (this)
            {
                return adminApiLogic ?? (adminApiLogic = new AdminApiLogic());
            }
        }

        /// <summary>
        /// One observer holds every stream the explorer opened, so that shutdown closes them all.
        /// </summary>
        public IExplorerTaskObserver GetExplorerTaskObserver()
        {
            return explorerTaskObserver;
        }

        public IFileSystemStorageWrapper GetFileSystemStorageWrapper()
        {
            return new FileSystemStorageWrapper(environment);
        }

        public IManifestCachingUtils CreateManifestCachingUtils()
        {
            return new ManifestCachingUtils();
        }

        public ICertificateStore CreateCertificateStore()
        {
            return new CertificateStore(environment);
        }

        public ITaskCreator CreateTaskCreator()
        {
            return new TaskCreator(environment, GetWorkQueueScheduler());
        }

        public ILocalServiceManager CreateLocalServiceManager()
        {
            return new LocalServiceManager(CreateManagementServiceManager());
        }

        public IServiceManager CreateServiceManager()
        {
            return new ServiceManager(environment, CreateManagementServiceManager());
        }

        public IReporterProvider ReporterProvider
        {
            get { return new ReportProvider(environment); }
        }

        public IReportsStore GetReportsStore()
        {
            return new ReportsStore(ReporterProvider, new ReportConverterProvider(), environment, CreateTaskCreator());
        }

        public IServerRefresher CreateServerRefresher()
        {
            return new ServerRefresher(environment);
        }

        public IMongoConfigurer CreateMongoConfigurer()
        {
            string installDirectory = MongoDbUtils.GetInstallDirectory();
            return new MongoConfigurerFactory().CreateMongoConfigurer(environment, CreateManagementServiceManager(), installDirectory,
                                                                      new MongoReplsetOperations(installDirectory), mongoMetricManager);
        }

        public void SetUnhandleExceptionHanlder(EventHandler<UnhandledExceptionEventArgs> unhandledExceptionHandler)
        {
            this.unhandledExceptionHandler = unhandledExceptionHandler;
        }

        public void InvokeUnhandledExceptionHandler(Type type, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var handler = unhandledExceptionHandler;
            if (handler != null)
            {
                handler(type, unhandledExceptionEventArgs);
            }
        }

        #endregion

        #region Licence and security

        public ILicenseManager LicenseManager
        {
            get { return licenseManager; }
        }

        public ILicenseStore GetLicenseStore()
        {
            return new LicenseStore(licenseManager);
        }

        public IAdWrapper CreateAdWrapper()
        {
            return environment.AuthenticatorCreator.CreateAdWrapper();
        }

        public IActiveDirectoryAutenticatorCache GetAuthenticatorCache()
        {
            return environment.AuthenticatorCreator.GetAuthenticatorCache();
        }

        public IAuthenticator CreateAuthenticator()
        {
            return environment.AuthenticatorCreator.CreateAuthenticator();
        }

        public IPermissionsStore CreatePermissionsStore()
        {
            return new PermissionsStore(Storage, GetManagementStorageOperations(), GetAuthenticatorCache());
        }

        #endregion

        #region Validation

        public IRegulator CreateRegulator()
        {
            return new Regulator();
        }

        public IValidationSmith GetValidationSmith()
        {
            return new ValidationSmith();
        }

        public IFetchingStation GetDataFetchingStation()
        {
            return new FetchingStation();
        }

        public IValidationsOperator GetValidationsOperator()
        {
            return new ValidationsOperator();
        }

        public IDataFetcherFactory GetDataFetcherFactory()
        {
            return dataFetcherFactory;
        }

        public IDriveLetterValidator GetDriveLetterValidator()
        {
            return driveLetterValidator;
        }

        public IValidationMechanics GetValidationMechanics()
        {
            return validationMechanics;
        }

        public IValidationMechanics GetVerificationMechanics()
        {
            return verificationMechanics;
        }

        #endregion

        #region Stores, validations and services

        public IPermissionsProvider CreatePermissionsProvider()
        {
            return new PermissionsProvider(Storage, GetManagementStorageOperations(), CreatePermissionsStore());
        }

        public ICvdStore CreateCvdStore()
        {
            return new CvdStore(environment, this);
        }

        public IPoliciesStore CreatePoliciesStore()
        {
            return new PoliciesStore(environment, this, new PolicyMerger());
        }

        public IEmailManager GetEmailManager()
        {
            return new EmailManager(Storage, GetManagementStorageOperations(), new EmailSender());
        }

        public IEmailSettingValidation GetEmailSettingValidation()
        {
            return new EmailSettingValidation(GetEmailManager());
        }

        public IReportManager GetReportManager()
        {
            return new ReportManager(Storage, GetManagementStorageOperations(), GetReportValidation());
        }

        public IReportValidation GetReportValidation()
        {
            return new ReportValidation();
        }

        public IConfigurationValidation CreateConfigurationValidation()
        {
            return new ConfigurationValidation();
        }

        /// <summary>
        /// The join account comes scrambled; the scrambler is the common environment's.
        /// </summary>
        public ICredentialsValidation CreateCredentialsValidation()
        {
            return new CredentialsValidation(() => environment.Scrambler, new DirectoryEntryFacade());
        }

        public ICvdObjectsValidation CreateCvdObjectsValidation()
        {
            return new CvdObjectsValidation();
        }

        public ICeipConfigWriter CreateCeipConfigWriter()
        {
            return new CeipConfigWriter();
        }

        public IDevicesStore GetDevicesStore()
        {
            return new DevicesStore();
        }

        public IReportEmailTemplateStore GetReportEmailTemplateStore()
        {
            return new ReportEmailTemplateStore(environment);
        }

        public IVolumeTableSerializer VolumeTableSerializer
        {
            get { return new VolumeTableSerializer(); }
        }

        public IAssignmentCompatibilityVerifier GetAssignmentCompatibilityVerifier()
        {
            return new AssignmentCompatibilityVerifier(CreateCvdObjectsValidation(), CreateCredentialsValidation(), GetValidationMechanics());
        }

        /// <summary>
        /// One agent gathers the dashboard's figures: the loader starts it and the admin API reads
        /// what it gathered.
        /// </summary>
        public IDashboardAgent GetDashboardAgent()
        {
            lock (this)
            {
                return dashboardAgent ?? (dashboardAgent = new DashboardAgent(environment, licenseManager));
            }
        }

        /// <summary>
        /// The drivers' files go to the service files, as the import-drivers task puts them.
        /// </summary>
        public IDriverImporter CreateDriverImporter(IFileSystem targetFileSystem, ICopyScanner copyScanner, IInfSignatureCalc infSignatureCalc, IInfParser infParser)
        {
            return new DriverImporter(environment, infSignatureCalc, infParser);
        }

        public IDriverStore GetDriverStore()
        {
            return new DriverStore(environment, this);
        }

        public IWolCoordinator GetWolCoordinator()
        {
            return new WolCoordinator(new WolPitcher(new WolClient()), GetCommonStorageOperations(), Storage);
        }

        public IRemoteStorageUtils GetRemoteStorageUtils()
        {
            return new RemoteStorageUtils();
        }

        public ProgramFilesValidator CreateOfficeConflictValidator()
        {
            return new OfficeConflictValidator(new ArpToOfficeConverter(), new ValidationMapper());
        }

        public ISpecificValidator CreateOfficeConflictMigrationValidator()
        {
            return new OfficeConflictMigrationValidator(new ArpToOfficeConverter(), new ValidationMapper());
        }

        public ISpecificValidator CreateOfficeBitnessConflictValidator()
        {
            return new OfficeBitnessConflictValidator();
        }

        public ISpecificValidator CreateOfficeBitnessConflictMigrationValidator()
        {
            return new OfficeBitnessConflictMigrationValidator();
        }

        public ISpecificValidator CreateOfficeBitnessConflictDayZeroValidator()
        {
            return new OfficeBitnessConflictDayZeroValidator();
        }

        public ISpecificValidator CreateOfficeDeliveryUnsupportedValidator()
        {
            return new OfficeDeliveryUnsupportedValidator();
        }

        /// <summary>
        /// The base and app layers' machine inventories, each read once from its layer.
        /// </summary>
        public IProgramListDataFetcher GetBiMachineInventoryFetcher()
        {
            return new CachingLayerMachineInventoryFetcher(ServerEventMajorCode.GET_BI_MACHINE_INVENTORY_FAILED);
        }

        public IBaseImagesStore CreateBaseImagesStore()
        {
            return new BaseImagesStore(environment, this, new CloneBaseImagesStore(new BiCloneHelper(environment, CreateTaskCreator(), GetTaskMonitor())));
        }

        public ICertificateWrapper CreateCertificateWrapper()
        {
            return new CertificateWrapper();
        }

        public IScheduleReportStore GetScheduleReportStore()
        {
            return new ScheduleReportStore(environment);
        }

        public IProcessRunner CreateProcessRunner()
        {
            return new ProcessRunner();
        }

        public IMongoEnabler CreateMongoEnabler()
        {
            return new MongoEnabler(Storage, GetCommonStorageOperations(), CreateMongoConfigurer());
        }

        #endregion
    }
}
