using System;

namespace Dalvonia
{
    /// <summary>
    /// The client's start: parses its command line with Arguments and runs one unattended command.
    /// </summary>
    public class Program
    {
        public const string sUsage = "usage: Dalvonia.exe [-datapath DIR] -activate FILE | -settings FILE | -filters FILE | -data FILE | -listfiles FILE | -listversions FILE | -listpending FILE | -restore FILE | -backup";

        public static int Main(string[] args)
        {
            Arguments oArgs = new Arguments(args);
            try
            {
                return nRunCommand(oArgs);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        static int nRunCommand(Arguments oArgs)
        {
            Console.WriteLine(sUsage);
            return 2;
        }
    }
}
