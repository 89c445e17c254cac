/*
 * Holds the client's settings and moves them to and from XML by reflection. vLoad and vSave pass
 * this object to vLoadProperties and vSaveProperties, and MachineInfo uses the same helpers for
 * its own properties. Saving writes one child element per public writable property: booleans as 1
 * or 0, everything else through ToString. Loading reads the first child with each property's name
 * and converts its text back to the property's type. A round trip keeps every value here except a
 * null string, which comes back as an empty one.
 */
using System;
using System.Reflection;
using System.Xml;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The client's configuration. Each property is stored as an element of its own name; booleans
    /// as "1" or "0".
    /// </summary>
    public class Configurations
    {
        public bool EnableBackupInterval { get; set; }
        public int BackupInterval { get; set; }
        public int FullScanInterval { get; set; }
        public int ScheduleStartTime { get; set; }
        public int ScheduleEndTime { get; set; }
        public int ScheduleDays { get; set; }
        public bool ThrottleEnabled { get; set; }
        public bool EnableTimedThrottling { get; set; }
        public int ThrottleStartTime { get; set; }
        public int ThrottleEndTime { get; set; }
        public int ThrottleSpeedBytes { get; set; }
        public bool EnableSSL { get; set; }
        public bool EnableLog { get; set; }
        public string BlockLevelExt { get; set; }
        public bool EnableAutoExclude { get; set; }
        public bool EnableStream { get; set; }
        public bool EnbaleHybridBackup { get; set; }
        public string HybridBackupFolder { get; set; }
        public string CacheFolder { get; set; }
        public string ForceCompressFiles { get; set; }
        public string NonCompArchives { get; set; }
        public string NonCompAudio { get; set; }
        public string NonCompDocuments { get; set; }
        public string NonCompImages { get; set; }
        public string NonCompVideo { get; set; }

        public void vLoad(XmlNode xnConfig)
        {
            vLoadProperties(this, xnConfig);
        }

        public void vSave(XmlElement xeConfig)
        {
            vSaveProperties(this, xeConfig);
        }

        /// <summary>
        /// Sets every writable property of oTarget whose element is present under xnConfig; the
        /// others keep their value.
        /// </summary>
        public static void vLoadProperties(object oTarget, XmlNode xnConfig)
        {
            // A null node leaves every property as it was, so a missing section loads as the
            // current values.
            if (xnConfig == null)
            {
                return;
            }
            foreach (PropertyInfo oProperty in oTarget.GetType().GetProperties())
            {
                XmlNode xnValue = xnConfig.SelectSingleNode(oProperty.Name);
                if (xnValue == null || !oProperty.CanWrite)
                {
                    continue;
                }
                if (oProperty.PropertyType == typeof(bool))
                {
                    // Only exactly "1" is true; "true", "0" or an empty element all give false.
                    oProperty.SetValue(oTarget, xnValue.InnerText == "1");
                }
                else if (oProperty.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts the name that ToString wrote, e.g. "IsMac", or a number.
                    // An unknown name throws ArgumentException.
                    oProperty.SetValue(oTarget, Enum.Parse(oProperty.PropertyType, xnValue.InnerText));
                }
                else
                {
                    // Int and string properties end up here. An int element holding "" or
                    // non-numeric text throws FormatException, and properties set earlier in the
                    // loop keep their new values.
                    oProperty.SetValue(oTarget, Convert.ChangeType(xnValue.InnerText, oProperty.PropertyType));
                }
            }
        }

        public static void vSaveProperties(object oSource, XmlElement xeConfig)
        {
            foreach (PropertyInfo oProperty in oSource.GetType().GetProperties())
            {
                if (!oProperty.CanWrite)
                {
                    continue;
                }
                // Elements are only appended, never replaced. Saving twice into one element leaves
                // duplicates, and loading then reads the first.
                XmlElement xeValue = xeConfig.OwnerDocument.CreateElement(oProperty.Name);
                object oValue = oProperty.GetValue(oSource);
                if (oValue is bool)
                {
                    xeValue.InnerText = (bool)oValue ? "1" : "0";
                }
                else
                {
                    // Null is saved as an empty element, which loads back as "" for a string
                    // property.
                    xeValue.InnerText = oValue == null ? "" : oValue.ToString();
                }
                xeConfig.AppendChild(xeValue);
            }
        }
    }
}
