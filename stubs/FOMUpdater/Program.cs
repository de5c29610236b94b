// Stand-in for FOMUpdater.exe, the publisher's separate updater program, which is not rebuilt
// here. It prints the arguments it was started with, also into FOMUpdater.args.txt beside
// itself, one a line, and exits.
using System;
using System.IO;

namespace FOMUpdater
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string line = string.Join(" ", args);
            Console.WriteLine("FOMUpdater started with: " + line);
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FOMUpdater.args.txt"), args);
        }
    }
}
