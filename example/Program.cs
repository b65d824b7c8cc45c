/*
 * Reads the three JSON files named on the command line, saves the configuration and runs the
 * operations. Returns 0 on completion, or prints a usage line and returns 2 when there are not
 * exactly three arguments.
 */
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        /// <summary>Example.exe VAULT.json CONFIGURATION.json OPERATIONS.json</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe VAULT.json CONFIGURATION.json OPERATIONS.json");
                return 2;
            }
            var host = new Host(File.ReadAllText(args[0]), Console.Out);
            host.SaveConfiguration(File.ReadAllText(args[1]));
            host.RunOperations(File.ReadAllText(args[2]), Path.GetDirectoryName(Path.GetFullPath(args[2])));
            return 0;
        }
    }
}
