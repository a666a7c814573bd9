using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ReportCommon;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The calls the report manager makes on the reporting server: its SOAP catalog service
    /// (ReportService2005.asmx under the server's URL) and its URL access for rendering, both as
    /// the management server's own Windows account.
    /// </summary>
    public class ReportServerClient
    {
        private const string Namespace = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";
        private static readonly XNamespace Rs = Namespace;
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly string serverUrl;

        public ReportServerClient(string serverUrl)
        {
            this.serverUrl = serverUrl.TrimEnd('/');
        }

        public string ServiceUrl
        {
            get { return serverUrl + "/ReportService2005.asmx"; }
        }

        private XElement Invoke(string method, params object[] content)
        {
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Rs + method, content)));
            var request = (HttpWebRequest)WebRequest.Create(ServiceUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + Namespace + "/" + method + "\"");
            request.UseDefaultCredentials = true;
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    return XDocument.Load(stream).Root.Element(Soap + "Body").Element(Rs + method + "Response");
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    throw;
                }
                using (Stream stream = ex.Response.GetResponseStream())
                {
                    XElement fault = XDocument.Load(stream).Descendants("faultstring").FirstOrDefault();
                    throw new InvalidOperationException(fault == null ? ex.Message : fault.Value, ex);
                }
            }
        }

        private static XElement Element(string name, object value)
        {
            return new XElement(Rs + name, value);
        }

        private static XElement Properties(IDictionary<string, string> properties)
        {
            return Element("Properties", properties.Select(p => Element("Property", new object[] { Element("Name", p.Key), Element("Value", p.Value) })));
        }

        private static string Value(XElement element, string name)
        {
            XElement child = element.Element(Rs + name);
            return child == null ? null : child.Value;
        }

        public IList<CatalogItem> ListChildren(string item, bool recursive)
        {
            XElement response = Invoke("ListChildren", Element("Item", item), Element("Recursive", recursive ? "true" : "false"));
            return response.Descendants(Rs + "CatalogItem").Select(i =>
                {
                    ItemTypeEnum type;
                    DateTime modified;
                    return new CatalogItem
                        {
                            ID = Value(i, "ID"),
                            Name = Value(i, "Name"),
                            Path = Value(i, "Path"),
                            Type = Enum.TryParse(Value(i, "Type"), out type) ? type : ItemTypeEnum.Unknown,
                            Description = Value(i, "Description"),
                            CreatedBy = Value(i, "CreatedBy"),
                            ModifiedBy = Value(i, "ModifiedBy"),
                            ModifiedDate = DateTime.TryParse(Value(i, "ModifiedDate"), out modified) ? modified : DateTime.MinValue
                        };
                }).ToList();
        }

        public ItemTypeEnum GetItemType(string item)
        {
            ItemTypeEnum type;
            return Enum.TryParse(Value(Invoke("GetItemType", Element("Item", item)), "Type"), out type) ? type : ItemTypeEnum.Unknown;
        }

        public ReportingParameter[] GetReportParameters(string report)
        {
            XElement response = Invoke("GetReportParameters", Element("Report", report), Element("ForRendering", "true"));
            return response.Descendants(Rs + "ReportParameter").Select(p =>
                {
                    ReportingParameterType type;
                    XElement validValues = p.Element(Rs + "ValidValues");
                    XElement defaults = p.Element(Rs + "DefaultValues");
                    return new ReportingParameter
                        {
                            Name = Value(p, "Name"),
                            Type = Enum.TryParse(Value(p, "Type"), out type) ? type : ReportingParameterType.String,
                            Nullable = Value(p, "Nullable") == "true",
                            AllowBlank = Value(p, "AllowBlank") == "true",
                            MultiValue = Value(p, "MultiValue") == "true",
                            Prompt = Value(p, "Prompt"),
                            Hidden = Value(p, "PromptUser") == "false",
                            ValidValuesQueryBased = Value(p, "ValidValuesQueryBased") == "true",
                            DefaultValues = defaults == null ? null : defaults.Elements(Rs + "Value").Select(v => v.Value).ToArray(),
                            ValidValues = validValues == null ? null : validValues.Elements(Rs + "ValidValue")
                                                                                  .Select(v => new ReportingParameterValidValue(Value(v, "Label"), Value(v, "Value"))).ToArray()
                        };
                }).ToArray();
        }

        public void CreateFolder(string folder, string parent)
        {
            Invoke("CreateFolder", Element("Folder", folder), Element("Parent", parent));
        }

        /// <summary>
        /// A SQL Server data source reached with the reporting server's own Windows account.
        /// </summary>
        public void CreateDataSource(string dataSource, string parent, string connectString)
        {
            Invoke("CreateDataSource", Element("DataSource", dataSource), Element("Parent", parent), Element("Overwrite", "true"),
                   Element("Definition", new object[]
                       {
                           Element("Extension", "SQL"), Element("ConnectString", connectString), Element("CredentialRetrieval", "Integrated"), Element("Enabled", "true")
                       }));
        }

        public void CreateReport(string report, string parent, byte[] definition, string description)
        {
            Invoke("CreateReport", Element("Report", report), Element("Parent", parent), Element("Overwrite", "false"),
                   Element("Definition", Convert.ToBase64String(definition)), Properties(new Dictionary<string, string> { { "Description", description ?? string.Empty } }));
        }

        public void SetReportDefinition(string report, byte[] definition)
        {
            Invoke("SetReportDefinition", Element("Report", report), Element("Definition", Convert.ToBase64String(definition)));
        }

        public byte[] GetReportDefinition(string report)
        {
            return Convert.FromBase64String(Value(Invoke("GetReportDefinition", Element("Report", report)), "Definition") ?? string.Empty);
        }

        public void SetDescription(string item, string description)
        {
            Invoke("SetProperties", Element("Item", item), Properties(new Dictionary<string, string> { { "Description", description ?? string.Empty } }));
        }

        public void MoveItem(string item, string target)
        {
            Invoke("MoveItem", Element("Item", item), Element("Target", target));
        }

        public void DeleteItem(string item)
        {
            Invoke("DeleteItem", Element("Item", item));
        }

        /// <summary>
        /// The rendered report, through the server's URL access.
        /// </summary>
        public Stream Render(string reportPath, string sessionId, string format, string devInfo)
        {
            var query = new StringBuilder(serverUrl).Append('?').Append(Uri.EscapeUriString(reportPath))
                                                    .Append("&rs:Command=Render&rs:Format=").Append(Uri.EscapeDataString(format));
            if (!string.IsNullOrEmpty(sessionId))
            {
                query.Append("&rs:SessionID=").Append(Uri.EscapeDataString(sessionId));
            }
            foreach (XElement setting in string.IsNullOrEmpty(devInfo) ? new XElement[0] : XElement.Parse(devInfo).Elements())
            {
                query.Append("&rc:").Append(setting.Name.LocalName).Append('=').Append(Uri.EscapeDataString(setting.Value));
            }
            var request = (HttpWebRequest)WebRequest.Create(query.ToString());
            request.UseDefaultCredentials = true;
            var content = new MemoryStream();
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                stream.CopyTo(content);
            }
            content.Position = 0;
            return content;
        }
    }
}
