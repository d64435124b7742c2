// Console start of the stand-in gateway (see StandInGateway.cs):
//   dotnet run --project stubs/Gateway -- --port 2006 [--tls-port 2035]
//       [--system NAME=Description ...] [--user ID=PASSWORD ...]
using System;
using System.Threading;

namespace Stubs.Gateway
{
    public static class Program
    {
        /// <summary>
        /// Settings come only from these arguments, and no configuration file is read, unlike the
        /// gateway daemon, which takes its settings from its configuration file.
        /// </summary>
        public static int Main(string[] args)
        {
            var gateway = new StandInGateway();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": gateway.Port = int.Parse(value); i++; break;
                    case "--tls-port": gateway.TlsPort = int.Parse(value); i++; break;
                    case "--system": gateway.AddSystem(Key(value), Rest(value)); i++; break;
                    case "--user": gateway.AddUser(Key(value), Rest(value)); i++; break;
                    default:
                        Console.Error.WriteLine("usage: Gateway [--port N] [--tls-port N] [--system NAME=Description]... [--user ID=PASSWORD]...");
                        return 2;
                }
            }
            gateway.Start();
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            stopped.WaitOne();
            gateway.Stop();
            return 0;
        }

        private static string Key(string pair) => pair.Substring(0, pair.IndexOf('='));

        private static string Rest(string pair) => pair.Substring(pair.IndexOf('=') + 1);
    }
}
