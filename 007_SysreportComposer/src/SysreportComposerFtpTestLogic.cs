/*
 * Tests FTP access using a customer-specific path built from application settings and the typed
 * customer name. A background worker first tries to create that directory, and a PathnameCreated
 * reply means it was created. Otherwise it logs in to the same path and again treats
 * PathnameCreated as success. Any other status ends the worker with an exception carrying the
 * status code, subcode and description.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Controls;
using Ralsalia.Server.Common.Environments;

namespace SysreportComposer
{
    internal class SysreportComposerFtpTestLogic : ISysreportComposerLogic
    {
        private readonly TextBox txtCustomerName;

        public SysreportComposerFtpTestLogic(TextBox txtCustomerName)
        {
            this.txtCustomerName = txtCustomerName;
        }

        public BackgroundWorker Run(ProgressChangedEventHandler progressAction,
                                           RunWorkerCompletedEventHandler completeAction)
        {
            // The settings and the customer name are read on the UI thread; the FTP credentials
            // come from settings, not from the user.
            var ftpTestArguments = new FtpTestArguments
                {
                    FtpPath = SysreportComposerLogicUtils.CreateFtpPathWithCustomerName(SysreportComposer.Properties.Settings.Default.FTPPath, SysreportComposer.Properties.Settings.Default.FTPFolder, txtCustomerName.Text),
                    UserName = SysreportComposer.Properties.Settings.Default.FTPUsername,
                    Password = SysreportComposer.Properties.Settings.Default.FTPPassword
                };

            return SysreportComposerLogicRunner.Start(FtpTest, progressAction, completeAction, ftpTestArguments);
        }

        private void FtpTest(object rawObject, DoWorkEventArgs args)
        {
            var worker = SysreportComposerLogicUtils.GetBackgroundWorker(rawObject);
            var ftpTestArguments = (FtpTestArguments)args.Argument;

            worker.ReportProgress(0, string.Format("Logging in to FTP server {0} with username {1}", ftpTestArguments.FtpPath, ftpTestArguments.UserName));

            ISimpleFtpClient client = new SimpleFtpClient();

            IFtpWebResponseWrapper response = client.CreateDirectory(ftpTestArguments.FtpPath, ftpTestArguments.UserName, ftpTestArguments.Password);

            if (response.StatusCode == FtpStatusCode.PathnameCreated)
            {
                worker.ReportProgress(100, "Connection to FTP was successful, directory created!"); 
                return;
            }

            // The first response is replaced here, so a failure message describes the login reply,
            // not the create reply.
            response = client.Login(ftpTestArguments.FtpPath, ftpTestArguments.UserName, ftpTestArguments.Password);
            if (response.StatusCode == FtpStatusCode.PathnameCreated)
            {
                worker.ReportProgress(100, "Connection to FTP was successful, directory exists");
                return;
            } 
            
            // Reaches the completion handler as its Error.
            throw new Exception(string.Format("Failed with code: {0}, {1}\n{2}", response.StatusCode,response.StatusSubCode, response.StatusDescription));
        }

        internal class FtpTestArguments
        {
            public string FtpPath { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }
    }

}
