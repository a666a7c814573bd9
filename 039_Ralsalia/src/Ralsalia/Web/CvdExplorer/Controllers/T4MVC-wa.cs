using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Ralsalia.Web.CvdExplorer.Controllers
{
    public class NonBufferredFileStreamResult : FileStreamResult
    {
        private readonly string fileName;
        private readonly string username;

        public NonBufferredFileStreamResult(string fileName, Stream fileStream, string contentType, string username)
            : base(fileStream, contentType)
        {
            this.fileName = fileName;
            this.username = username;
        }

        public event WriteFileEndedEventHandler WriteFileEnded;

        public long? FileSize { get; set; }

        private void OnWriteFileEnded(Stream endedFileStream)
        {
            if (this.WriteFileEnded != null)
            {
                this.WriteFileEnded(this, new WriteFileEndedEventArgs(username, endedFileStream));
            }
        }

        protected override void WriteFile(HttpResponseBase response)
        {
            try
            {
                response.BufferOutput = false;
                if (FileSize.HasValue)
                {
                    response.AddHeader("Content-Length", FileSize.ToString());
                }
                
                base.WriteFile(response);
                OnWriteFileEnded(null);
            }
            catch (Exception ex)
            {
                LogFactory.GetLogger(typeof(MvcApplication)).ErrorFormat("WriteFile ended unexpectedly, File: {0}, User: {1}, Reason:{2}", fileName, username, ex);
                OnWriteFileEnded(this.FileStream);
            }
        }
    }
}
namespace Ralsalia.Web.CvdExplorer.Controllers
{
    public static class ResourceUtils
    {
        #region Loggers

        private static readonly Common.Logger.ILogger logger = LogFactory.GetLogger(typeof(ResourceUtils));

        #endregion

        #region Fields

        static ResourceManager userResourceManager = null;
        static ResourceManager adminResourceManager = null;

        #endregion

        #region Properties

        public static string GetFooterString(bool isAdmin)
        {
            try
            {
                var companyName = ExtractCompanyName(isAdmin);
                if (StringUtils.EqualsIgnoreCase(companyName, "EvteTo"))
                {
                    return string.Format("© {0} {1}", DateTime.Now.Year, GetResourceString("Global", "evtetoTm"));
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error extracting company name - {0}", ex.Message);
            }

            return GetResourceString("Global", "poweredBy");
        }

        private static string ExtractCompanyName(bool isAdmin)
        {
            var resourceManager = GetResourceManager(isAdmin);
            return resourceManager.GetString("CompanyName");
        }

        private static string GetExecutablePath(bool isAdmin)
        {
            //Note: resource location is subject to change, because we're using a hard-coded path below
            //  example: installation path override is ignored, because it's set while installing 
            //              Management Core, while the ManagementWebAccess installation can't know in advance where it's going to sit
            var programFilesPath = StringUtils.ConcatPath(Environment.GetEnvironmentVariable("programfiles"), "Ralsalia");
            var explorerPath = isAdmin ? "Mirage Admin Web Access" : "Mirage Web Access";
            var binPath = "bin";
            return String.Format("{0}\\{1}\\{2}", programFilesPath, explorerPath, binPath);
        }

        private static ResourceManager GetResourceManager(bool isAdmin)
        {
            if (isAdmin)
            {
                if (adminResourceManager == null)
                {
                    adminResourceManager = LoadResourceManager(isAdmin);
                }

                return adminResourceManager;
            }

            if (userResourceManager == null)
            {
                userResourceManager = LoadResourceManager(isAdmin);
            }

            return userResourceManager;
        }

        private static ResourceManager LoadResourceManager(bool isAdmin)
        {
            try
            {
                var resourceDllPath = GetExecutablePath(isAdmin);
                var resourceDllName = StringUtils.ConcatPath(resourceDllPath, "Ralsalia.Common.Branding.dll");

                logger.DebugFormat("Loading resources from: {0}", resourceDllName);
                return new ResourceManager("Ralsalia.Common.Branding.BrandedResources", System.Reflection.Assembly.LoadFrom(resourceDllName));
            }
            catch (Exception ex)
            {
                logger.Error("Unable to load resources", ex);
                return null;
            }
        }

        public static string GetResourceString(string classKey, string resourceKey, params object[] p)
        {
            object resourceObj = WebEnvironment.GetGlobalResourceObject(classKey, resourceKey, GetUserCulture());

            if (resourceObj == null)
            {
                // If we weren't able to retrieve the culture specific resource, try to load the default 
                // GlobalResources resource
                resourceObj = WebEnvironment.GetGlobalResourceObject(classKey, resourceKey);
            }

            string resource = resourceObj as string;

            if (p.Length > 0 && resource != null)
            {
                resource = string.Format(resource, p);
            }

            return resource;
        }

        public static CultureInfo GetUserCulture()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;

            try
            {
                if (System.Web.HttpContext.Current != null)
                {
                    string[] langs = System.Web.HttpContext.Current.Request.UserLanguages;
                    if (langs != null && langs.Length > 0)
                    {
                        string lang = Common.Web.LanguageConverter.ConvertLanguage(langs[0]);
                        ci = CultureInfo.CreateSpecificCulture(lang);
                    }
                }
            }
            catch
            {
            }

            return ci;
        }

