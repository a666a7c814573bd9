using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Gateway
{
    /// <summary>
    /// A gateway's REST interface: its node's settings go out, and its status comes back, as JSON
    /// objects keyed as the node's GatewayRestParam properties name them; the logon message goes as
    /// {"message": ...}. A request that got no answer is a network error, a 4xx answer a rejected
    /// configuration.
    /// </summary>
    public class GatewayRestProxy : IGatewayRestProxy
    {
        private readonly IGatewayHttpsChannel channel;

        public GatewayRestProxy(IGatewayHttpsChannel channel)
        {
            this.channel = channel;
            channel.ActivationCode = channel.Gateway.Passcode;
        }

        private static GatewayRestError ToError(WebExceptionStatus status, int httpStatus)
        {
            if (status != WebExceptionStatus.Success && httpStatus == 0)
            {
                return new GatewayRestError(GatewayRestErrorCode.NetworkError);
            }
            if (httpStatus >= 200 && httpStatus < 300)
            {
                return new GatewayRestError(GatewayRestErrorCode.Succeed);
            }
            return new GatewayRestError(httpStatus >= 400 && httpStatus < 500 ? GatewayRestErrorCode.ConfigurationRejected : GatewayRestErrorCode.Unknown);
        }

        private static IEnumerable<KeyValuePair<PropertyInfo, GatewayRestParamAttribute>> RestParams()
        {
            foreach (PropertyInfo property in typeof(GatewayServerNode).GetProperties())
            {
                var param = (GatewayRestParamAttribute)Attribute.GetCustomAttribute(property, typeof(GatewayRestParamAttribute));
                if (param != null)
                {
                    yield return new KeyValuePair<PropertyInfo, GatewayRestParamAttribute>(property, param);
                }
            }
        }

        public void ConfigureGateway(GatewayServerNode updatedNode, OnGatewayConfigurationResult callback)
        {
            var values = new Dictionary<string, object>();
            foreach (KeyValuePair<PropertyInfo, GatewayRestParamAttribute> param in RestParams())
            {
                object value = param.Key.GetValue(updatedNode, null);
                if (value != null)
                {
                    values[param.Value.Key] = value;
                }
            }
            channel.SendRequestAsync(GatewayRestProtocol.GatewayRestEntry.Configuration, new JavaScriptSerializer().Serialize(values),
                (status, httpStatus, response) => callback(ToError(status, httpStatus)));
        }

        public void GetGatewayStatus(OnGatewayStatus callback)
        {
            channel.SendRequestAsync(GatewayRestProtocol.GatewayRestEntry.Status, null, (status, httpStatus, response) =>
            {
                GatewayRestError error = ToError(status, httpStatus);
                callback(error, error.Code == GatewayRestErrorCode.Succeed ? ParseNode(response) : null);
            });
        }

        public void SetGatewayLogonMessage(string message, OnGatewayLogonMessageResult callback)
        {
            string data = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "message", message } });
            channel.SendRequestAsync(GatewayRestProtocol.GatewayRestEntry.LogonMessage, data,
                (status, httpStatus, response) => callback(ToError(status, httpStatus)));
        }

        /// <summary>
        /// The node the gateway describes, up, named as the channel's.
        /// </summary>
        private GatewayServerNode ParseNode(string response)
        {
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response ?? "{}") ?? new Dictionary<string, object>();
            var node = new GatewayServerNode { Server = channel.Gateway.Server, Passcode = channel.Gateway.Passcode, Up = true, Time = DateTime.UtcNow };
            foreach (KeyValuePair<PropertyInfo, GatewayRestParamAttribute> param in RestParams())
            {
                object value;
                if (values.TryGetValue(param.Value.Key, out value) && value != null)
                {
                    param.Key.SetValue(node, Convert.ChangeType(value, param.Value.ParamType), null);
                }
            }
            return node;
        }
    }
}
