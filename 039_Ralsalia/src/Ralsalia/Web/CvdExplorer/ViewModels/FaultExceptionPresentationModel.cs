/*
 * Page model for showing a management server fault. It turns the fault's major and minor codes
 * into localized text from the Error resources, and falls back to the server's own text when the
 * lookup throws.
 */
using System.ServiceModel;
using Ralsalia.Management.Common;

namespace Ralsalia.Web.CvdExplorer.ViewModels
{
    using System;
    using Ralsalia.Web.CvdExplorer.Controllers;

    public class FaultExceptionPresentationModel : SiteMasterModel
    {
        public FaultException<ManagementServerFaultCode> Exception { get; set; }

        public bool ShowHomepageLink { get; set; }

        public string MajorCodeString
        {
            get
            {
                try
                {
                    // The key uses the code's numeric value, so a major code of 7 looks up
                    // "Major_7". A missing key returns null rather than throwing, so the catch
                    // covers only exceptions.
                    return ResourceUtils.GetResourceString("Error", "Major_" + (long)Exception.Detail.MajorCode);
                }
                catch (Exception)
                {
                    return Exception.Detail.MajorCodeString;
                }
            }
        }

        public string MinorCodeString
        {
            get
            {
                try
                {
                    string result = null;
                    // Parameters are formatted into the resource text by string.Format. A text
                    // with more placeholders than parameters throws and lands in the catch.
                    if (Exception.Detail.Parameters != null && Exception.Detail.Parameters.Length > 0)
                    {
                        result = ResourceUtils.GetResourceString(
                            "Error",
                            "Minor_" + (long)Exception.Detail.MinorCode,
                            Exception.Detail.Parameters);
                    }
                    else
                    {
                        result = ResourceUtils.GetResourceString(
                                                                 "Error",
                                                                 "Minor_" + (long)Exception.Detail.MinorCode);
                    }

                    return result; 
                }
                catch (Exception)
                {
                    return Exception.Detail.MinorCodeString;
                }
            }
        }

        /// <summary>
        /// The homepage link is shown unless the caller passes false.
        /// </summary>
        public FaultExceptionPresentationModel(FaultException<ManagementServerFaultCode> exception, bool showHomepageLink = true)
        {
            Exception = exception;
            ShowHomepageLink = showHomepageLink;
        }
    }
}