        #endregion
    }
}
namespace Ralsalia.Web.CvdExplorer.Controllers
{
    public class StringEncryptor
    {
        public static string Encrypt(string plaintextValue)
        {
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(
                    1,
                    string.Empty,
                    DateTime.UtcNow,
                    DateTime.UtcNow.AddDays(1),
                    true,
                    plaintextValue);
            string ticketString = FormsAuthentication.Encrypt(ticket);

            // Just return the text
            return ticketString;
        }

        public static string Decrypt(string encryptedValue)
        {
            string plainTextValue = string.Empty;

            try
            {
                var receivedTicket = FormsAuthentication.Decrypt(encryptedValue);
                plainTextValue = receivedTicket.UserData;
            }
            catch
            {
                /// Encrypted or not, the string can't be decrypted, abort operation
            }

            return plainTextValue;
        }
    }
}
namespace Ralsalia.Web.CvdExplorer.Controllers
{
    internal static class TimeUtils
    {
        #region Loggers

        private static readonly Common.Logger.ILogger logger = LogFactory.GetLogger(typeof(TimeUtils));

        #endregion

        #region Consts

        static readonly DateTime DummyDateTime = new DateTime(2, 1, 1);

        #endregion

        private static string GmtFormat
        {
            get { return " " + ResourceUtils.GetResourceString("Global", "gmtFormat", "{0:zzz}"); }
        }

        public static string GetTimeZoneString(string timeZoneId)
        {
            string result;

            try
            {
                var tzi = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                bool useDaylight = tzi.IsDaylightSavingTime(DateTime.UtcNow);
                var offset = useDaylight ? tzi.BaseUtcOffset + TimeSpan.FromHours(1) : tzi.BaseUtcOffset;

                result = tzi.IsDaylightSavingTime(DateTime.UtcNow) ? tzi.DaylightName : tzi.StandardName;
                result += Format(offset);
            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Failed getting timezone info from management for timeZoneId: {0}.", timeZoneId), ex);
                result = ResourceUtils.GetResourceString("Global", "unknown");
            }

            return result;
        }

        private static string Format(TimeSpan offset)
        {
            var date = new DateTimeOffset(DummyDateTime, offset);
            return String.Format(GmtFormat, date);
        }
    }
}
namespace Ralsalia.Web.CvdExplorer.Controllers
{
    public static class SizeUtils
    {
        public static string ByteStr
        {
            get
            {
                return " " + ResourceUtils.GetResourceString("Global", "bytes");
            }
        }

        public static string KBStr
        {
            get
            {
                return " " + ResourceUtils.GetResourceString("Global", "kb");
            }
        }

        public static string MBStr
        {
            get
            {
                return " " + ResourceUtils.GetResourceString("Global", "mb");
            }
        }

        public static string GBStr
        {
            get
            {
                return " " + ResourceUtils.GetResourceString("Global", "gb");
            }
        }

        public static string TBStr
        {
            get
            {
                return " " + ResourceUtils.GetResourceString("Global", "tb");
            }
        }

        public const Int64 KB = 1024L;
        public const Int64 MB = 1024L * 1024L;
        public const Int64 GB = 1024L * 1024L * 1024L;
        public const Int64 TB = 1024L * 1024L * 1024L * 1024L;

        public static string GetReadableSize(Int64 size)
        {
            if (size > TB)
                return GetReadableSize(size, TB, TBStr);

            if (size > GB)
                return GetReadableSize(size, GB, GBStr);

            if (size > MB)
                return GetReadableSize(size, MB, MBStr);

            if (size > KB)
                return GetReadableSize(size, KB, KBStr);

            return GetReadableSizeInt(size, 1, ByteStr);
        }

        public static string GetReadableSize(Int64 size, Int64 unitSize, string suffix)
        {
            return ((double)size / (double)unitSize).ToString("N2", ResourceUtils.GetUserCulture()) + suffix;
        }

        public static string GetReadableSizeInt(Int64 size, Int64 unitSize, string suffix)
        {
            Int64 result = size / unitSize;
            if (size % unitSize != 0)
                result++;

            return result.ToString("N0") + suffix;
        }

        public static string GetReadableImageVersion(Common.SerializedObjects.ImageVersion version)
        {
            return Decimal.Parse(version.ToString(), CultureInfo.InvariantCulture).ToString(ResourceUtils.GetUserCulture());
        }
    }
}

namespace Ralsalia.Web.CvdExplorer.Controllers {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("T4MVC", "2.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    public class T4MVC_LoginController : Ralsalia.Web.CvdExplorer.Controllers.LoginController
    {
        public T4MVC_LoginController() : base(T4MVC.Dummy.Instance) { }

        public override System.Web.Mvc.ActionResult Login(string userName, string password, string remember, string returnUrl)
        {
            var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.Login);
            callInfo.RouteValueDictionary.Add("userName", userName);
            callInfo.RouteValueDictionary.Add("password", password);
            callInfo.RouteValueDictionary.Add("remember", remember);
            callInfo.RouteValueDictionary.Add("returnUrl", returnUrl);
            return callInfo;
        }

        public override System.Web.Mvc.ActionResult Logout()
        {
            var callInfo = new T4MVC_ActionResult(Area, Name, ActionNames.Logout);
            return callInfo;
        }
    }
}
