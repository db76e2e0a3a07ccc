// Stand-in for the Velletra.Base library (Velletra.Base.Core): debug output to standard output.
using System;

namespace Velletra.Base.Core
{
    public static class DebugOutput
    {
        public static void Log(string message)
        {
            Out("Log", message);
        }

        public static void Info(string message)
        {
            Out("Info", message);
        }

        public static void Warning(string message)
        {
            Out("Warning", message);
        }

        public static void Out(string category, string message)
        {
            Console.WriteLine($"[{category}] {message}");
        }
    }
}
