using System;
using System.Diagnostics;
using System.Threading;

namespace Tests
{
    internal static class Eventually
    {
        /// <summary>
        /// Waits up to 30 seconds for the condition, for work that runs on watcher and pool threads.
        /// </summary>
        public static bool True(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(30)) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
