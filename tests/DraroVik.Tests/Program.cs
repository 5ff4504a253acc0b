using System.Threading;
using Xunit.Runner.InProc.SystemConsole;

namespace DraroVik.Tests
{
    internal static class Program
    {
        /// <summary>
        /// xunit's console runner, as its generated entry point runs it, then a moment for the exit watchdog that the
        /// runner queues as it returns: Mono 6.8 aborts when that watchdog starts its timer while the runtime shuts down
        /// </summary>
        public static int Main(string[] args)
        {
            int result = ConsoleRunner.Run(args).GetAwaiter().GetResult();
            Thread.Sleep(200);
            return result;
        }
    }
}
