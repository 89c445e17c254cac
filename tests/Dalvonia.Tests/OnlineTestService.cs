/*
 * Builds a throwaway service and client data folder for one test. The constructor writes
 * service.xml with one active account whose machine holds the given File XML. It gets a free
 * loopback port by binding a listener to port 0 and releasing it, writes Config.xml pointing
 * ServerURL at that port, points Settings at the data folder, saves machine info if asked, and
 * starts ServiceHost. Dispose stops the host.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DalvoniaServer;
using DalvoniaSharedLib;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The service stand-in started in-process on a free loopback port, and a client data folder
    /// pointed at it, activated as machine GUID-1 of me@x.
    /// </summary>
    sealed class OnlineTestService : IDisposable
    {
        public readonly string sRoot = TestRun.sNewFolder();
        public readonly string sDir;
        public readonly string sData;
        public readonly ServiceHost oHost;

        public OnlineTestService(string sMachineXml, bool bActivated, string sServiceAttributes = "")
        {
            sDir = Path.Combine(sRoot, "data");
            sData = Path.Combine(sRoot, "service.xml");
            Directory.CreateDirectory(sDir);
            File.WriteAllText(sData, "<Service " + sServiceAttributes + "><Account email='me@x' password='me@x' deviceToken='DEV' state='active' computersCapacity='3' planType='0' coldCap='0'>"
                + "<Machine guid='GUID-1' name='pc' flags='0' backupSize='0' backupSizeCold='0' lastActivity='0'>" + sMachineXml + "</Machine></Account></Service>");
            // Port 0 lets the OS pick a free port; the listener is stopped so that ServiceHost can
            // bind the same port.
            TcpListener oProbe = new TcpListener(IPAddress.Loopback, 0);
            oProbe.Start();
            int nPort = ((IPEndPoint)oProbe.LocalEndpoint).Port;
            oProbe.Stop();
            File.WriteAllText(Path.Combine(sDir, "Config.xml"), "<Settings><OnlineSettings><ServerURL>http://127.0.0.1:" + nPort + "/</ServerURL></OnlineSettings></Settings>");
            Settings.SetDataPath(sDir);
            if (bActivated)
            {
                new MachineInfo { AccountEmail = "me@x", AccountPassWord = "me@x", MachineGUID = "GUID-1" }.vSaveMachineInfoToDisk();
            }
            oHost = ServiceHost.Start(nPort, sData);
        }

        public static string sFile(string sPath, string sFlags, params long[] arrModDates)
        {
            // The id is the absolute hash of the path; any path containing "cold" is marked
            // cold='1'.
            string sXml = "<File path='" + sPath + "' id='" + Math.Abs(sPath.GetHashCode()) + "' flags='" + sFlags + "'" + (sPath.Contains("cold") ? " cold='1'>" : ">");
            for (int nVersion = 0; nVersion < arrModDates.Length; nVersion++)
            {
                // Versions are numbered from 1, sizes run 10, 11, 12 and so on, and bdate is
                // mdate+1000. For example, three dates give versions 1 to 3 with sizes 10 to 12.
                sXml += "<Version number='" + (nVersion + 1) + "' size='" + (10 + nVersion) + "' compressedSize='5' mdate='" + arrModDates[nVersion]
                    + "' bdate='" + (arrModDates[nVersion] + 1000) + "' att='32'/>";
            }
            return sXml + "</File>";
        }

        public void Dispose()
        {
            oHost.Stop();
        }
    }
}
