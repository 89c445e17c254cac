/*
 * Compares settings posted as XML with the last saved copy and, when they differ, applies them.
 * The new values go into the shared Settings configuration, scheduled Windows tasks for throttling
 * and backup are registered or removed, and the XML is saved as the next baseline. An
 * InvisibleSettings object is a snapshot of fifteen values: the constructor seeds it from the live
 * configuration, and ParseXML overrides only the elements present. ApplySettings drives the order:
 * load the saved copy, parse, compare, check the log flag, apply the configuration, update
 * schedules, save, reload logging if needed, then decide whether to run now. LogSettingsChanged
 * and ApplySchedules both read the live configuration that ApplyConfig overwrites, so their
 * positions matter.
 */
using System;
using System.IO;
using DalvoniaSharedLib;
using Dalvonia.CommonTypes;
using System.Xml;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleSettings :IEquatable<InvisibleSettings>
    {
        InvisibleSettings _instance;
        public bool EnableBackupInterval { get; set; }
        public bool EnableScheduleEndTime { get; set; }
        public bool EnableThrottling { get; set; }
        public bool EnableScheduledThrottling { get; set; }
        public bool EnableSSL { get; set; }
        public bool EnableLogs { get; set; }
        public int BackupInterval { get; set; }
        public int ScannerInterval { get; set; }
        public int BackupScheduleStartTime { get; set; }
        public int BackupScheduleEndTime { get; set; }
        public int BackupScheduleDays { get; set; }
        public int ThrottleScheduleStartTime { get; set; }
        public int ThrottleScheduleEndTime { get; set; }
        public int ThrottleSpeed { get; set; }

        public string BlockLevelExtensions { get; set; }

        /// <summary>
        /// Compares all fifteen values. BlockLevelExtensions uses case-sensitive string equality,
        /// so "JPG" and "jpg" count as a modification.
        /// </summary>
        public bool Equals(InvisibleSettings other)
        {
            if (other == null) return false;
            return (this.EnableBackupInterval.Equals(other.EnableBackupInterval) &&
                this.EnableScheduleEndTime.Equals(other.EnableScheduleEndTime) &&
                this.EnableThrottling.Equals(other.EnableThrottling) &&
                this.EnableScheduledThrottling.Equals(other.EnableScheduledThrottling) &&
                this.EnableSSL.Equals(other.EnableSSL) &&
                this.BackupInterval.Equals(other.BackupInterval) &&
                this.ScannerInterval.Equals(other.ScannerInterval) &&
                this.BackupScheduleStartTime.Equals(other.BackupScheduleStartTime) &&
                this.BackupScheduleEndTime.Equals(other.BackupScheduleEndTime) &&
                this.BackupScheduleDays.Equals(other.BackupScheduleDays) &&
                this.ThrottleScheduleStartTime.Equals(other.ThrottleScheduleStartTime) &&
                this.ThrottleScheduleEndTime.Equals(other.ThrottleScheduleEndTime) &&
                this.ThrottleSpeed.Equals(other.ThrottleSpeed) &&
                this.EnableLogs.Equals(other.EnableLogs) &&
                this.BlockLevelExtensions.Equals(other.BlockLevelExtensions));
        }

        /// <summary>
        /// Snapshots the live configuration, so a fresh instance matches the current settings.
        /// EnableScheduleEndTime is derived, not stored: -1 gives false, while 0 or any other value
        /// gives true.
        /// </summary>
        public InvisibleSettings()
        {
            EnableBackupInterval = Settings.GetInstance()._Configurations.EnableBackupInterval;
            EnableScheduleEndTime = (Settings.GetInstance()._Configurations.ScheduleEndTime != -1);
            EnableThrottling = Settings.GetInstance()._Configurations.ThrottleEnabled;
            EnableScheduledThrottling = Settings.GetInstance()._Configurations.EnableTimedThrottling;
            EnableSSL = Settings.GetInstance()._Configurations.EnableSSL;
            BackupInterval = Settings.GetInstance()._Configurations.BackupInterval;
            ScannerInterval = Settings.GetInstance()._Configurations.FullScanInterval;
            BackupScheduleStartTime = Settings.GetInstance()._Configurations.ScheduleStartTime;
            BackupScheduleEndTime = Settings.GetInstance()._Configurations.ScheduleEndTime;
            BackupScheduleDays = Settings.GetInstance()._Configurations.ScheduleDays;
            ThrottleScheduleStartTime = Settings.GetInstance()._Configurations.ThrottleStartTime;
            ThrottleScheduleEndTime = Settings.GetInstance()._Configurations.ThrottleEndTime;
            ThrottleSpeed = Settings.GetInstance()._Configurations.ThrottleSpeedBytes;
            EnableLogs = Settings.GetInstance()._Configurations.EnableLog;
            BlockLevelExtensions = Settings.GetInstance()._Configurations.BlockLevelExt;
        }

        /// <summary>
        /// Overwrites only the elements found under root/settings, so omitted elements keep the
        /// live values seeded by the constructor. Boolean elements are true only for the exact text
        /// "1". Integer elements go through Convert.ToInt32, which throws on empty or non-numeric
        /// text; that exception leaves ApplySettings before any setting has changed.
        /// </summary>
        InvisibleSettings ParseXML(string xml)
        {
            InvisibleSettings newSettings = new InvisibleSettings();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            XmlNode enableBackupIntervalNode = doc.SelectSingleNode("root/settings/enable_backup_interval");
            if (enableBackupIntervalNode != null)
            {
                newSettings.EnableBackupInterval = (enableBackupIntervalNode.InnerText == "1");
            }

            XmlNode backupIntervalNode = doc.SelectSingleNode("root/settings/backup_interval");
            if (backupIntervalNode != null)
            {
                newSettings.BackupInterval = Convert.ToInt32(backupIntervalNode.InnerText);
            }

            XmlNode scannerIntervalNode = doc.SelectSingleNode("root/settings/scanner_interval");
            if (scannerIntervalNode != null)
            {
                newSettings.ScannerInterval = Convert.ToInt32(scannerIntervalNode.InnerText);
            }

            XmlNode enableScheduleEndNoode = doc.SelectSingleNode("root/settings/enable_schedule_end");
            if (enableScheduleEndNoode != null)
            {
                // Kept on the snapshot for comparison only; ApplyConfig writes ScheduleEndTime
                // from schedule_end_time and does not read this flag.
                newSettings.EnableScheduleEndTime = (enableScheduleEndNoode.InnerText == "1");
            }

            XmlNode scheduleStartNode = doc.SelectSingleNode("root/settings/schedule_start_time");
            if (scheduleStartNode != null)
            {
                newSettings.BackupScheduleStartTime = Convert.ToInt32(scheduleStartNode.InnerText);
            }

            XmlNode scheduleEndNode = doc.SelectSingleNode("root/settings/schedule_end_time");
            if (scheduleEndNode != null)
            {
                newSettings.BackupScheduleEndTime = Convert.ToInt32(scheduleEndNode.InnerText);
            }

            XmlNode scheduleDaysNode = doc.SelectSingleNode("root/settings/schedule_days");
            if (scheduleDaysNode != null)
            {
                newSettings.BackupScheduleDays = Convert.ToInt32(scheduleDaysNode.InnerText);
            }

            XmlNode enableThrottlingNode = doc.SelectSingleNode("root/settings/enable_throttling");
            if (enableThrottlingNode != null)
            {
                newSettings.EnableThrottling = (enableThrottlingNode.InnerText == "1");
            }

            XmlNode throttleSpeedNode = doc.SelectSingleNode("root/settings/throttle_speed");
            if (throttleSpeedNode != null)
            {
                // Copied unchanged into ThrottleSpeedBytes by ApplyConfig.
                newSettings.ThrottleSpeed = Convert.ToInt32(throttleSpeedNode.InnerText);
            }

            XmlNode enabledScheduledThrottlingNode = doc.SelectSingleNode("root/settings/enable_throttling_schedule");
            if (enabledScheduledThrottlingNode != null)
            {
                newSettings.EnableScheduledThrottling = (enabledScheduledThrottlingNode.InnerText == "1");
            }

            XmlNode throttleStartNode = doc.SelectSingleNode("root/settings/throttle_start_time");
            if (throttleStartNode != null)
            {
                newSettings.ThrottleScheduleStartTime = Convert.ToInt32(throttleStartNode.InnerText);
            }

            XmlNode throttleEndNode = doc.SelectSingleNode("root/settings/throttle_end_time");
            if (throttleEndNode != null)
            {
                newSettings.ThrottleScheduleEndTime = Convert.ToInt32(throttleEndNode.InnerText);
            }

            XmlNode enableSslNode = doc.SelectSingleNode("root/settings/enable_ssl");
            if (enableSslNode != null)
            {
                newSettings.EnableSSL = (enableSslNode.InnerText == "1");
            }
            XmlNode blocklevelextensionsNode = doc.SelectSingleNode("root/settings/blocklevel_extensions");
            if (blocklevelextensionsNode != null)
            {
                // Taken as raw text, with no trimming or validation.
                newSettings.BlockLevelExtensions = blocklevelextensionsNode.InnerText;
            }
            XmlNode enableLogsNode = doc.SelectSingleNode("root/settings/enable_logs");
            if (enableLogsNode != null)
            {
                newSettings.EnableLogs = (enableLogsNode.InnerText == "1");
            }

            return newSettings;
        }

        /// <summary>
        /// A missing snapshot on either side, such as when no file has been saved yet, counts as
        /// modified, so first-time settings get applied. Equality is symmetric, so argument order
        /// does not change the result.
        /// </summary>
        PolicyErrors CompareSettings(InvisibleSettings newSettings, InvisibleSettings oldSettings)
        {
            if (oldSettings == null || newSettings == null)
                return PolicyErrors.SettingsModified;

            if (!newSettings.Equals(oldSettings))
            {
                return PolicyErrors.SettingsModified;
            }
            else
                return PolicyErrors.None;
        }

        /// <summary>
        /// Returns null when no settings file exists. The saved XML goes through ParseXML, so
        /// elements missing from the file take live configuration values, and a file that fails to
        /// load or parse throws out to the caller.
        /// </summary>
        InvisibleSettings LoadSavedInvisibleSettings()
        {
            if (!File.Exists(Settings.GetInstance()._DalvoniaPaths.InvisibleClientSettingsPath))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(Settings.GetInstance()._DalvoniaPaths.InvisibleClientSettingsPath);

            if (!String.IsNullOrEmpty(doc.OuterXml))
            {
                return ParseXML(doc.OuterXml);
            }
            return null;

        }

        /// <summary>
        /// Reparses the XML before writing, so text that is not well-formed is not saved. Any
        /// failure returns false instead of throwing.
        /// </summary>
        bool SaveSettings(string settingsXml)
        {
            // Save setting for next runs
            try
            {
                
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(settingsXml);
                Settings.SaveXml(doc, Settings.GetInstance()._DalvoniaPaths.InvisibleClientSettingsPath);
                return true;
            }
            catch (Exception ex) { }
            return false;
        }

        /// <summary>
        /// Copies the snapshot into the shared configuration and persists it with SaveConfig;
        /// EnableScheduleEndTime is not copied, and the end time alone carries that state.
        /// </summary>
        void ApplyConfig(InvisibleSettings settingsObj)
        {
            Settings.GetInstance()._Configurations.EnableBackupInterval = settingsObj.EnableBackupInterval;
            Settings.GetInstance()._Configurations.ScheduleEndTime = settingsObj.BackupScheduleEndTime;
            Settings.GetInstance()._Configurations.ThrottleEnabled = settingsObj.EnableThrottling;
            Settings.GetInstance()._Configurations.EnableTimedThrottling = settingsObj.EnableScheduledThrottling;
            Settings.GetInstance()._Configurations.EnableSSL = settingsObj.EnableSSL;
            Settings.GetInstance()._Configurations.EnableLog = settingsObj.EnableLogs;
            Settings.GetInstance()._Configurations.BackupInterval = settingsObj.BackupInterval;
            Settings.GetInstance()._Configurations.FullScanInterval = settingsObj.ScannerInterval;
            Settings.GetInstance()._Configurations.ScheduleStartTime = settingsObj.BackupScheduleStartTime;
            Settings.GetInstance()._Configurations.ScheduleEndTime = settingsObj.BackupScheduleEndTime;
            Settings.GetInstance()._Configurations.ScheduleDays = settingsObj.BackupScheduleDays;
            Settings.GetInstance()._Configurations.ThrottleStartTime = settingsObj.ThrottleScheduleStartTime;
            Settings.GetInstance()._Configurations.ThrottleEndTime = settingsObj.ThrottleScheduleEndTime;
            Settings.GetInstance()._Configurations.ThrottleSpeedBytes = settingsObj.ThrottleSpeed;
            Settings.GetInstance()._Configurations.BlockLevelExt = settingsObj.BlockLevelExtensions;
            Settings.GetInstance().SaveConfig();
        }

        /// <summary>
        /// Checks whether the given logging flag differs from the current configuration
        /// </summary>
        /// <param name="enableLog"></param>
        /// <returns></returns>
        bool LogSettingsChanged(bool enableLog)
        {
            // Any exception while reading the configuration is reported as no change.
            try
            {
                return Settings.GetInstance()._Configurations.EnableLog != enableLog;
            }
            catch (Exception ex) { }

            return false;
        }

        /// <summary>
        /// Reads the live configuration, not settingsObj, so it must run after ApplyConfig.
        /// Throttle tasks are set only when throttling and timed throttling are both on; otherwise
        /// both throttle task names are removed. Backup tasks are removed in interval mode;
        /// otherwise the start task is set, and the end task is set only when ScheduleEndTime is 0
        /// or more. Any exception returns false.
        /// </summary>
        bool ApplySchedules(InvisibleSettings settingsObj)
        {
            try
            {

                Settings settingObjs = Settings.GetInstance();
                // Task names are looked up by key in the internal settings; only the removal calls
                // use them, because the set calls take just a flag.
                string _DalvoniaStartTask = settingObjs.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.INTERNAL).ToString();
                string _DalvoniaEndTask = settingObjs.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.INTERNAL).ToString();

                // In a branded build, task names use the product name in place of "Dalvonia", so
                // removals target the names actually registered.
                if (settingObjs._brandingVars.IsBranded)
                {
                    _DalvoniaStartTask = (_DalvoniaStartTask.Replace("Dalvonia", settingObjs._brandingVars.ProductName));
                    _DalvoniaEndTask = (_DalvoniaEndTask.Replace("Dalvonia", settingObjs._brandingVars.ProductName));
                }


                if (settingObjs._Configurations.ThrottleEnabled)
                {
                    if (settingObjs._Configurations.EnableTimedThrottling)
                    {
                        Dalvonia.Scheduler.WindowsTaskScheduler.StartThrottleInstance.vSetWindowsThrottleScheduler(true);
                        Dalvonia.Scheduler.WindowsTaskScheduler.EndThrottleInstance.vSetWindowsThrottleScheduler(false);
                    }
                    else
                    {
                        Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(_DalvoniaStartTask);
                        Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(_DalvoniaEndTask);
                    }
                }
                else
                {
                    Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(_DalvoniaStartTask);
                    Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(_DalvoniaEndTask);
                }

                string _DalvoniaStartBackup = settingObjs.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.INTERNAL).ToString();
                string _DalvoniaEndBackup = settingObjs.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.INTERNAL).ToString();

                if (settingObjs._brandingVars.IsBranded)
                {
                    _DalvoniaStartBackup = (_DalvoniaStartBackup.Replace("Dalvonia", settingObjs._brandingVars.ProductName));
                    _DalvoniaEndBackup = (_DalvoniaEndBackup.Replace("Dalvonia", settingObjs._brandingVars.ProductName));
                }


                if (settingObjs._Configurations.EnableBackupInterval)     // run in interval mode only
                {
                    Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(_DalvoniaStartBackup);
                    Dalvonia.Scheduler.WindowsTaskScheduler.EndBackupInstance.vRemoveTask(_DalvoniaEndBackup);
                }
                else
                {
                    // A negative end time, such as the -1 that marks no end time, removes the end
                    // task; e.g. 0 still sets it.
                    if (settingObjs._Configurations.ScheduleEndTime >= 0)
                    {
                        Dalvonia.Scheduler.WindowsTaskScheduler.EndBackupInstance.vSetWindowsScheduler(false);
                    }
                    else
                    {
                        Dalvonia.Scheduler.WindowsTaskScheduler.EndBackupInstance.vRemoveTask(_DalvoniaEndBackup);
                    }
                    Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vSetWindowsScheduler(true);
                }

                return true;
            }
            catch (Exception ex) { }
            return false;
        }

        /// <summary>
        /// When the new XML matches the saved copy, returns true with no changes and both out flags
        /// false. Otherwise needRestart is set, and the result is true if either the schedule
        /// update or the save succeeded; e.g. failed schedules with a successful save still return
        /// true. Parse errors in the saved file or the new XML throw before any setting changes.
        /// </summary>
        public bool ApplySettings(string settingsXml, out bool needRestart, out bool shouldRunNow)
        {
            needRestart = false;
            shouldRunNow = false;
            
            InvisibleSettings oldSettings = LoadSavedInvisibleSettings();
            InvisibleSettings newSettings = ParseXML(settingsXml);

            PolicyErrors settingsDelta = CompareSettings(oldSettings, newSettings);
            if (settingsDelta.Equals(PolicyErrors.None))
                return true;
            else
                needRestart = true;

            // Must be read before ApplyConfig overwrites EnableLog; afterwards the comparison
            // would always find no change.
            bool logSettingsChanged = LogSettingsChanged(newSettings.EnableLogs);

            ApplyConfig(newSettings);

            bool result = ApplySchedules(newSettings);

            // Saving the raw XML makes it the baseline that the next call compares against.
            result |= SaveSettings(settingsXml); // save arg.settings to config

            // Runs after ApplyConfig, so vReloadLogSettings picks up the new EnableLog value.
            if (logSettingsChanged)
                vReloadLogSettings();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(settingsXml);
                // A missing forcerunbackup element means run now. When the element is present,
                // only the exact, case-sensitive text "true" does, e.g. "True" or "1" gives false.
                XmlNode forceRunNode = doc.SelectSingleNode("root/settings/forcerunbackup");
                if (forceRunNode == null)
                {
                    shouldRunNow = true;
                }
                else
                {
                    shouldRunNow = String.Compare(forceRunNode.InnerText, "true") == 0;
                }
            }
            catch (Exception ex) { }

            return result;
        }

        /// <summary>
        /// Pushes the live EnableLog value into the logger and reloads the global log settings for
        /// MainLog.txt; any exception is ignored.
        /// </summary>
        public void vReloadLogSettings()
        {
            try
            {
                CoreStaticMembers.ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;
                CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
            }
            catch { }
        }
    }
}
