/*
 * Runs one reader session in a fixed order: connect, report id and status, close the tray, start a
 * scan, poll its status, shake, open the tray and shut down.
 */
using System;
using System.Globalization;
using System.Threading;
using LibReaderControl;

namespace ReaderControlExample
{
    /// <summary>
    /// Does what a script does through COM:
    /// mono ReaderControlExample.exe chamberId z red blue green sapphire|opal minutes
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            IReaderControl reader = new ReaderController();
            Console.WriteLine("connect: {0}", reader.connect());
            Console.WriteLine("reader id: {0}, status: {1}", reader.get_reader_id(), reader.get_reader_status());

            reader.close_tray();
            Console.WriteLine("close_tray: done");
            // z is parsed with the invariant culture, so a dot is its decimal point on any locale;
            // the flag is true only for exactly "sapphire".
            reader.scan(args[0], float.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), args[5] == "sapphire");
            Console.WriteLine("scan: started, status {0}", reader.get_reader_status());
            // Polls every 100 ms while the status reads Busy, for at most 100 rounds, which is
            // about ten seconds.
            for (int i = 0; i < 100 && reader.get_reader_status() == "Busy"; i++)
                Thread.Sleep(100);
            Console.WriteLine("scan: status {0}", reader.get_reader_status());

            reader.shake(args[5] == "sapphire", int.Parse(args[6]));
            Console.WriteLine("shake: done");
            reader.open_tray();
            Console.WriteLine("open_tray: done");
            reader.shutdown();
            Console.WriteLine("shutdown: done");
        }
    }
}
