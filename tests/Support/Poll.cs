using System;
using System.Diagnostics;
using System.Threading;

namespace ActiveHealth.Tests.Support
{
    /// <summary>Waits for what a timer-driven class does in its own time, so a loaded machine does not fail a test.</summary>
    public static class Poll
    {
        public static void Until(Func<bool> done, int timeoutMilliseconds = 10000)
        {
            var waiting = Stopwatch.StartNew();
            while (!done() && waiting.ElapsedMilliseconds < timeoutMilliseconds)
            {
                Thread.Sleep(50);
            }
        }
    }
}
