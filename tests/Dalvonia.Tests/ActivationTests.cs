/*
 * Runs machine activation against a ServiceHost on a free loopback port that serves a temporary
 * accounts XML. Each test checks the returned DalvoniaErrorCodes and the side effects: the saved
 * machine info, the machines per account, the Settings values and the lock file. Every test gets
 * its own temporary root holding a data folder and the accounts file. The constructor writes a
 * Config.xml that points MasterServerURL at the host, and Dispose stops the host and deletes the
 * root.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Dalvonia.InvisibleConfig;
using DalvoniaServer;
using DalvoniaSharedLib;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Shares the Settings collection with FileCompressorTests, so xUnit does not run them in
    /// parallel.
    /// </summary>
    [Collection("Settings")]
    public class ActivationTests : IDisposable
    {
        /// <summary>
        /// All four accounts use device token DEV. One is active with capacity 3 and one machine,
        /// so a second fits. One has a machine with an archive attribute, which is the waiting
        /// backup. One is deactivated with no machines. The last has a single machine that already
        /// fills a capacity of 1.
        /// </summary>
        const string sAccounts = @"<Service>
  <Account email='new@x' password='new@x' deviceToken='DEV' state='active' computersCapacity='3' planType='1' coldCap='5'>
    <Machine guid='G-1' name='office' flags='0' backupSize='0' backupSizeCold='0' lastActivity='0'/></Account>
  <Account email='old@x' password='old@x' deviceToken='DEV' state='active' computersCapacity='1' planType='0' coldCap='0'>
    <Machine guid='G-OLD' name='laptop' flags='0' backupSize='9' backupSizeCold='0' lastActivity='0' archive='old.zip' linked='0'/></Account>
  <Account email='off@x' password='off@x' deviceToken='DEV' state='deactivated' computersCapacity='3' planType='1' coldCap='0'/>
  <Account email='full@x' password='full@x' deviceToken='DEV' state='active' computersCapacity='1' planType='1' coldCap='0'>
    <Machine guid='G-2' name='office' flags='0' backupSize='0' backupSizeCold='0' lastActivity='0'/></Account>
</Service>";

        /// <summary>
        /// A new GUID folder for each test, since xUnit builds a fresh instance for every test.
        /// </summary>
        readonly string sRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string sDir;
        readonly string sData;
        readonly int nPort;
        ServiceHost oHost;

        public ActivationTests()
        {
            sDir = Path.Combine(sRoot, "data");
            sData = Path.Combine(sRoot, "accounts.xml");
            Directory.CreateDirectory(sDir);
            File.WriteAllText(sData, sAccounts);
            // Port 0 lets the OS pick a free port; the listener is stopped so that ServiceHost can
            // bind that number.
            TcpListener oProbe = new TcpListener(IPAddress.Loopback, 0);
            oProbe.Start();
            nPort = ((IPEndPoint)oProbe.LocalEndpoint).Port;
            oProbe.Stop();
            vWriteConfig("0");
            // The host serves sData, the same file nMachines reloads after each activation.
            oHost = ServiceHost.Start(nPort, sData);
        }

        public void Dispose()
        {
            oHost.Stop();
            Directory.Delete(sRoot, true);
        }

        void vWriteConfig(string sServerMode)
        {
            File.WriteAllText(Path.Combine(sDir, "Config.xml"), "<Settings><AppConfig><ServerMode>" + sServerMode
                + "</ServerMode><MasterServerURL>http://127.0.0.1:" + nPort + "/</MasterServerURL></AppConfig></Settings>");
        }

        string sRequest(string sEmail, string sDevice)
        {
            // account_token carries the email and device_token the device.
            return "<root><activate><account_token>" + sEmail + "</account_token><device_token>" + sDevice + "</device_token></activate></root>";
        }

        DalvoniaErrorCodes eActivate(string sEmail, string sDevice)
        {
            // Set before each call so that Settings loads this test's Config.xml, including a
            // ServerMode the test rewrote.
            Settings.SetDataPath(sDir);
            return new InvisibleActivation().ActivateMachine(sRequest(sEmail, sDevice));
        }

        int nMachines(string sEmail)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sData);
            return xDoc.SelectNodes("/Service/Account[@email='" + sEmail + "']/Machine").Count;
        }

        bool bMachineSaved()
        {
            return File.Exists(Settings.GetInstance()._DalvoniaPaths.MachineInfoPath);
        }

        [Fact]
        public void NewComputerActivatesThroughTheStart()
        {
            string sFile = Path.Combine(sRoot, "activate.xml");
            File.WriteAllText(sFile, sRequest("new@x", "DEV"));
            // Goes through Program.Main; Arguments strips the single quotes around each value, as
            // ArgumentsTests shows, and 0 means success.
            Assert.Equal(0, Program.Main(new[] { "-datapath", "'" + sDir + "'", "-activate", "'" + sFile + "'" }));

            MachineInfo oInfo = new MachineInfo();
            Assert.True(oInfo.bloadMachineInfoFromDisk());
            Assert.Equal("new@x", oInfo.AccountEmail);
            // The account started with one machine, so 2 means the new computer was added.
            Assert.Equal(2, nMachines("new@x"));
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sData);
            Assert.NotNull(xDoc.SelectSingleNode("//Machine[@guid='" + oInfo.MachineGUID + "']"));
            Assert.Equal("http://127.0.0.1:" + nPort + "/", Settings.GetInstance()._OnlineSettings.ServerURL);
            Assert.Equal(5UL, Settings.GetInstance()._OnlineSettings.ColdStorageCapacity);
        }

        [Fact]
        public void WaitingBackupIsImportedIntoTheDataFolder()
        {
            string sSource = Path.Combine(sRoot, "src");
            Directory.CreateDirectory(Path.Combine(sSource, "Invisible"));
            File.WriteAllText(Path.Combine(sSource, "Invisible", "Filters.xml"), "<Filters/>");
            // The archive holds Invisible/Filters.xml and has the name given in the waiting
            // machine's archive attribute.
            new FastZip().CreateZip(Path.Combine(sRoot, "old.zip"), sSource, true, null);

            Assert.Equal(DalvoniaErrorCodes.NoError, eActivate("old@x", "DEV"));
            Assert.Equal("<Filters/>", File.ReadAllText(Path.Combine(sDir, "Invisible", "Filters.xml")));
            MachineInfo oInfo = new MachineInfo();
            Assert.True(oInfo.bloadMachineInfoFromDisk());
            // Activation takes over the waiting machine's GUID instead of adding a machine, so the
            // count stays 1.
            Assert.Equal("G-OLD", oInfo.MachineGUID);
            Assert.Equal(1, nMachines("old@x"));
        }

        [Fact]
        public void ArchiveEntryOutsideTheDataFolderFailsTheImport()
        {
            // The entry's name climbs out of the extraction folder, so the import must fail, write
            // nothing above the root and save no machine.
            using (ZipOutputStream oZip = new ZipOutputStream(File.Create(Path.Combine(sRoot, "old.zip"))))
            {
                oZip.PutNextEntry(new ZipEntry("../escaped.txt"));
                oZip.WriteByte(65);
            }
            Assert.Equal(DalvoniaErrorCodes.ImportProcCreateActivationFolders, eActivate("old@x", "DEV"));
            Assert.False(File.Exists(Path.Combine(sRoot, "escaped.txt")));
            Assert.False(bMachineSaved());
        }

        [Fact]
        public void WrongDeviceTokenIsRefused()
        {
            // A device token other than DEV is refused: no machine is saved and the account keeps
            // its one machine.
            Assert.Equal(DalvoniaErrorCodes.VerifyActivationFailed, eActivate("new@x", "NOT-DEV"));
            Assert.False(bMachineSaved());
            Assert.Equal(1, nMachines("new@x"));
        }

        [Fact]
        public void DeactivatedAccountAddsNoMachine()
        {
            // The deactivated account is refused and its machine count stays 0.
            Assert.Equal(DalvoniaErrorCodes.AccountIsDeactivated, eActivate("off@x", "DEV"));
            Assert.False(bMachineSaved());
            Assert.Equal(0, nMachines("off@x"));
        }

        [Fact]
        public void FullCapacityInServerModeWritesTheLockFile()
        {
            // ServerMode 1, and the account's single slot is taken: activation fails on capacity
            // and leaves the lock file at GetServerActivationLockPath.
            vWriteConfig("1");
            Assert.Equal(DalvoniaErrorCodes.LimitedDeviceCapacityReached, eActivate("full@x", "DEV"));
            Assert.True(File.Exists(Settings.GetInstance().GetServerActivationLockPath()));
            Assert.False(bMachineSaved());
            Assert.Equal(1, nMachines("full@x"));
        }

        [Fact]
        public void UnknownAccountIsRefusedAtGetServerURL()
        {
            // An email that is not in the accounts file fails before any server URL is stored, so
            // ServerURL stays empty.
            Assert.Equal(DalvoniaErrorCodes.WrongEmailOrPassword, eActivate("who@x", "DEV"));
            Assert.True(String.IsNullOrEmpty(Settings.GetInstance()._OnlineSettings.ServerURL));
        }

        [Fact]
        public void ServiceNotRunningIsAConnectionFailure()
        {
            oHost.Stop();
            Assert.Equal(DalvoniaErrorCodes.ServerConnectionFailed, eActivate("new@x", "DEV"));
        }

        [Fact]
        public void MissingDeviceTokenThrows()
        {
            Settings.SetDataPath(sDir);
            // With no device_token the call throws a plain Exception instead of returning an error
            // code; Assert.Throws matches it by exact type.
            Exception ex = Assert.Throws<Exception>(() => new InvisibleActivation().ActivateMachine(
                "<root><activate><account_token>new@x</account_token></activate></root>"));
            Assert.Equal("No device token specified for activation", ex.Message);
        }
    }
}
