/*
 * Starts the Windows Forms configurator, choosing GDI text rendering and running one
 * ConfiguratorForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Configurator
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // GetCommandLineArgs includes the executable path as its first element, ahead of the
            // user's arguments.
            Application.Run(new ConfiguratorForm(Environment.GetCommandLineArgs()));
        }
    }
}
