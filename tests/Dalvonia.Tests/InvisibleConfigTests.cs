/*
 * Tests that run settings, filters and data requests through TestRun.nRunRequest against a new
 * data folder, then check the saved state: the Settings configuration, the task files that
 * TaskService keeps for scheduled tasks, and the Filters.xml, Data.xml and Policy.xml written to
 * that folder. Most tests send a request a second time, either unchanged or edited, and check that
 * the needRestart, shouldRunNow and forceRunNow flags in the output report a change only against
 * what was saved. The xUnit "Settings" collection runs these tests one after another, because
 * Settings.SetDataPath changes the data folder of the shared Settings instance.
 */
using System.IO;
using System.Xml;
using Dalvonia.InvisibleConfig;
using Dalvonia.Scheduler;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    [Collection("Settings")]
    public class InvisibleConfigTests
    {
        /// <summary>
        /// Base settings request: interval mode off (0), schedule from 120 to 300, throttling and
        /// its schedule on, SSL given as the text "true", and no forced run, so the first run
        /// reports shouldRunNow=False.
        /// </summary>
        const string sScheduleXml = "<root><settings><enable_backup_interval>0</enable_backup_interval><schedule_start_time>120</schedule_start_time>" +
            "<schedule_end_time>300</schedule_end_time><enable_throttling>1</enable_throttling><enable_throttling_schedule>1</enable_throttling_schedule>" +
            "<enable_ssl>true</enable_ssl><forcerunbackup>false</forcerunbackup></settings></root>";

        /// <summary>
        /// Whether a scheduled task exists, judged by its task file: the task name is looked up
        /// under the given configuration key and then turned into a file path by TaskService.
        /// </summary>
        static bool bTask(string sKey)
        {
            return File.Exists(TaskService.sTaskPath(WindowsTaskScheduler.sGetTaskName(sKey)));
        }

        [Fact]
        public void SettingsAreSavedScheduledAndASecondIdenticalRunChangesNothing()
        {
            string sDir = TestRun.sNewFolder();
            string sOut;
            // The folder is new and has nothing saved yet, so the first run must report
            // needRestart=True.
            Assert.Equal(0, TestRun.nRunRequest(sDir, "settings", sScheduleXml, out sOut));
            Assert.Contains("result=True needRestart=True shouldRunNow=False", sOut);
            // Points the shared Settings at the folder the run wrote to, so the configuration read
            // below is the saved one.
            Settings.SetDataPath(sDir);
            Configurations oConfig = Settings.GetInstance()._Configurations;
            Assert.Equal(120, oConfig.ScheduleStartTime);
            Assert.False(oConfig.EnableSSL);   // only the text "1" turns a boolean on
            Assert.Equal(24, oConfig.FullScanInterval);   // a missing node keeps the live value
            // With interval mode 0, an end time of 300 and the throttle schedule on, the start,
            // end and throttle-start tasks all exist.
            Assert.True(bTask("AppConfig:WindowsStartBackupSchedulerTaskName"));
            Assert.True(bTask("AppConfig:WindowsEndBackupSchedulerTaskName"));
            Assert.True(bTask("AppConfig:WindowsStartThrottleSchedulerTaskName"));

            string sConfigPath = Settings.GetInstance()._DalvoniaPaths.ConfigPath;
            // The write time taken here is compared after an identical second run, which must not
            // rewrite Config.xml.
            System.DateTime dtSaved = File.GetLastWriteTimeUtc(sConfigPath);
            Assert.Equal(0, TestRun.nRunRequest(sDir, "settings", sScheduleXml, out sOut));
            Assert.Contains("result=True needRestart=False shouldRunNow=False", sOut);
            Assert.Equal(dtSaved, File.GetLastWriteTimeUtc(sConfigPath));
        }

        [Fact]
        public void ScheduleTasksFollowTheModeEndTimeAndThrottleSettings()
        {
            string sDir = TestRun.sNewFolder();
            string sOut;
            TestRun.nRunRequest(sDir, "settings", sScheduleXml, out sOut);
            // An end time of -1 drops the end task and a throttle schedule of 0 drops the
            // throttle-start task, while the start task stays.
            TestRun.nRunRequest(sDir, "settings", sScheduleXml.Replace("<schedule_end_time>300", "<schedule_end_time>-1")
                .Replace("<enable_throttling_schedule>1", "<enable_throttling_schedule>0"), out sOut);
            Assert.True(bTask("AppConfig:WindowsStartBackupSchedulerTaskName"));
            Assert.False(bTask("AppConfig:WindowsEndBackupSchedulerTaskName"));
            Assert.False(bTask("AppConfig:WindowsStartThrottleSchedulerTaskName"));

            // Each edit starts from the base XML, so the end time is 300 again; interval mode 1
            // still removes both backup tasks, and throttling 0 leaves no throttle-end task.
            TestRun.nRunRequest(sDir, "settings", sScheduleXml.Replace("<enable_backup_interval>0", "<enable_backup_interval>1")
                .Replace("<enable_throttling>1", "<enable_throttling>0"), out sOut);
            Assert.False(bTask("AppConfig:WindowsStartBackupSchedulerTaskName"));
            Assert.False(bTask("AppConfig:WindowsEndBackupSchedulerTaskName"));
            Assert.False(bTask("AppConfig:WindowsEndThrottleSchedulerTaskName"));
        }

        [Fact]
        public void FiltersOfOnePathAreCondensedAndCountedAgainstTheSavedOnes()
        {
            string sDir = TestRun.sNewFolder();
            string sOut;
            // Two filters on /d/a and two regex filters on /d/b; the forcerunbackup element inside
            // filters drives shouldRunNow=True.
            string sXml = "<root><filters><filter path='/d/a' mask='*.tmp;' date='500' size='10'/><filter path='/d/a' mask='*.bak' date='300' size='20'/>" +
                "<filter path='/d/b' mask='x.*' regex='1'/><filter path='/d/b' mask='y.*' regex='1'/><forcerunbackup>true</forcerunbackup></filters></root>";
            Assert.Equal(0, TestRun.nRunRequest(sDir, "filters", sXml, out sOut));
            Assert.Contains("needRestart=True shouldRunNow=True", sOut);
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(Path.Combine(sDir, "Filters.xml"));
            XmlElement xeA = (XmlElement)xDoc.SelectSingleNode("Filters/Filter[@Path='/d/a']");
            // Masks on the same path are joined. The trailing ";" of "*.tmp;" is not doubled, and
            // date and size come out as 300 and 20, not 500 and 10.
            Assert.Equal("*.tmp;*.bak", xeA.GetAttribute("Mask"));
            Assert.Equal("300", xeA.GetAttribute("Date"));
            Assert.Equal("20", xeA.GetAttribute("Size"));
            // Regex masks are joined with "|" instead of ";".
            Assert.Equal("x.*|y.*", ((XmlElement)xDoc.SelectSingleNode("Filters/Filter[@Path='/d/b']")).GetAttribute("Mask"));

            // The same two-path request a second time matches the saved filters, so no restart is
            // needed.
            Assert.Equal(0, TestRun.nRunRequest(sDir, "filters", sXml, out sOut));
            Assert.Contains("needRestart=False", sOut);
            // This single filter holds the condensed values for /d/a, but it is one filter against
            // the saved two, so a restart is reported.
            string sFewer = "<root><filters><filter path='/d/a' mask='*.tmp;*.bak' date='300' size='20'/></filters></root>";
            Assert.Equal(0, TestRun.nRunRequest(sDir, "filters", sFewer, out sOut));
            Assert.Contains("needRestart=True", sOut);

            // A filter with an empty path fails the run with exit code 1.
            Assert.Equal(1, TestRun.nRunRequest(sDir, "filters", "<root><filters><filter path='' mask='*.x'/></filters></root>", out sOut));
            Assert.Contains("No path specified for filter", sOut);
        }

        [Fact]
        public void DataSelectionWritesTheDataXmlAndPolicyAndDropsColdPathsThatAreInstant()
        {
            string sDir = TestRun.sNewFolder();
            string sOut;
            // Smart selection 4 plus four paths: a folder, a file, the same folder in upper case
            // marked cold, and a separate cold folder.
            string sXml = "<root><data><smartselection>4</smartselection><paths><item path='/d/One' folder='1'/><item path='/d/two.txt'/>" +
                "<item path='/D/ONE' folder='1' cold='1'/><item path='/d/cold' folder='1' cold='1'/></paths></data></root>";
            Assert.Equal(0, TestRun.nRunRequest(sDir, "data", sXml, out sOut));
            Assert.Contains("result=True forceRunNow=True", sOut);
            XmlDocument xData = new XmlDocument();
            xData.Load(Path.Combine(sDir, "Data.xml"));
            // Smart selection 4 shows up as an Item under a Documents path with this document
            // mask, and as Documents=1 in Policy.xml below.
            Assert.Equal("doc;docx;xls;xlsx;ppt;pptx;odt;ods;odp;rtf;txt;pdf", ((XmlElement)xData.SelectSingleNode("Data/Item[contains(@path,'Documents')]")).GetAttribute("mask"));
            // A folder item gets type 0 and a file item (no folder attribute) gets type 1.
            Assert.Equal("0", ((XmlElement)xData.SelectSingleNode("Data/Item[@path='/d/One']")).GetAttribute("type"));
            Assert.Equal("1", ((XmlElement)xData.SelectSingleNode("Data/Item[@path='/d/two.txt']")).GetAttribute("type"));
            // One smart-selection item plus four paths gives only four Items, so one path entry
            // does not get an Item of its own.
            Assert.Equal(4, xData.SelectNodes("Data/Item").Count);
            XmlDocument xPolicy = new XmlDocument();
            xPolicy.Load(Path.Combine(sDir, "Policy.xml"));
            Assert.Equal("1", xPolicy.SelectSingleNode("Policy/Data/Documents").InnerText);
            // The folder path is written to Policy.xml with a trailing "/" added.
            Assert.Equal("/d/One/", xPolicy.SelectSingleNode("Policy/Paths/Path").InnerText);
            Assert.Equal(1, xPolicy.SelectNodes("Policy/ColdPaths/Path").Count);

            // An unchanged data request reports forceRunNow=False.
            Assert.Equal(0, TestRun.nRunRequest(sDir, "data", sXml, out sOut));
            Assert.Contains("result=True forceRunNow=False", sOut);
            // Setting forcerunbackup to True while turning smart selection off still reports
            // forceRunNow=False.
            Assert.Equal(0, TestRun.nRunRequest(sDir, "data", sXml.Replace("<smartselection>4", "<forcerunbackup>True</forcerunbackup><smartselection>0"), out sOut));
            Assert.Contains("result=True forceRunNow=False", sOut);
        }
    }
}
