/*
 * Loads and saves the activation identity through Configurations' reflection helpers, at the
 * MachineInfo.xml path from the Settings singleton's DalvoniaPaths.
 */
using System;
using System.IO;
using System.Xml;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The account and machine this client is activated as, kept in MachineInfo.xml in the data
    /// folder.
    /// </summary>
    public class MachineInfo
    {
        /// <summary>
        /// Saved by name ("None" or "IsMac") and read back with Enum.Parse.
        /// </summary>
        [Flags]
        public enum FlagsNumbers
        {
            None = 0,
            IsMac = 1
        }

        public string AccountEmail { get; set; }
        public string AccountPassWord { get; set; }
        public string MachineGUID { get; set; }
        public FlagsNumbers Flags { get; set; }

        public bool bloadMachineInfoFromDisk()
        {
            try
            {
                string sPath = Settings.GetInstance()._DalvoniaPaths.MachineInfoPath;
                if (!File.Exists(sPath))
                {
                    return false;
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sPath);
                Configurations.vLoadProperties(this, xDoc.DocumentElement);
                // A load counts as success only when both a GUID and an email are present.
                // Properties already read stay set even when false is returned.
                return !String.IsNullOrEmpty(MachineGUID) && !String.IsNullOrEmpty(AccountEmail);
            }
            catch (Exception)
            {
                // Malformed XML or an unconvertible value also gives false instead of throwing.
                return false;
            }
        }

        public void vSaveMachineInfoToDisk()
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.AppendChild(xDoc.CreateElement("MachineInfo"));
            Configurations.vSaveProperties(this, xDoc.DocumentElement);
            Settings.SaveXml(xDoc, Settings.GetInstance()._DalvoniaPaths.MachineInfoPath);
        }
    }
}
