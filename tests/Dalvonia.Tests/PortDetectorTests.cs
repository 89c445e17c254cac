/*
 * Checks the port-detector program by running its entry point in this process and reading the
 * registry value it writes. Each test makes a company name unique with a GUID, so the registry key
 * it writes under HKCU is its own, and deletes that tree in a finally block. One test holds a
 * loopback port so the detector must step past it. Another leaves out the start port and the app
 * and value names, and the key it then reads shows Dalvonia and Port as what the detector uses.
 * The last test checks that a run with no arguments returns -1 and leaves an HKLM value unchanged.
 */
extern alias PortDetector;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Dalvonia.Tests
{
    public class PortDetectorTests
    {
        static int nRunDetector(params string[] args)
        {
            // The entry point is reached through the extern alias's assembly, so the detector runs
            // in this process and the argument array is passed as its single string[] parameter.
            Assembly oDetector = typeof(PortDetector::Dalvonia.Arguments).Assembly;
            return (int)oDetector.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void HeldStartPortStoresTheNextFreePortUnderTheGivenKey()
        {
            string sCompany = "DalvoniaTest" + Guid.NewGuid().ToString("N");
            // Port 0 lets the OS pick a free loopback port, and keeping the listener open holds
            // that port so the detector has to move to the next one.
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int nHeldPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            try
            {
                int nResult = nRunDetector("-startport", nHeldPort.ToString(), "-regpath", @"HKCU\Software\Other\",
                    "-companyname", sCompany, "-appname", "Dalvonia", "-regname", "Port");
                Assert.Equal(0, nResult);
                using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(@"Software\Other\" + sCompany + @"\Dalvonia"))
                {
                    Assert.NotNull(oKey);
                    Assert.Equal(RegistryValueKind.DWord, oKey.GetValueKind("Port"));
                    // With the held port N, the value under regpath plus company plus app must be
                    // N + 1, stored as a DWORD.
                    Assert.Equal(nHeldPort + 1, (int)oKey.GetValue("Port"));
                }
            }
            finally
            {
                oListener.Stop();
                // Passing false means a missing tree, when the detector failed before writing,
                // does not throw and hide the assertion's failure.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Other\" + sCompany, false);
            }
        }

        [Fact]
        public void WithoutStartPortStoresARealPort()
        {
            string sCompany = "DalvoniaTest" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.Equal(0, nRunDetector("-regpath", @"HKCU\Software\", "-companyname", sCompany));
                using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(@"Software\" + sCompany + @"\Dalvonia"))
                {
                    Assert.InRange((int)oKey.GetValue("Port"), 1024, 65535);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + sCompany, false);
            }
        }

        [Fact]
        public void NoArgumentsWritesNothingAndReturnsMinusOne()
        {
            object oBefore = oReadDefaultPort();
            Assert.Equal(-1, nRunDetector());
            Assert.Equal(oBefore, oReadDefaultPort());
        }

        static object oReadDefaultPort()
        {
            // Reads the value under HKLM, which this test does not delete; comparing the value
            // before and after the run (null when the key is absent) shows the run wrote nothing
            // there.
            using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(@"Software\ExampleSoft\Dalvonia"))
            {
                return oKey == null ? null : oKey.GetValue("Port");
            }
        }
    }
}
