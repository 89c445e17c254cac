using System;
using System.Collections.Generic;
using DalvoniaSharedLib;

namespace Dalvonia.Scheduler
{
    /// <summary>
    /// Registers the client's scheduled tasks with the task scheduler: the backup start and end
    /// tasks and the throttle start and end tasks. Each task's name comes from the internal
    /// settings (the product name in place of "Dalvonia" when branded), its time (minutes after
    /// midnight) and days (bit 0 Sunday ... bit 6 Saturday) from the configuration.
    /// </summary>
    public class WindowsTaskScheduler
    {
        public static WindowsTaskScheduler StartBackupInstance { get; } = new WindowsTaskScheduler();
        public static WindowsTaskScheduler EndBackupInstance { get; } = new WindowsTaskScheduler();
        public static WindowsTaskScheduler StartThrottleInstance { get; } = new WindowsTaskScheduler();
        public static WindowsTaskScheduler EndThrottleInstance { get; } = new WindowsTaskScheduler();

        private const int nAllDays = 127;

        /// <summary>
        /// Registers the backup start task (bStart) or the backup end task.
        /// </summary>
        public void vSetWindowsScheduler(bool bStart)
        {
            Configurations oConfig = Settings.GetInstance()._Configurations;
            vRegister(bStart ? "AppConfig:WindowsStartBackupSchedulerTaskName" : "AppConfig:WindowsEndBackupSchedulerTaskName",
                bStart ? oConfig.ScheduleStartTime : oConfig.ScheduleEndTime, oConfig.ScheduleDays, bStart ? "-backup" : "-endbackup");
        }

        /// <summary>
        /// Registers the throttle start task (bStart) or the throttle end task, every day.
        /// </summary>
        public void vSetWindowsThrottleScheduler(bool bStart)
        {
            Configurations oConfig = Settings.GetInstance()._Configurations;
            vRegister(bStart ? "AppConfig:WindowsStartThrottleSchedulerTaskName" : "AppConfig:WindowsEndThrottleSchedulerTaskName",
                bStart ? oConfig.ThrottleStartTime : oConfig.ThrottleEndTime, nAllDays, bStart ? "-startthrottle" : "-endthrottle");
        }

        public void vRemoveTask(string sTaskName)
        {
            TaskService.DeleteTask(sTaskName);
        }

        public static string sGetTaskName(string sKey)
        {
            Settings oSettings = Settings.GetInstance();
            string sName = oSettings.GetValue(sKey, Settings.SettingsType.INTERNAL).ToString();
            if (oSettings._brandingVars.IsBranded)
            {
                sName = sName.Replace("Dalvonia", oSettings._brandingVars.ProductName);
            }
            return sName;
        }

        private void vRegister(string sKey, int nMinutes, int nDays, string sArgument)
        {
            List<string> lstDays = new List<string>();
            for (int nDay = 0; nDay < 7; nDay++)
            {
                if ((nDays & (1 << nDay)) != 0)
                {
                    lstDays.Add(((DayOfWeek)nDay).ToString());
                }
            }
            string sCommand = "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" " + sArgument;
            TaskService.RegisterTask(sGetTaskName(sKey), String.Format("{0:00}:{1:00}", nMinutes / 60, nMinutes % 60),
                String.Join(",", lstDays.ToArray()), sCommand);
        }
    }
}
