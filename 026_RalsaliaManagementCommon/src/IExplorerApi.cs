using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The service contract of the CVD explorer service (hosted by ExplorerApi in the management
    /// server) that the web access calls. The Admin* variants serve the admin portal; a null
    /// version means the CVD's current content.
    /// </summary>
    [ServiceContract]
    public interface IExplorerApi
    {
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void Login();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void AdminLogin();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void Logout();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<ExplorerCvdInfo> GetUserCvds();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<ExplorerCvdInfo> GetAllCvds(string searchString);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        FullCvdInfo GetCvdArchives(PvdId pvdId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        FullCvdInfo AdminGetCvdArchives(PvdId pvdId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        DirectoryContents ListDirectoryContents(PvdId pvdId, ImageVersion version, string path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        DirectoryContents AdminListDirectoryContents(PvdId pvdId, ImageVersion version, string path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ManagementFileInfo GetFileInfo(PvdId pvdId, ImageVersion version, string path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ManagementFileInfo AdminGetFileInfo(PvdId pvdId, ImageVersion version, string path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        Stream DownloadFile(PvdId pvdId, ImageVersion version, string path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        Stream AdminDownloadFile(PvdId pvdId, ImageVersion version, string path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        Stream DownloadFiles(PvdId pvdId, ImageVersion version, string[] path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        Stream AdminDownloadFiles(PvdId pvdId, ImageVersion version, string[] path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        bool CheckEFS(PvdId pvdId, ImageVersion version, string[] path);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        bool AdminCheckEFS(PvdId pvdId, ImageVersion version, string[] path);

        [OperationContract]
        bool CheckIfSameVersion(string clientVersion);

        [OperationContract]
        bool EnableWebAccess();
    }

    /// <summary>
    /// What the clients hold of the explorer service: the direct proxy and the retrying one.
    /// </summary>
    public interface IExplorerApiProxy : IExplorerApi, IDisposable
    {
    }
}
