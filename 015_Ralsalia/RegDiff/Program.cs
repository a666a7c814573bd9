using System;
using Ralsalia.Desktop.Configurator;

namespace RegDiff
{
    /// <summary>
    /// Compares two registry hive files: the differences go to standard output, one tab-separated
    /// line each, and errors to standard error. With a third argument, keys whose security differs
    /// have both security buffers written into that folder.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                Console.Error.WriteLine("Usage: Ralsalia.Desktop.RegDiff <old hive> <new hive> [security buffers path]");
                return 2;
            }
            try
            {
                new Real();
                using (var tool = new RegDiffTool(args[0], args[1], Console.Out, Console.Error, keyName => { }))
                {
                    if (args.Length == 3)
                    {
                        tool.SetSecurityBuffersPath(args[2]);
                    }
                    tool.Go();
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }
    }
}
