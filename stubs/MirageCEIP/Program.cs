// Stand-in for the bundled Java runtime (jre/bin/java.exe) running the CEIP uploader
// (-jar MirageCEIP.jar); neither is in the tree. It uploads nothing: it runs until the service
// that started it kills it, so that the service's start and stop can be followed here.
using System.Threading;

namespace MirageCEIP
{
    static class Program
    {
        static void Main(string[] args)
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
