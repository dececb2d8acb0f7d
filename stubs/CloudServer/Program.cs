// Stand-in for the app's cloud server (a small working replacement)
using System;
using System.Threading;

namespace Ivy.CloudServer {
    /// <summary>CloudServer &lt;port&gt; &lt;dataFolder&gt;: serves until stdin closes or Ctrl+C.</summary>
    public static class Program {
        public static int Main(string[] args) {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port) || port < 1 || port > 65535) {
                Console.Error.WriteLine("usage: CloudServer <port> <dataFolder>");
                return 2;
            }
            var server = new Server();
            server.Start(port, args[1]);
            Console.WriteLine("listening on " + server.Url);
            Console.Out.Flush();

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; done.Set(); };
            new Thread(() => {
                try { while (Console.In.ReadLine() != null) { } } catch (Exception) { }
                done.Set();
            }) { IsBackground = true }.Start();
            done.Wait();
            server.Stop();
            return 0;
        }
    }
}
