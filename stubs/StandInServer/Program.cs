// Stand-in for the instrument's remote server (a device's server, not rebuilt): see
// StandInInstrument.cs.
using System;
using System.Threading;

namespace StandInServer
{
    internal static class Program
    {
        /// <summary>
        /// mono StandInServer.exe [port] [instrumentId]; serves until the process is ended.
        /// </summary>
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 33001;
            var instrument = new StandInInstrument(args.Length > 1 ? args[1] : "STAND-IN-1");
            using (var host = instrument.Host(port))
            {
                host.Log = Console.WriteLine;
                Console.WriteLine("Stand-in server {0} listening on 127.0.0.1:{1}/ArrayReaderRemote2", instrument.InstrumentId, port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
