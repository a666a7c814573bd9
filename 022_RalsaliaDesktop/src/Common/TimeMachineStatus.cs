/*
 * Records the outcome of an operation as one of three domains (success, server error or client
 * error), together with a server error code and an optional client exception, and turns it into a
 * message for the user. The Create* factories choose the domain. CreateClientStatus moves an
 * exception whose exact type is GoferException into the server domain using its server error, and
 * keeps any other exception in the client domain. ToMessage picks a message template by domain and
 * translates the server code through a string enum. The KnownType attributes name the exception
 * types that may travel with the status in data contract serialization.
 */
namespace Ralsalia.Desktop.Common
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Ralsalia.Common;
    using Ralsalia.Common.Resources;
    using Ralsalia.Common.Resources.DisplayEnums;

    [Serializable]
    [KnownType(typeof(Ralsalia.Common.NotEnoughDiskSpaceError))]
    [KnownType(typeof(GoferException))]
    [KnownType(typeof(Win32Exception))]
    [KnownType(typeof(FileWin32Exception))]
    public class TimeMachineStatus
    {
        public enum ErrorDomain
        {
            Success,
            ServerError,
            /// <summary>
            /// Client error are any error that is not from the server.
            /// </summary>
            ClientError
        }

        private TimeMachineStatus.ErrorDomain errorDomain;
        /// <summary>
        /// Only the error code is kept, not the whole server error record. A null record is stored
        /// as Success.
        /// </summary>
        private ServerError.Code serverStatus;
        private Exception clientException;


        public TimeMachineStatus(TimeMachineStatus.ErrorDomain errorDomain, ServerError serverStatus, Exception clientException)
        {
            this.errorDomain = errorDomain;
            this.serverStatus = (serverStatus != null ? serverStatus.ErrorCode : ServerError.Code.Success);            
            this.clientException = clientException;
        }

        public TimeMachineStatus.ErrorDomain Domain
        {
            get { return this.errorDomain; }
        }

        public ServerError.Code ServerStatus
        {
            get { return this.serverStatus; }
        }

        public Exception ClientException
        {
            get { return this.clientException; }
        }

        public override string ToString()
        {
            return string.Format("TimeMachineStatus Domain={0} ServerStatus={1} clientException={2}",
                errorDomain, serverStatus, (clientException != null ? clientException.Message : "null"));
        }

        public string ToMessage()
        {
            switch (Domain)
            {
                case ErrorDomain.ServerError:
                    return ServerErrorMessage();
                case ErrorDomain.ClientError:
                    return string.Format(UserMessages.FileLevelRestoreClientError,
                        (ClientException != null ? ClientException.Message : ""));
                case ErrorDomain.Success:
                    return UserMessages.FileLevelRestoreSuccess;
            }
            // Reached only when Domain holds a value other than the three named members.
            throw new NotImplementedException();
        }

        private string ServerErrorMessage()
        {
            // The code is cast to a byte before the lookup, so the translation table is indexed by
            // that byte value.
            byte statusCode = (byte)serverStatus;
            TransactionStatusStringEnum transactionEnum = new TransactionStatusStringEnum();
            string translatedString = transactionEnum.ToString(statusCode);
            return string.Format(UserMessages.FileLevelRestoreServerError, translatedString);
        }

        public static TimeMachineStatus CreateSuccessStatus()
        {
            return CreateStatus(TimeMachineStatus.ErrorDomain.Success, ServerError.Success, null);
        }

        public static TimeMachineStatus CreateServerStatus(ServerError status)
        {
            return CreateStatus(TimeMachineStatus.ErrorDomain.ServerError, status, null);
        }

        public static TimeMachineStatus CreateClientStatus(System.Exception exception)
        {
            Type exceptionType = exception.GetType();
            // The check uses the exact type, so subclasses of GoferException stay in the client
            // domain. A GoferException built from text has a null Status, which the constructor
            // stores as Success in the server domain.
            if (exceptionType == typeof(GoferException))
            {
                GoferException goferException = (GoferException)exception;
                return CreateStatus(TimeMachineStatus.ErrorDomain.ServerError, goferException.Status, null);
            }

            return CreateStatus(TimeMachineStatus.ErrorDomain.ClientError, ServerError.Success, exception);
        }

        public static TimeMachineStatus CreateStatus(TimeMachineStatus.ErrorDomain domain, ServerError serverStatus, Exception clientException)
        {
            return new TimeMachineStatus(domain, serverStatus, clientException);
        }

        /// <summary>
        /// A shared client-domain status built from a Win32 file-not-found error, created once when
        /// the class is first used.
        /// </summary>
        public static readonly TimeMachineStatus FailedToRetrieveArchivedManifest = CreateClientStatus(new System.ComponentModel.Win32Exception((int)Win32Defs.Win32ErrorCode.ERROR_FILE_NOT_FOUND));
    }
}
