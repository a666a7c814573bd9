using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Management.Common;
using Ralsalia.Management.ReportCommon;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using System.ServiceModel;
using Ralsalia.Common.Events;
using System.IO;
using NHibernate;
using NHibernate.Exceptions;
using System.DirectoryServices.AccountManagement;
using Ralsalia.Server.Common.Entities;


namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
	public partial class AdminApiLogic : IAdminApiLogic
	{
		#region Constructors

		public AdminApiLogic()
		{
			// The server environment is created first because the storage field (next line), the
			// USMT store and ElementNameUtil all come from it. Every other dependency comes from
			// ManagementEnvironment.
			serverCommonEnvironment = ManagementEnvironment.CreateServerEnvironment();
			storage = serverCommonEnvironment.Storage;
			authenticator = ManagementEnvironment.CreateAuthenticator();
			authenticatorCache = ManagementEnvironment.GetAuthenticatorCache();
			taskCreator = ManagementEnvironment.CreateTaskCreator();
			dashboardAgent = ManagementEnvironment.GetDashboardAgent();
			taskMonitor = ManagementEnvironment.GetTaskMonitor();
			messageQueue = ManagementEnvironment.CreateMessageEnqueuer();
			baseImagesStore = ManagementEnvironment.CreateBaseImagesStore();
			policiesStore = ManagementEnvironment.CreatePoliciesStore();
			assignmentCompatibilityVerifier = ManagementEnvironment.GetAssignmentCompatibilityVerifier();
			cvdStore = ManagementEnvironment.CreateCvdStore();
			permissionsStore = ManagementEnvironment.CreatePermissionsStore();
			validate = ManagementEnvironment.CreateSimpleValidations();
			serviceManager = ManagementEnvironment.CreateServiceManager();
			driverStore = ManagementEnvironment.GetDriverStore();
			validation = ManagementEnvironment.GetValidationMechanics();
			verifier = ManagementEnvironment.GetVerificationMechanics();
			managementStorageOperations = ManagementEnvironment.GetManagementStorageOperations();
			commonStorageOperations = ManagementEnvironment.GetCommonStorageOperations();
			pagingStorageOperations = ManagementEnvironment.CreatePagingStorageOperations();
			collectionStorageOperations = ManagementEnvironment.GetCollectionStorageOperations();
			usmtStore = serverCommonEnvironment.GetUsmtStore();
			eventLogger = ManagementEnvironment.CreateEventLogger();
			localServiceManager = ManagementEnvironment.CreateLocalServiceManager();
			ceipConfigWriter = ManagementEnvironment.CreateCeipConfigWriter();
			// These two stores are not built here. They are created on first use through the
			// StaticMinimalSetStore and DesktopInstallerStore properties.
			smss = null;
			dis = null;
			volumeStore = ManagementEnvironment.CreateVolumeStore();
			devicesStore = ManagementEnvironment.GetDevicesStore();
			elementNameUtil = new ElementNameUtil( storage );
            auditEventGenerator = ManagementEnvironment.CreateAuditEventGenerator();
		}

		#endregion Constructors

		#region Private Fields

		private const int BatchSize = 1000;
		private IStorage storage;
		private IAuthenticator authenticator;
        private readonly IActiveDirectoryAutenticatorCache authenticatorCache;
		private ITaskCreator taskCreator;
		private IDashboardAgent dashboardAgent;
		private readonly IPermissionsStore permissionsStore;
		private readonly IPoliciesStore policiesStore;

		private readonly IMessageEnqueuer messageQueue;
		private readonly ITaskMonitor taskMonitor;
		private readonly IBaseImagesStore baseImagesStore;
		private readonly ICvdStore cvdStore;
		private readonly IServerCommonEnvironment serverCommonEnvironment;
		private readonly IManagementStorageOperations managementStorageOperations;
		private readonly IPagingStorageOperations pagingStorageOperations;
		private readonly ICommonStorageOperations commonStorageOperations;
		private readonly ICollectionStorageOperations collectionStorageOperations;
		private readonly ISimpleValidations validate;
		private readonly IServiceManager serviceManager;
		private readonly IVolumeStore volumeStore;
		private readonly IDevicesStore devicesStore;
		private readonly IAssignmentCompatibilityVerifier assignmentCompatibilityVerifier;
		private readonly IDriverStore driverStore;
		private readonly IUsmtStore usmtStore;
		private readonly IEventLogger eventLogger;
		private readonly ElementNameUtil elementNameUtil;
		private readonly IValidationMechanics validation;
		private readonly IValidationMechanics verifier;

		private readonly IAuditEventGenerator auditEventGenerator;
		private readonly ILocalServiceManager localServiceManager;
		private readonly ICeipConfigWriter ceipConfigWriter;

		/// <summary>
		/// Each of these three stores is built the first time its property is read, and that
		/// instance is reused after that.
		/// </summary>
		private IStaticMinimalSetStore StaticMinimalSetStore
		{
			get
			{
				return smss ?? ( smss = new StaticMinimalSetStore() );
			}
		}

		private IBinaryDataStore DesktopInstallerStore
		{
			get
			{
				return dis ?? ( dis = new DesktopInstallerStore() );
			}
		}

		IStaticMinimalSetStore smss;
		IBinaryDataStore dis;
		IBinaryDataStore commonFilesStore;

		private IBinaryDataStore CommonFilesStore
		{
			get
			{
				return commonFilesStore ?? ( commonFilesStore = new CommonFilesStore( serverCommonEnvironment ) );
			}
		}

		#endregion Private Fields

		#region Destructor

		/// <summary>
		/// Nothing is cleared when publisher is null. Only these four fields are reset. The
		/// readonly stores keep their references.
		/// </summary>
		public void Shutdown( object publisher )
		{
			lock ( padlock )
			{
				if ( publisher != null )
				{
					storage = null;
					taskCreator = null;
					dashboardAgent = null;
					authenticator = null;
				}
			}
		}

		#endregion Destructor

		#region Report Management

		/// <summary>
		/// Returns a list of parameters for the report at the specified path. 
		/// </summary>
		/// <param name="path">the path to the report.</param>
		/// <returns>an array of parameters.</returns>
		public ReportingParameter[] ReportingGetReportParameters( string path )
		{
			return ManagementEnvironment.GetReportManager().GetReportParameters( path );
		}

		/// <summary>
		/// Returns the items in the specified folder (typeFilters == null). If a filter is specified ( typeFilters != null ) the specified type of items will be listed.</summary>
		/// <param name="searchString">the search string used to specify the folder. searchString cannot be an empty string or null.</param>
		/// <param name="typeFilters">specifying what types of items the result should contain. If it is null, the result will contain all
		/// all items in the specified folder. </param>
		/// <returns>an array of catalog items that meets the criterias of searchString and typeFilters</returns>
		public ReportingCatalogItem[] ReportingListReports( string searchString, bool[] typeFilters )
		{
			var result = ManagementEnvironment.GetReportManager().ListReportsInSpecifiedFolder( searchString, typeFilters );
            // Every listing call also runs the automatic RDL upgrade. The returned result was read
            // before that upgrade ran. An audit event is written only when at least one report was
            // upgraded.
            var upgradedReports = ManagementEnvironment.GetReportManager().AutoUpgradeRdl();
            if (upgradedReports.Count > 0)
            {
                auditEventGenerator.AuditUpgradeRdl(upgradedReports);
            }
            return result;
		}

		/// <summary>
		/// Returns the items that whose name contains the specified string (searchString), There is no filter for types of items (reports, folders,...), so all items that meets the criterion will be returned.
		/// </summary>
		/// <param name="searchString">the string that will be used to search for reports.</param>
		/// <returns>an array of catalog items whose name contains searchString.</returns>
		public ReportingCatalogItem[] ReportingListReportsByName( string searchString )
		{
			// A null type filter lists every item type.
			return ManagementEnvironment.GetReportManager().ListReportsInSpecifiedFolder( searchString, null );
		}

		/// <summary>
		/// Create a custom report with the specified name, description, and definitions.
		/// </summary>
		public ReportingCatalogItem ReportingCreateReport( string report, string description, byte[] definition )
		{
			return ManagementEnvironment.GetReportManager().CreateCustomReport( report, description, definition );
		}

		/// <summary>
		/// Validates report server info.
		/// </summary>
		/// <param name="serverInfo">Report server info.</param>
		/// <returns>Validation problems.</returns>
		public IList<ValidationProblem> ValidateReportServer( ReportServerInfo serverInfo )
		{
			return ManagementEnvironment.GetReportValidation().ValidateReportServer( serverInfo );
		}

		/// <summary>
		/// Delete report items specified by item names.
		/// </summary>
		/// <param name="reports">the item names.</param>
		public void ReportingDeleteItems( IList<string> reports )
		{
			ManagementEnvironment.GetReportManager().DeleteItems( reports );
		}


		/// <summary>
		/// Updates the specified report and returns the updated item.
		/// </summary>
		/// <param name="report">the full path of the report to be modified</param>
		/// <param name="name">the name of the report</param>
		/// <param name="description">the description of the report</param>
		/// <param name="definition">the definition of the report</param>
		public ReportingCatalogItem ReportingUpdateReport( string report, string name, string description, byte[] definition )
		{
			return ManagementEnvironment.GetReportManager().UpdateReport( report, name, description, definition );
		}

		/// <summary>
		/// Generates a report depending on the format and device information specified.
		/// </summary>
		/// <param name="reportPath">the path of the report.</param>
		/// <param name="sessionId">the session id.</param>
		/// <param name="format">the rendering format (PDF, EXCEL, etc...)</param>
		/// <param name="devInfo">XML String, cann be null.</param>
		/// <returns>a stream in which the generated report is written.</returns>
		public Stream ReportingGenerateReport( string reportPath, string sessionId, string format, string devInfo )
		{
			var reportStream = ManagementEnvironment.GetReportManager().GenerateReport( reportPath, sessionId, format, devInfo );
			// A usage record is written only when a stream was actually produced.
			if ( reportStream != null )
			{
				var slashSplittedReport = reportPath.Split( '/' );
				// The report name is the last path segment, so "/Sales/Monthly" gives "Monthly". A
				// trailing slash gives an empty name.
				var reportName = slashSplittedReport.Length == 0 ? reportPath : slashSplittedReport[slashSplittedReport.Length - 1];

				var reportInfo = new Dictionary<string, string> { { "ReportName", reportName } };
				CeipRecord( "Report", null, reportInfo );
			}

			return reportStream;
		}

		/// <summary>
		/// Validates the parameter values for generating a report.
		/// </summary>
		/// <param name="reportPath">Path to report</param>
		/// <param name="parameters">Parameter values</param>
		/// <param name="format">render format</param>
		/// <returns>Errors for report generation</returns>
		public string ReportingValidateReportGeneration( string reportPath, ParameterValue[] parameters, string format )
		{
			return ManagementEnvironment.GetReportManager().ValidateReportGeneration( reportPath, parameters, format );
		}

		#endregion Report Management

		#region Managaement Server Info

		/// <summary>
		/// Gets Email setting information
		/// </summary>
		/// <returns>Email setting information</returns>
		public EmailSettingInfo GetEmailSettingInfo()
		{
			var info = ManagementEnvironment.GetEmailManager().GetEmailSettingInfo();

			// The caller never receives the stored password. It gets one '*' for each character,
			// so "abc12" becomes "*****". The mask is set on a new object, not on the one from the
			// email manager.
			if ( !string.IsNullOrEmpty( info.Password ) )
			{
				return new EmailSettingInfo( info ) { Password = new string( '*', info.Password.Length ) };
			}

			return info;
		}

		/// <summary>
		/// Sets Email setting information
		/// </summary>
		/// <param name="info">Email setting information</param>
		public void SetEmailSettingInfo( EmailSettingInfo info )
		{
			var current = ManagementEnvironment.GetEmailManager().GetEmailSettingInfo();
			// This undoes the mask from GetEmailSettingInfo. If the client sends back exactly as
			// many '*' as the stored password has characters, the stored password is kept. Any new
			// password made only of that many '*' is therefore treated as unchanged. A null
			// password skips this step and goes to validation as it is.
			if ( info.Password != null && current != null && !string.IsNullOrEmpty( current.Password ) )
			{
				var mask = new string( '*', current.Password.Length );
				if ( info.Password.Equals( mask ) )
				{
					info.Password = current.Password;
				}
			}

			var validation = ManagementEnvironment.GetEmailSettingValidation();
			var result = validation.ValidateEmailSetting( info );

			// Non-blocking problems are ignored. Every case in the switch throws, so the first
			// blocking problem ends the method and nothing is saved.
			foreach ( var problem in result )
			{
				if ( !problem.Blocking )
					continue;

				switch ( problem.Code )
				{
					case ValidationProblemCode.EmailSettingInvalidSmtpHost:
						throw new FaultException<ManagementServerFaultCode>(
							new ManagementServerFaultCode(
								ServerEventMajorCode.EMAIL_SETTING_FAILED,
								ServerEventMinorCode.INVALID_EMAIL_SETTING ) );
					case ValidationProblemCode.EmailSettingInvalidEmailAddress:
						throw new FaultException<ManagementServerFaultCode>(
							new ManagementServerFaultCode(
								ServerEventMajorCode.EMAIL_SETTING_FAILED,
								ServerEventMinorCode.INVALID_EMAIL_SETTING ) );
					case ValidationProblemCode.EmailSettingSmtpConnectionFailed:
						throw new FaultException<ManagementServerFaultCode>(
							new ManagementServerFaultCode(
								ServerEventMajorCode.EMAIL_SETTING_FAILED,
								ServerEventMinorCode.EMAIL_HOST_UNREACHERABLE,
								info.SmtpHost,
								info.SmtpPort.ToString( CultureInfo.InvariantCulture ) ) );
					case ValidationProblemCode.EmailSettingAuthenticationFailed:
						throw new FaultException<ManagementServerFaultCode>(
							new ManagementServerFaultCode(
								ServerEventMajorCode.EMAIL_SETTING_FAILED,
								ServerEventMinorCode.UNAUTHENTICATED_SENDER ) );
					// Any blocking code not listed above is reported as an invalid SMTP host.
					default:
						throw new FaultException<ManagementServerFaultCode>(
							new ManagementServerFaultCode(
								ServerEventMajorCode.EMAIL_SETTING_FAILED,
								ServerEventMinorCode.INVALID_EMAIL_SETTING ) );
				}
			}

			var config = ManagementEnvironment.GetEmailManager().ToEmailSettingConfig( info );

			// A null value means the key should be removed, and removal happens only when a config
			// string exists for it. Non-null values are written in the outer update session.
			storage.RunUpdate( session =>
			{
				foreach ( var item in config )
				{
					if ( item.Value == null )
					{
						if ( ConfigEnvironment.HasConfigString( item.Key ) )
							storage.RunUpdate( s => commonStorageOperations.RemoveConfigParam( s, item.Key ) );
					}
					else
					{
						managementStorageOperations.SetConfigParam( session, item.Key, item.Value );
					}
				}
			} );

			// The refresh is broadcast only after the new settings are stored, so other servers
			// read the updated values.
			ManagementEnvironment.CreateServerRefresher().BroadcastRefreshMessage();
		}

		/// <summary>
		/// Gets report server info.
		/// </summary>
		/// <returns>report server info.</returns>
		public ReportServerInfo GetReportServerInfo()
		{
			return ManagementEnvironment.GetReportManager().GetReportServerInfo();
		}

		/// <summary>
		/// Given the report server info, this method deploys a report server and sets the report server info.
		/// </summary>
		/// <param name="info">report server info.</param>
		public void SetReportServerInfo( ReportServerInfo info )
		{
			var reportManager = ManagementEnvironment.GetReportManager();

			// The deployment runs first. If it throws, the stored report server info is left
			// unchanged.
			reportManager.DeployReportServer( info );

			reportManager.UpdateReportServerInfo( info );
		}

		#endregion Managaement Server Info

		#region Layer Management

		/// <summary>
		/// Updates the information related to the specified base image.
		/// </summary>
		/// <param name="imageIdentifier">The identifier of the base image the information of which should be updated.</param>
		/// <param name="name">The new name of the base image.</param>
		/// <param name="description">The new description of the base image.</param>
		/// <exception cref="FaultException&lt;ManagementServerFaultCode&gt;">Raised if a base image with the new name already exists.</exception>
		public void UpdateBaseImageInfo( ImageIdentifier imageIdentifier, string name, string description )
		{
			// Lengths are checked before the database is queried.
			validate.BaseImageNameAndDescriptionLengthOk( name, description,
				ServerEventMajorCode.EDIT_BI_FAILED );

			// Any base image the lookup returns for this name and ID counts as a name clash, and
			// nothing is updated. The check and the update run in separate storage calls.
			var bi = storage.RunQuery( session =>
				managementStorageOperations.GetBaseImageByName(
					session, name, imageIdentifier.ID ) );
			if ( bi != null )
			{
				throw new FaultException<ManagementServerFaultCode>(
					new ManagementServerFaultCode(
						ServerEventMajorCode.EDIT_BI_FAILED,
						ServerEventMinorCode.BASE_IMAGE_ALREADY_EXISTS,
						name ) );
			}

			// The new name and description are applied to every version of the image, not just the
			// given one.
			storage.RunUpdate( session =>
				managementStorageOperations.UpdateBaseImageInfoForAllVersions(
					session, imageIdentifier, name, description ) );
		}

		/// <summary>
		/// Removes the specified base images from the system. Base images that are still in use are hidden instead.
		/// </summary>
		/// <param name="biIdentifiers">the identifier of the base image to be removed.</param>
		/// <exception cref="FaultException&lt;ManagementServerFaultCode&gt;">Raised with
		/// <see cref="ServerEventMajorCode.EDIT_BI_FAILED"/> if a base image with the specified identifier
		/// doesn't exist or could not be removed.</exception>
		public void RemoveBaseImageVersion( IList<ImageIdentifier> biIdentifiers )
		{
			var succeed = new List<BaseImage>();
			// Everything below runs inside one update. Existence is validated before the in-use
			// check, so unknown identifiers are reported first.
			storage.RunUpdate( session =>
			{
				var dbBaseImages = GetBaseImagesByBiIdentifiers( session, biIdentifiers );
				validate.ValidateBaseImagesExists( biIdentifiers, dbBaseImages, ServerEventMajorCode.EDIT_BI_FAILED );

				var dbBaseImagesWithCvdCount = GetBaseImagesWithCvdCountByBiIdentifiers( session, biIdentifiers );
				var removableBaseImages = validate.ValidateBaseImagesAreNotInUse(
					dbBaseImagesWithCvdCount, biIdentifiers.Count, ServerEventMajorCode.EDIT_BI_FAILED );
				// The two loops split the images. Those returned as removable are deleted. All
				// others are hidden instead, so images still in use stay in the database.
				foreach ( var baseImage in dbBaseImages.Where( bi => removableBaseImages.Contains( bi.GetImageIdentifier() ) ) )
				{
					RemoveBaseImage( managementStorageOperations.RemoveBaseImageVersion, succeed, baseImage );
				}

				foreach ( var baseImage in dbBaseImages.Where( bi => !removableBaseImages.Contains( bi.GetImageIdentifier() ) ) )
				{
					// true is passed so that the image is hidden.
					RemoveBaseImage( bi => commonStorageOperations.HideBaseImage(
						session, bi.GetImageIdentifier(), true ), succeed, baseImage );
				}
			} );

			// This runs after RunUpdate returns. Failures are worked out from the requested
			// identifiers and the images collected in succeed, and reported with the singular or
			// plural layer name.
			ThrowOnFail( ObjectSelector.SelectFailedBis( biIdentifiers, succeed ),
				ManagementStrings.Layer(), ManagementStrings.Layers(), ServerEventMajorCode.EDIT_BI_FAILED );
		}

		/// <summary>
		/// Gets the base image with the specified base image identifier.
		/// </summary>
		/// <param name="biIdentifier">the identifier of the base image.</param>
		/// <returns>The base image with the specified identifier.</returns>
		public BaseImage GetBaseImage( ImageIdentifier biIdentifier )
		{
			var baseImage = storage.RunQuery( session =>
				commonStorageOperations.GetBaseImageByBiIdentifier(
					session, biIdentifier, false ) );
			return baseImage;
		}

		/// <summary>
		/// Queries the available base images in the system. This method will return
		/// base images in more than one version.
		/// </summary>
		/// <returns>The list of base images registered in the system.</returns>
		public IList<BaseImage> GetAllBaseImages()
		{
			// Every version of each base image is returned.
			return storage.RunQuery( session => commonStorageOperations.GetAllBaseImages( session ) );
		}

		#endregion Layer Management

		#region Task Management

		/// <summary>
		/// Removes the specified task from the system. The task must be completed to be able
		/// to be deleted.
		/// </summary>
		/// <param name="taskId">The identifier of the task to remove from the system.</param>
		/// <returns><c>true</c> if the task was removed successfully, <c>false</c> otherwise.</returns>
		public bool RemoveTask( TaskId taskId )
		{
			// The task is looked up before its status is checked.
			var task = validate.TaskExists( taskId, ServerEventMajorCode.REMOVE_TASK_FAILED );

			// Only completed tasks are deleted.
			if ( task.Complete )
			{
				storage.RunUpdate( s => managementStorageOperations.RemoveTask( s, taskId ) );

				return true;
			}

			// A task that is not complete does not cause a fault. The event is reported and logged
			// with BadTaskStatus, and the caller gets false. Concatenating with "" turns the task
			// ID into text.
			eventLogger.ReportAndLogEvent( EventSeverity.Critical, ServerEventMajorCode.REMOVE_TASK_FAILED,
				ServerEventMinorCode.TASK_INCOMPLETE, taskId + "" );

			return false;
		}

		#endregion Task Management
	}
}
