// Stand-in for the data-submission platform: Platform PORT ACCESS_CODE
// Listens on 127.0.0.1:PORT and prints what each Facade sends; stop it with Ctrl+C.
using System;
using System.Threading;

namespace TlvLib.Stubs {
    internal static class Program {
        public static int Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("usage: Platform PORT ACCESS_CODE");
                return 2;
            }
            var platform = new PlatformServer(int.Parse(args[0]), args[1]);
            platform.Start();
            Console.WriteLine("platform listening on 127.0.0.1:{0}, access code {1}", platform.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
