using System.Threading;

namespace TelvoMex.Tests {
    static class Start {
        static int Main(string[] args) {
            int result = Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
            // The runner leaves a watchdog starting on the thread pool; Mono aborts when that makes its
            // timer while the runtime is already shutting down, so give it a moment first.
            Thread.Sleep(300);
            return result;
        }
    }
}
