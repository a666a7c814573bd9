namespace Ralsalia.Desktop.Notification
{
    public class NotificationResources
    {
        public static string GetString(string name)
        {
            return Notification.NotifyResources.ResourceManager.GetString(name, Notification.NotifyResources.Culture);
        }

        public static System.Drawing.Icon GetIcon(string name)
        {
            object obj = Notification.NotifyResources.ResourceManager.GetObject(Brand.GetIconPrefix() + name, Notification.NotifyResources.Culture);
            System.Drawing.Icon value = ((System.Drawing.Icon)(obj));
            return value;
        }

        public static System.Drawing.Bitmap GetBitmap(string name)
        {
            object obj = Notification.NotifyResources.ResourceManager.GetObject(name, Notification.NotifyResources.Culture);
            System.Drawing.Bitmap value = ((System.Drawing.Bitmap)(obj));
            return value;
        }

        public static string GetNeutralString(string name)
        {
            return Notification.NeutralLocaleResources.ResourceManager.GetString(name, System.Globalization.CultureInfo.InvariantCulture);
        }
    }


    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class NeutralLocaleResources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal NeutralLocaleResources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Ralsalia.Desktop.Notification.NeutralLocaleResources", typeof(NeutralLocaleResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to &lt;xsl:stylesheet xmlns:xsl=&quot;http://www.w3.org/1999/XSL/Transform&quot; version=&quot;1.0&quot;&gt;
        ///&lt;xsl:output method = &quot;html&quot; doctype-public=&quot;-//W3C//DTD HTML 4.01//EN&quot; encoding=&quot;utf-8&quot;/&gt;
        ///	&lt;xsl:template match=&quot;/&quot;&gt;
        ///		&lt;html&gt;
        ///
        ///		&lt;head&gt;
        ///		&lt;meta http-equiv=&quot;Content-Type&quot; content=&quot;text/html; charset=UTF-8&quot;/&gt;
        ///		&lt;meta http-equiv=&quot;Pragma&quot; content=&quot;no-cache&quot;/&gt;
        ///		&lt;meta http-equiv=&quot;Expires&quot; content=&quot;-1&quot;/&gt;
        ///		&lt;link rel=&quot;stylesheet&quot; href=&quot;mirageProgress.css&quot;/&gt;
        ///		&lt;style type=&quot;text/css&quot;&gt;			
        ///			#length
        ///			{
        ///				position: relative;
        ///				border: 1px solid  #B2CE00;
        ///				width: 426px;
        ///				height: 24px;
        ///			}
        ///			#p [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string StreamingMessage_xslt
        {
            get
            {
                return ResourceManager.GetString("StreamingMessage.xslt", resourceCulture);
            }
        }
    }
}
