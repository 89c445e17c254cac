/*
 * Reads command-line options, finds the first TCP port on the loopback address that refuses a
 * connection, and records it in the Windows registry. Main parses options through
 * Dalvonia.Arguments, passes the start port to FindFreeTcpPort, which probes ports one by one with
 * IsListening, then turns the registry path into a hive with ParseForKey and writes the port under
 * that hive's path plus company and application names. It returns -1 when no options are given or
 * the key cannot be created, and 0 otherwise.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CommunicatorPortDetector
{
    using Microsoft.Win32;

    class Program
    {
        static int Main(string[] args)
        {
            Dalvonia.Arguments argChecker = new Dalvonia.Arguments(args);
            // Any option at all, even one that is not read below, is enough to go on; with none
            // the program exits without probing.
            if (argChecker.GetCount() == 0)
            {
                return -1;
            }

            // Without -startport the search starts at 1024, the first port above the well-known ones;
            // port 0 is no port, and a connect to it always fails.
            int listenPort = 1024;

            string regpath = @"HKLM\Software\";
            string regname = @"Port";
            string appname = "Dalvonia";
            string companyname = "ExampleSoft";
            // The indexer yields null for an absent option, whereas GetValue yields an empty
            // string, so presence is tested through the indexer.
            if (argChecker["startport"] != null)
            {
                // A bare -startport is stored as "true", which Convert.ToInt32 rejects with an
                // exception.
                listenPort = Convert.ToInt32(argChecker.GetValue("startport"));
            }
            if (argChecker["regpath"] != null)
            {
                regpath = argChecker.GetValue("regpath");
            }
            if (argChecker["appname"] != null)
            {
                appname = argChecker.GetValue("appname");
            }
            if (argChecker["companyname"] != null)
            {
                companyname = argChecker.GetValue("companyname");
            }
            if (argChecker["regname"] != null)
            {
                regname = argChecker.GetValue("regname");
            }

            int newPort = FindFreeTcpPort(listenPort);

            RegistryKey parentKey = ParseForKey(regpath);
            string pathForKey = regpath.Substring((regpath.IndexOf('\\') + 1));
            // Example: "HKLM\Software\" gives "Software\", then "Software\\ExampleSoft\Dalvonia",
            // and Replace collapses the doubled separator to "Software\ExampleSoft\Dalvonia".
            pathForKey = String.Format(@"{0}\{1}\{2}", pathForKey, companyname, appname).Replace(@"\\", @"\");

            // The key is opened writable because SetValue follows; CreateSubKey also creates any
            // missing intermediate keys.
            RegistryKey key = parentKey.OpenSubKey(pathForKey, true);
            if (key == null)
            {
                key = parentKey.CreateSubKey(pathForKey);
                if (key == null)
                {
                    return -1;
                }
            }
            key.SetValue(regname, newPort);
            key.Close();

            return 0;
        }

        /// <summary>
        /// Probes upward from startPort and returns the first port whose connect fails; for
        /// example, if 1024 accepts and 1025 refuses, the result is 1025.
        /// </summary>
        static int FindFreeTcpPort(int startPort)
        {
            int newPort = -1;

            while (newPort == -1)
            {
                if (IsListening(IPAddress.Loopback.ToString(), startPort))
                {
                    startPort++;
                }
                else
                {
                    newPort = startPort;
                }
            }

            return newPort;
        }

        /// <summary>
        /// Returns true only when a connect succeeds; any SocketException, such as a refused
        /// connection, counts as not listening.
        /// </summary>
        static bool IsListening(string server, int port)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    client.Connect(server, port);
                }

                catch (SocketException)
                {
                    return false;
                }

                client.Close();

                return true;
            }
        }

        static RegistryKey ParseForKey(string path)
        {
            // The path needs a backslash, or IndexOf returns -1 and Substring throws; the prefix
            // is lowercased, so "HKCU\..." gives CurrentUser, and any unknown prefix falls to
            // LocalMachine.
            string firstSegment = path.Substring(0, path.IndexOf('\\')).ToLower();
            switch (firstSegment)
            {
                case "hkcr":
                    return Registry.ClassesRoot;
                case "hkcu":
                    return Registry.CurrentUser;
                case "hku":
                    return Registry.Users;
                case "hkcc":
                    return Registry.CurrentConfig;
                case "hklm":
                default:
                    return Registry.LocalMachine;
            }
        }
    }
}
