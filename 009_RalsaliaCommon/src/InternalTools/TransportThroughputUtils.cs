/*
 * An instance class with one parameterless method that returns nothing.
 */
namespace Ralsalia.Common.InternalTools
{
    public class TransportThroughputUtils
    {
        public void StartTransportThroughputTest()
        {
        }
    }
}
