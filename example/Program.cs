/*
 * Runs the data collector from the command line: it checks for the three required arguments and
 * sets up a console logger. It then builds a collector from the storage folder, product GUID and
 * version, and prints the client id and virtual-machine flag. Each following triple of arguments
 * is stored and read back, then everything is uploaded. At the end the profile is disposed and the
 * log is flushed.
 */
using JaldeMex.SesuDataCollectorBrick;
using Serilog;
using System;
using System.IO;

namespace SesuDataCollectorExample
{
    // Starts the library as a calling program does: sets the given profile values, reads them back
    // and uploads them.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: SesuDataCollectorExample <storage folder> <product code> <version> [<group> <name> <value>]...");
                return 1;
            }

            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            // new Guid throws FormatException when the product code argument is not a valid GUID.
            var collector = new SesuDataCollector(new DirectoryInfo(args[0]), new Guid(args[1]), args[2]);
            Console.WriteLine($"ClientId: {collector.ClientId}");
            Console.WriteLine($"IsVirtualMachine: {collector.IsVirtualMachine}");
            // A triple is used only when all three arguments exist; with 8 arguments, i=3 handles
            // arguments 3 to 5, and at i=6 the test 8<8 fails, so arguments 6 and 7 are ignored.
            for (int i = 3; i + 2 < args.Length; i += 3)
            {
                collector.Profile.CreateProfileData(args[i], args[i + 1], args[i + 2]);
                Console.WriteLine($"{args[i]}/{args[i + 1]}: {collector.Profile.GetProfileDataValue(args[i], args[i + 1])}");
            }
            collector.Profile.UploadProfileData();
            collector.Profile.Dispose();
            Log.CloseAndFlush();
            return 0;
        }
    }
}
