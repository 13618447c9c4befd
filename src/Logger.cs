using System;

namespace PstEngine
{
    /// <summary>
    /// Info writes to standard output; warnings and errors go to standard error.
    /// </summary>
    static class Logger
    {
        public static void LogInfo(string message) => Console.Out.WriteLine($"[INFO] {message}");

        public static void LogWarning(string message) => Console.Error.WriteLine($"[WARN] {message}");

        public static void LogError(string message) => Console.Error.WriteLine($"[ERROR] {message}");
    }
}
