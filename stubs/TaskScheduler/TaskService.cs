// Stand-in for the Windows Task Scheduler service, which this machine does not have. It keeps each
// registered task as an XML file (name, start time, days, command) in TasksFolder, by default the
// ScheduledTasks folder under the client's data folder; a test may point it elsewhere.
using System.IO;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia.Scheduler
{
    public static class TaskService
    {
        private static string sTasksFolder;

        public static string TasksFolder
        {
            get { return sTasksFolder ?? Path.Combine(Settings.GetInstance().sDataFolder, "ScheduledTasks"); }
            set { sTasksFolder = value; }
        }

        public static string sTaskPath(string sName)
        {
            return Path.Combine(TasksFolder, sName + ".xml");
        }

        public static void RegisterTask(string sName, string sStartTime, string sDays, string sCommand)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xeTask = xDoc.CreateElement("Task");
            xDoc.AppendChild(xeTask);
            xeTask.AppendChild(xDoc.CreateElement("Name")).InnerText = sName;
            xeTask.AppendChild(xDoc.CreateElement("StartTime")).InnerText = sStartTime;
            xeTask.AppendChild(xDoc.CreateElement("Days")).InnerText = sDays;
            xeTask.AppendChild(xDoc.CreateElement("Command")).InnerText = sCommand;
            Directory.CreateDirectory(TasksFolder);
            xDoc.Save(sTaskPath(sName));
        }

        public static void DeleteTask(string sName)
        {
            if (File.Exists(sTaskPath(sName)))
            {
                File.Delete(sTaskPath(sName));
            }
        }
    }
}
