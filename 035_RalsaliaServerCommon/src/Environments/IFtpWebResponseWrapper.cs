/*
 * Disposable view of an FTP response's status code, web exception status and status description.
 */
using System;
using System.Net;

namespace Ralsalia.Server.Common.Environments
{
    public interface IFtpWebResponseWrapper : IDisposable
    {
        FtpStatusCode StatusCode { get; }
        WebExceptionStatus StatusSubCode { get; }
        string StatusDescription { get; }
    }
}
