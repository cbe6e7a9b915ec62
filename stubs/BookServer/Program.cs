// Stand-in for the book server: runs it as a console program until the process is killed.
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace BookServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var settings = ConfigurationManager.AppSettings;
            var server = new BookServer(dataFolder, port, settings["Salt"], settings["LatestVersion"]);
            server.Start();
            Console.WriteLine("Book server listening on http://localhost:{0}/", port);
            // Enter stops a server run from a console; with no console input it runs until killed.
            if (Console.IsInputRedirected || Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            server.Stop();
        }
    }
}
