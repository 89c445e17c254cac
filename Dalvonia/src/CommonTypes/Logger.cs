/*
 * Formats log lines by status and type, as errors or as exceptions, and appends each line with a
 * millisecond timestamp to one file under the data folder's Logs folder. Every public method goes
 * through vWrite. vWrite does nothing unless _settings.LoggingEnabled is set, lets only one write
 * run at a time through a lock, and swallows any failure, so a call to the logger never throws to
 * its caller.
 */
using System;
using System.IO;
using DalvoniaSharedLib;
using GenieLog;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// Writes log lines to a file under the data folder's Logs folder while logging is enabled.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// A new LoggerSettings leaves LoggingEnabled false, so nothing is written until a caller
        /// turns it on.
        /// </summary>
        public LoggerSettings _settings = new LoggerSettings();
        /// <summary>
        /// The path is rebuilt on every write, so a new name applies from the next line on.
        /// </summary>
        public string sLogFileName = "MainLog.txt";
        private readonly object oWriteLock = new object();

        public void LogToFile(string sMessage, LogActionStatus status, LogActionType type)
        {
            // Gives lines such as "Fail\tIO\tmessage", the enum names and the message joined by
            // tabs.
            vWrite(String.Format("{0}\t{1}\t{2}", status, type, sMessage));
        }

        public void LogToFile(string sMessage)
        {
            vWrite(sMessage);
        }

        public void LogError(string sMessage)
        {
            vWrite("ERROR\t" + sMessage);
        }

        public void LogException(string sMessage, Exception ex)
        {
            vWrite("EXCEPTION\t" + sMessage + " ::: " + (ex == null ? "" : ex.ToString()));
        }

        public string sGetLogFilePath()
        {
            // The data folder is read on each call, so a changed folder applies to the next line.
            return Path.Combine(Path.Combine(Settings.GetInstance().sDataFolder, "Logs"), sLogFileName);
        }

        private void vWrite(string sLine)
        {
            if (!_settings.LoggingEnabled)
            {
                return;
            }
            try
            {
                lock (oWriteLock)
                {
                    string sPath = sGetLogFilePath();
                    // Creates the Logs folder on the first write; an existing folder is left as it
                    // is.
                    Directory.CreateDirectory(Path.GetDirectoryName(sPath));
                    // Each line opens and closes the file, and the timestamp is local time.
                    File.AppendAllText(sPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + sLine + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
