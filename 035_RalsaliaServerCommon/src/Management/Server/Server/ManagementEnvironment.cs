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
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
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
    /// The management server's single point of access to its stores, validators and services:
    /// the server sets the provider once at start (SetProvider), and code anywhere reaches the
    /// environment through these static members.
    /// </summary>
    public static class ManagementEnvironment
    {
        private static IManagementEnvironment provider;

        public static void SetProvider(IManagementEnvironment managementEnvironment)
        {
            provider = managementEnvironment;
        }

        public static IAdWrapper CreateAdWrapper()
        {
            return provider.CreateAdWrapper();
        }

        public static IAuditEventGenerator CreateAuditEventGenerator()
        {
            return provider.CreateAuditEventGenerator();
        }

        public static IAuthenticator CreateAuthenticator()
        {
            return provider.CreateAuthenticator();
        }

        public static IBaseImagesStore CreateBaseImagesStore()
        {
            return provider.CreateBaseImagesStore();
        }

        public static ICeipConfigWriter CreateCeipConfigWriter()
        {
            return provider.CreateCeipConfigWriter();
        }

        public static ICertificateStore CreateCertificateStore()
        {
            return provider.CreateCertificateStore();
        }

        public static IConfigurationValidation CreateConfigurationValidation()
        {
            return provider.CreateConfigurationValidation();
        }

        public static ICredentialsValidation CreateCredentialsValidation()
        {
            return provider.CreateCredentialsValidation();
        }

        public static IProcessRunner CreateProcessRunner()
        {
            return provider.CreateProcessRunner();
        }

        public static ICvdStore CreateCvdStore()
        {
            return provider.CreateCvdStore();
        }

        public static IEventLogger CreateEventLogger()
        {
            return provider.CreateEventLogger();
        }

        public static IExplorerTaskObserver CreateExplorerTaskObserver()
        {
            return provider.GetExplorerTaskObserver();
        }

        public static ILocalServiceManager CreateLocalServiceManager()
        {
            return provider.CreateLocalServiceManager();
        }

        public static IManifestCachingUtils CreateManifestCachingUtils()
        {
            return provider.CreateManifestCachingUtils();
        }

        public static IMessageEnqueuer CreateMessageEnqueuer()
        {
            return provider.CreateMessageEnqueuer();
        }

        public static IMongoConfigurer CreateMongoConfigurer()
        {
            return provider.CreateMongoConfigurer();
        }

        public static IPagingStorageOperations CreatePagingStorageOperations()
        {
            return provider.GetPagingStorageOperations();
        }

        public static IPermissionsStore CreatePermissionsStore()
        {
            return provider.CreatePermissionsStore();
        }

        public static IPoliciesStore CreatePoliciesStore()
        {
            return provider.CreatePoliciesStore();
        }

        public static IServerCommonEnvironment CreateServerEnvironment()
        {
            return provider.CreateServerEnvironment();
        }

        public static IServerRefresher CreateServerRefresher()
        {
            return provider.CreateServerRefresher();
        }

        public static IServiceManager CreateServiceManager()
        {
            return provider.CreateServiceManager();
        }

        public static ISimpleValidations CreateSimpleValidations()
        {
            return provider.CreateSimpleValidations();
        }

        public static ITaskCreator CreateTaskCreator()
        {
            return provider.CreateTaskCreator();
        }

        public static IVolumeStore CreateVolumeStore()
        {
            return provider.CreateVolumeStore();
        }

        public static ICvdAccessorCreator CvdAccessorCreator
        {
            get { return provider.CvdAccessorCreator; }
        }

        public static IAdminApiLogic GetAdminApiLogic()
        {
            return provider.GetAdminApiLogic();
        }

        public static IAssignmentCompatibilityVerifier GetAssignmentCompatibilityVerifier()
        {
            return provider.GetAssignmentCompatibilityVerifier();
        }

        public static IActiveDirectoryAutenticatorCache GetAuthenticatorCache()
        {
            return provider.GetAuthenticatorCache();
        }

        public static IBiLocator GetBiLocator()
        {
            return provider.GetBiLocator();
        }

        public static ICollectionStorageOperations GetCollectionStorageOperations()
        {
            return provider.GetCollectionStorageOperations();
        }

        public static ICommonStorageOperations GetCommonStorageOperations()
        {
            return provider.GetCommonStorageOperations();
        }

        public static IDashboardAgent GetDashboardAgent()
        {
            return provider.GetDashboardAgent();
        }

        public static IDataFetcherFactory GetDataFetcherFactory()
        {
            return provider.GetDataFetcherFactory();
        }

        public static IDevicesStore GetDevicesStore()
        {
            return provider.GetDevicesStore();
        }

        public static IDriveLetterValidator GetDriveLetterValidator()
        {
            return provider.GetDriveLetterValidator();
        }

        public static IDriverStore GetDriverStore()
        {
            return provider.GetDriverStore();
        }

        public static IEmailManager GetEmailManager()
        {
            return provider.GetEmailManager();
        }

        public static IEmailSettingValidation GetEmailSettingValidation()
        {
            return provider.GetEmailSettingValidation();
        }

        public static IFileSystemStorageWrapper GetFileSystemStorageWrapper()
        {
            return provider.GetFileSystemStorageWrapper();
        }

        public static ILicenseStore GetLicenseStore()
        {
            return provider.GetLicenseStore();
        }

        public static IManagementStorageOperations GetManagementStorageOperations()
        {
            return provider.GetManagementStorageOperations();
        }

        public static IProfileStore GetProfileStore()
        {
            return provider.GetProfileStore();
        }

        public static IReportManager GetReportManager()
        {
            return provider.GetReportManager();
        }

        public static IReportValidation GetReportValidation()
        {
            return provider.GetReportValidation();
        }

        public static IScheduleReportStore GetScheduleReportStore()
        {
            return provider.GetScheduleReportStore();
        }

        public static IReportsStore GetReportsStore()
        {
            return provider.GetReportsStore();
        }

        public static ITaskMonitor GetTaskMonitor()
        {
            return provider.GetTaskMonitor();
        }

        public static IValidationMechanics GetValidationMechanics()
        {
            return provider.GetValidationMechanics();
        }

        public static IValidationMechanics GetVerificationMechanics()
        {
            return provider.GetVerificationMechanics();
        }

        public static IVolumeMounter GetVolumeMounter()
        {
            return provider.VolumeMounter;
        }

        public static IVolumeTableSerializer GetVolumeTableSerializer()
        {
            return provider.VolumeTableSerializer;
        }

        public static IWorkQueueScheduler GetWorkQueueScheduler()
        {
            return provider.GetWorkQueueScheduler();
        }

        public static void InitGlobalFileSystems(IFileSystem mirageFileSystem, IFileSystem nasFileSystem)
        {
            provider.InitGlobalFileSystems(mirageFileSystem, nasFileSystem);
        }

        public static ILicenseManager LicenseManager
        {
            get { return provider.LicenseManager; }
        }

        public static IOsFlowUtils OsFlowUtils
        {
            get { return provider.OsFlowUtils; }
        }

        public static IStorage Storage
        {
            get { return provider.Storage; }
        }

        public static void SetUnhandleExceptionHanlder(EventHandler<UnhandledExceptionEventArgs> unhandledExceptionHandler)
        {
            provider.SetUnhandleExceptionHanlder(unhandledExceptionHandler);
        }
    }
}
