using System;

namespace Ralsalia.Server.Tools.Sis
{
    //This class can register a handler for the ctrl-c signal in the console, so the program won't terminate by default
    //when you hit ctrl-c
    public class ConsoleSignalHandler
    {
        /// <summary>
        /// Only one callback is held at a time, and a later Register replaces it.
        /// </summary>
        private static Action onControlC = null;

        static ConsoleSignalHandler()
        {
        }

        public static void Register(Action onControlC)
        {
            // A non-null callback first unsubscribes, so repeated registration keeps HandleSignal
            // attached only once.
            if (onControlC != null) Unregister();
            ConsoleSignalHandler.onControlC = onControlC;
            Console.CancelKeyPress += HandleSignal;
        }

        public static void Unregister()
        {
            onControlC = null;
            Console.CancelKeyPress -= HandleSignal;
        }

        private static void HandleSignal(object sender, ConsoleCancelEventArgs e)
        {
            if (onControlC != null)
            {
                // Ctrl-C is cancelled only while a callback is set; otherwise the process
                // terminates as usual.
                e.Cancel = true; //Avoid immediate termination
                onControlC();
            }
        }
    }
}
