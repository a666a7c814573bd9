/*
 * Fixed set of tree-node tag keys; the private constructor allows only the three static instances,
 * and ToString returns each key string.
 */
using Management.ClientCommon.Views;

namespace Management.ClientCommon
{
    public class NodeTagProperties
    {
        private string Key { get; set; }
        private NodeTagProperties() { }

        public override string ToString()
        {
            return Key;
        }
        public static NodeTagProperties SERVER_IP = new NodeTagProperties { Key = "ServerIP" };
        public static NodeTagProperties ITEM_ID = new NodeTagProperties { Key = "ItemID" };
        public static NodeTagProperties SERVER_CONECCTED = new NodeTagProperties { Key = "ServerConnected" };
    }
}
