/*
 * Ends the WPF application with exit code 0 when Kill is called, through the Application instance
 * given at construction.
 */
using System.Windows;

namespace SysreportComposer
{
    
    public class SysreportComposerEliminator 
    {
        private readonly Application app;
        public SysreportComposerEliminator(Application app)
        {
            this.app = app;
        }

        public void Kill()
        {
            app.Shutdown(0);
        }
    }
}
