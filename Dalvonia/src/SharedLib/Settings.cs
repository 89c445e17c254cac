using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The client's settings, one instance a process. Every file of the client lives under one data
    /// folder (default: the common application data folder + ExampleSoft/Dalvonia; SetDataPath
    /// changes it before first use). The local configuration is Config.xml there; the internal
    /// settings ship beside the program as InternalSettings.xml.
    /// </summary>
    public class Settings
    {
        public enum SettingsType
        {
            Local,
            INTERNAL
        }

        private static readonly object oInstanceLock = new object();
        private static Settings oInstance;
        private static string sDataPath;

        public static string sProgramFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public string sDataFolder { get; private set; }
        public DalvoniaPaths _DalvoniaPaths { get; private set; }
        public Configurations _Configurations { get; private set; }
        public OnlineSettings _OnlineSettings { get; private set; }
        public DalvoniaCESConfig _DalvoniaCESConfig { get; private set; }
        public BrandingVars _brandingVars { get; private set; }
        public List<string> lstRWAImagesExtensions = new List<string>();
        public string _SK { get; private set; }
        public long MaxFileSizeToCompress { get; private set; }

        private XmlDocument xDocInternal;

        /// <summary>
        /// Sets the data folder; the next GetInstance reads the settings found there.
        /// </summary>
        public static void SetDataPath(string sPath)
        {
            lock (oInstanceLock)
            {
                sDataPath = Path.GetFullPath(sPath);
                oInstance = null;
            }
        }

        public static Settings GetInstance()
        {
            lock (oInstanceLock)
            {
                if (oInstance == null)
                {
                    string sFolder = sDataPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.Combine("ExampleSoft", "Dalvonia"));
                    oInstance = new Settings(sFolder);
                }
                return oInstance;
            }
        }

        private Settings(string sFolder)
        {
            sDataFolder = sFolder;
            Directory.CreateDirectory(sDataFolder);
            _DalvoniaPaths = new DalvoniaPaths(sDataFolder);
            xDocInternal = new XmlDocument();
            xDocInternal.Load(Path.Combine(sProgramFolder, "InternalSettings.xml"));
            if (!File.Exists(_DalvoniaPaths.PolicyXMLPath))
            {
                File.Copy(Path.Combine(sProgramFolder, "Policy.xml"), _DalvoniaPaths.PolicyXMLPath);
            }

            XmlDocument xDocLocal = xDocLoadLocal();
            _Configurations = new Configurations();
            _Configurations.vLoad(xDocInternal.SelectSingleNode("Settings/Configuration"));
            _Configurations.vLoad(xDocLocal.SelectSingleNode("Settings/Configuration"));
            if (String.IsNullOrEmpty(_Configurations.CacheFolder))
            {
                _Configurations.CacheFolder = Path.Combine(sDataFolder, "Cache");
            }
            _OnlineSettings = new OnlineSettings();
            Configurations.vLoadProperties(_OnlineSettings, xDocLocal.SelectSingleNode("Settings/OnlineSettings"));
            _DalvoniaCESConfig = new DalvoniaCESConfig();
            Configurations.vLoadProperties(_DalvoniaCESConfig, xDocInternal.SelectSingleNode("Settings/CESConfig"));
            Configurations.vLoadProperties(_DalvoniaCESConfig, xDocLocal.SelectSingleNode("Settings/CESConfig"));
            _brandingVars = new BrandingVars
            {
                IsBranded = sGetAppConfig("AppConfig:IsBranded") == "1",
                ProductName = sGetAppConfig("AppConfig:ProductName")
            };
            MaxFileSizeToCompress = Convert.ToInt64(sGetAppConfig("AppConfig:MaxFileSizeToCompress"));
            _SK = Environment.MachineName;
            CoreStaticMembers.ologger._settings.LoggingEnabled = _Configurations.EnableLog;
        }

        private XmlDocument xDocLoadLocal()
        {
            XmlDocument xDoc = new XmlDocument();
            if (File.Exists(_DalvoniaPaths.ConfigPath))
            {
                xDoc.Load(_DalvoniaPaths.ConfigPath);
            }
            else
            {
                xDoc.AppendChild(xDoc.CreateElement("Settings"));
            }
            return xDoc;
        }

        /// <summary>
        /// Reads a key such as "AppConfig:EditionMode" from the local configuration or from the
        /// internal settings; null when it is not there.
        /// </summary>
        public object GetValue(string sKey, SettingsType type)
        {
            XmlDocument xDoc = (type == SettingsType.INTERNAL) ? xDocInternal : xDocLoadLocal();
            XmlNode xnValue = xDoc.SelectSingleNode("Settings/" + sKey.Replace(':', '/'));
            return xnValue == null ? null : xnValue.InnerText;
        }

        /// <summary>
        /// The local value of the key, else the internal one.
        /// </summary>
        public string sGetAppConfig(string sKey)
        {
            object oValue = GetValue(sKey, SettingsType.Local) ?? GetValue(sKey, SettingsType.INTERNAL);
            return oValue == null ? null : oValue.ToString();
        }

        /// <summary>
        /// The AppConfig value of the key as a member of the enum (by name, without regard to
        /// case); eDefault when it is missing or unknown.
        /// </summary>
        public T eGetAppConfigEnum<T>(string sKey, T eDefault) where T : struct
        {
            string sValue = sGetAppConfig(sKey);
            T eValue;
            return (!String.IsNullOrEmpty(sValue) && Enum.TryParse(sValue, true, out eValue)) ? eValue : eDefault;
        }

        /// <summary>
        /// Writes the configuration and the online settings to the local configuration, keeping
        /// its other sections.
        /// </summary>
        public void SaveConfig()
        {
            XmlDocument xDoc = xDocLoadLocal();
            foreach (string sSection in new string[] { "Configuration", "OnlineSettings" })
            {
                XmlNode xnOld = xDoc.DocumentElement.SelectSingleNode(sSection);
                if (xnOld != null)
                {
                    xDoc.DocumentElement.RemoveChild(xnOld);
                }
            }
            XmlElement xeConfig = xDoc.CreateElement("Configuration");
            _Configurations.vSave(xeConfig);
            xDoc.DocumentElement.AppendChild(xeConfig);
            XmlElement xeOnline = xDoc.CreateElement("OnlineSettings");
            Configurations.vSaveProperties(_OnlineSettings, xeOnline);
            xDoc.DocumentElement.AppendChild(xeOnline);
            SaveXml(xDoc, _DalvoniaPaths.ConfigPath);
        }

        public static void SaveXml(XmlDocument xDoc, string sPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sPath)));
            xDoc.Save(sPath);
        }

        /// <summary>
        /// Writes sContent AES-encrypted with a key derived from sKey, the random IV first.
        /// </summary>
        public static void SaveSecureFile(string sPath, string sKey, string sContent)
        {
            using (Aes oAes = Aes.Create())
            using (SHA256 oSha = SHA256.Create())
            {
                oAes.Key = oSha.ComputeHash(Encoding.UTF8.GetBytes(sKey));
                oAes.GenerateIV();
                byte[] arrPlain = Encoding.UTF8.GetBytes(sContent);
                byte[] arrCipher = oAes.CreateEncryptor().TransformFinalBlock(arrPlain, 0, arrPlain.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sPath)));
                using (FileStream oFile = File.Create(sPath))
                {
                    oFile.Write(oAes.IV, 0, oAes.IV.Length);
                    oFile.Write(arrCipher, 0, arrCipher.Length);
                }
            }
        }

        public string GetServerActivationLockPath()
        {
            return _DalvoniaPaths.ServerActivationLockPath;
        }

        public bool IsServerMode()
        {
            return sGetAppConfig("AppConfig:ServerMode") == "1";
        }

        public bool IsSystemBackup()
        {
            return sGetAppConfig("AppConfig:SystemBackup") == "1";
        }

        /// <summary>
        /// True when a file of this size gets thumbnails: it is at least AppConfig:ThumbnailMinFileSize
        /// bytes. Smaller pictures are simply zipped.
        /// </summary>
        public static bool NeedGenerateThumb(long lFileLength)
        {
            return lFileLength >= Convert.ToInt64(GetInstance().sGetAppConfig("AppConfig:ThumbnailMinFileSize"));
        }

        /// <summary>
        /// A file the data selection puts in cold storage goes there only when the account has cold
        /// storage capacity.
        /// </summary>
        public static bool ValidateColdStorageitem(bool bIsColdStorage)
        {
            return bIsColdStorage && GetInstance()._OnlineSettings.ColdStorageCapacity > 0;
        }

        public bool IsIntelli()
        {
            return _OnlineSettings.IsIntelligentArchive;
        }

        /// <summary>
        /// True when the configuration holds non-compression lists, which then give the stream
        /// rules in place of the rules file.
        /// </summary>
        public bool LoadNonCompressionExtensions()
        {
            foreach (string sList in new string[] { _Configurations.NonCompArchives, _Configurations.NonCompAudio,
                _Configurations.NonCompDocuments, _Configurations.NonCompImages, _Configurations.NonCompVideo })
            {
                if (!String.IsNullOrEmpty(sList))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
