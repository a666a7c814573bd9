/*
 * Declares one method that returns a path's directories and files through two out HashSets.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public interface IDiskGlancer
    {
        void GlancePath(string path, out HashSet<string> directories, out HashSet<string> files);
    }
}
