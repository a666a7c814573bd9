/*
 * Reads and updates the email settings through a proxy from webEnvObj. Before an update is handed
 * to a background task, the submitted settings are cut down to what the chosen mode uses.
 */
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    public class EmailSettingController : BaseApiController
    {
        public EmailSettingInfo GetEmailSetting()
        {
            return webEnvObj.CreateProxy().GetEmailSetting();
        }

        public Task UpdateEmailSetting(EmailSettingInfo info)
        {
            // A disabled setting is stored as a fresh, default settings object, so none of the
            // fields the client sent are kept.
            if (!info.EmailSettingEnabled)
            {
                info = new EmailSettingInfo();
            }
            else // enabled
            {
                // Without Smtps, the password and sender are cleared before saving.
                if (!info.Smtps)
                {
                    info.Password = null;
                    info.Sender = null;
                }
            }

            var webProxy = webEnvObj.CreateProxy();
            // The proxy is created on the request thread, and only the update call runs on the
            // task. Any exception it throws surfaces through the returned Task.
            var task = Task.Factory.StartNew(() => webProxy.UpdateEmailSetting(info));

            return task;
        }
    }
}
