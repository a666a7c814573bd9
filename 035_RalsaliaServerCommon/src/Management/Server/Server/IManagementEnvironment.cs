/*
 * Defines the one object through which management-server code gets its collaborators: stores,
 * validators, storage operations, task and report facilities, file systems, license and service
 * managers, and Mongo setup. Members come in three shapes: Create… methods, Get… methods and
 * read-only properties. The interface does not say whether a call returns a fresh or a shared
 * instance, so callers should rely on neither. It also inherits filter-object creation,
 * authenticator creation and USMT version detection from its three base interfaces, and takes in
 * the two global file systems and an unhandled-exception handler.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Drivers;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.BackRunner;
using Ralsalia.Server.Common.Management.Server.BackRunner.Drivers;
using Ralsalia.Server.Common.Management.Server.Server.License;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;
using Ralsalia.Server.Common.Management.Server.Services;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Common.Reports;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Implementers must also satisfy IFilterObjectsCreator, IAuthenticatorCreator and
    /// IUsmtVersionDetector, so one environment object can be passed wherever any of those three is
    /// expected.
    /// </summary>
    public interface IManagementEnvironment : IFilterObjectsCreator, IAuthenticatorCreator, IUsmtVersionDetector
    {
        IPermissionsProvider CreatePermissionsProvider();

        IPagingStorageOperations GetPagingStorageOperations();

        ITaskCreator CreateTaskCreator();

        ICvdStore CreateCvdStore();

        ICertificateStore CreateCertificateStore();

        ILicenseManager LicenseManager { get; }

        IPoliciesStore CreatePoliciesStore();

        IEmailManager GetEmailManager();

        IEmailSettingValidation GetEmailSettingValidation();

        IReportManager GetReportManager();

        IReportValidation GetReportValidation();

        /// <summary>
        /// The only member shown that takes the file systems which GlobalFileSystem and
        /// GlobalNasFileSystem expose as read-only properties, and it takes both in a single call.
        /// </summary>
        void InitGlobalFileSystems(IFileSystem mirageFileSystem, IFileSystem nasFileSystem);
        IFileSystem GlobalFileSystem { get; }
        IFileSystem GlobalNasFileSystem { get; }

        IAuditEventGenerator CreateAuditEventGenerator();

        IPermissionsStore CreatePermissionsStore();

        IConfigurationValidation CreateConfigurationValidation();

        ICredentialsValidation CreateCredentialsValidation();

        ICvdObjectsValidation CreateCvdObjectsValidation();

        IDriveLetterValidator GetDriveLetterValidator();

        IEventLogger CreateEventLogger();

        ILocalServiceManager CreateLocalServiceManager();

        ICeipConfigWriter CreateCeipConfigWriter();

        IServiceManager CreateServiceManager();

        IManagementServiceManager CreateManagementServiceManager();

        IAdminApiLogic GetAdminApiLogic();

        IDevicesStore GetDevicesStore();

        IReportsStore GetReportsStore();

        IReportEmailTemplateStore GetReportEmailTemplateStore();

        IVolumeTableSerializer VolumeTableSerializer { get; }

        ICvdAccessorCreator CvdAccessorCreator { get; }

        IAssignmentCompatibilityVerifier GetAssignmentCompatibilityVerifier();

        IDashboardAgent GetDashboardAgent();

        IWorkQueueScheduler GetWorkQueueScheduler();

        IBiLocator GetBiLocator();

        /// <summary>
        /// Unlike the other factories here, this one has the caller pass in the importer's
        /// dependencies: target file system, copy scanner, INF signature calculator and INF parser.
        /// The same environment can therefore build importers over different target file systems.
        /// </summary>
        IDriverImporter CreateDriverImporter(IFileSystem targetFileSystem, ICopyScanner copyScanner, IInfSignatureCalc infSignatureCalc, IInfParser infParser);

        IManifestCachingUtils CreateManifestCachingUtils();

        IDriverStore GetDriverStore();

        IProfileStore GetProfileStore();

        ILicenseStore GetLicenseStore();

        IWolCoordinator GetWolCoordinator();

        IVolumeSynchronizer VolumeSynchronizer { get; }

        IExplorerTaskObserver GetExplorerTaskObserver();

        IServerRefresher CreateServerRefresher();

        IRemoteStorageUtils GetRemoteStorageUtils();

        IFileSystemStorageWrapper GetFileSystemStorageWrapper();

        /// <summary>
        /// Returns the concrete ProgramFilesValidator, whereas the Office validators that follow
        /// return ISpecificValidator, so callers of this one receive the concrete type.
        /// </summary>
        ProgramFilesValidator CreateOfficeConflictValidator();

        ISpecificValidator CreateOfficeConflictMigrationValidator();

        ISpecificValidator CreateOfficeBitnessConflictValidator();

        ISpecificValidator CreateOfficeBitnessConflictMigrationValidator();

        ISpecificValidator CreateOfficeBitnessConflictDayZeroValidator();

        ISpecificValidator CreateOfficeDeliveryUnsupportedValidator();

        IReporterProvider ReporterProvider { get; }
        IStorage Storage { get; }
        IVolumeMounter VolumeMounter { get; }
        /// <summary>
        /// DefaultVolume is a concrete Volume rather than an interface, unlike the properties just
        /// above it.
        /// </summary>
        Volume DefaultVolume { get; }
        IDataFetcherFactory GetDataFetcherFactory();
        IFetchingStation GetDataFetchingStation();
        IValidationSmith GetValidationSmith();
        IValidationsOperator GetValidationsOperator();
        /// <summary>
        /// GetValidationMechanics and GetVerificationMechanics share the IValidationMechanics
        /// return type, so only the method called decides which one a caller gets.
        /// </summary>
        IValidationMechanics GetValidationMechanics();
        IValidationMechanics GetVerificationMechanics();
        IProgramListDataFetcher GetBiMachineInventoryFetcher();

        IBaseImagesStore CreateBaseImagesStore();

        IVolumeStore CreateVolumeStore();

        IManagementStorageOperations GetManagementStorageOperations();

        ICommonStorageOperations GetCommonStorageOperations();

        ICollectionStorageOperations GetCollectionStorageOperations();

        ITaskMonitor GetTaskMonitor();

        IMessageEnqueuer CreateMessageEnqueuer();

        /// <summary>
        /// Hands out an IServerCommonEnvironment, so management code can reach common-server
        /// services through this same environment object.
        /// </summary>
        IServerCommonEnvironment CreateServerEnvironment();

        ISimpleValidations CreateSimpleValidations();

        IRegulator CreateRegulator();

        ICertificateWrapper CreateCertificateWrapper();

        /// <summary>
        /// Stores a handler with the same delegate shape as AppDomain.UnhandledException.
        /// InvokeUnhandledExceptionHandler below takes a Type and the event args, the two values
        /// that delegate needs when called.
        /// </summary>
        void SetUnhandleExceptionHanlder(EventHandler<UnhandledExceptionEventArgs> unhandledExceptionHandler);

        void InvokeUnhandledExceptionHandler(Type type, UnhandledExceptionEventArgs unhandledExceptionEventArgs);

        IOsFlowUtils OsFlowUtils { get; }

        IScheduleReportStore GetScheduleReportStore();

        IProcessRunner CreateProcessRunner();

        /// <summary>
        /// Mongo configuration and enabling come from two separate factory methods returning two
        /// distinct interfaces.
        /// </summary>
        IMongoConfigurer CreateMongoConfigurer();

        IMongoEnabler CreateMongoEnabler();
    }
}
