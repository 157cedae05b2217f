// Starts the stand-in for the Brimeto licensing and sign-in service (see LicensingServer.cs):
//   mono LicensingServer.exe http://127.0.0.1:8080/
using System;
using System.IO;
using System.Threading;

namespace Brimeto.LicensingServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            string dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var server = new LicensingServer(prefix, dataDirectory, Console.Out);
            server.Start();
            Console.WriteLine($"Licensing service stand-in listening on {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
