// Stand-in for the online backup service (see ServiceHost.cs): starts it from the command line.
using System;
using System.Threading;

namespace DalvoniaServer
{
    /// <summary>
    /// mono DalvoniaServer.exe -port N -data FILE : serves http://127.0.0.1:N/ from the accounts
    /// file FILE until Enter is pressed or the process is killed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int nPort = 0;
            string sDataFile = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-port")
                {
                    Int32.TryParse(args[i + 1], out nPort);
                }
                else if (args[i] == "-data")
                {
                    sDataFile = args[i + 1];
                }
            }
            if (nPort <= 0 || nPort > 65535 || String.IsNullOrEmpty(sDataFile))
            {
                Console.WriteLine("usage: DalvoniaServer.exe -port N -data FILE");
                return 2;
            }
            ServiceHost oHost = ServiceHost.Start(nPort, sDataFile);
            Console.WriteLine("Dalvonia service stand-in listening on " + oHost.BaseUrl + " (Enter stops it)");
            if (Console.ReadLine() == null)
            {
                // No console input (started in the background): serve until killed.
                Thread.Sleep(Timeout.Infinite);
            }
            oHost.Stop();
            return 0;
        }
    }
}
