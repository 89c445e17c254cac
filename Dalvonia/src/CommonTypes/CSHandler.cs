using System;
using System.Globalization;
using System.IO;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// Keeps CES staging's state on disk: the sequence that names each staged file (each read of
    /// FileSequeceONHD takes the next number, starting at 1) and the metadata file that records
    /// every staged file with its sequence, staged hash and source.
    /// </summary>
    public class CSHandler
    {
        private static readonly object oDiskLock = new object();

        /// <summary>
        /// The next sequence number; the one after it is saved before this returns, so a number is
        /// never handed out twice, even across runs.
        /// </summary>
        public long FileSequeceONHD
        {
            get
            {
                lock (oDiskLock)
                {
                    string sPath = Settings.GetInstance()._DalvoniaPaths.CESSequencePath;
                    long lNext = 1;
                    if (File.Exists(sPath))
                    {
                        long lStored;
                        if (long.TryParse(File.ReadAllText(sPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lStored) && lStored > 0)
                        {
                            lNext = lStored;
                        }
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(sPath));
                    File.WriteAllText(sPath, (lNext + 1).ToString(CultureInfo.InvariantCulture));
                    return lNext;
                }
            }
        }

        /// <summary>
        /// Records a staged file in the CES metadata file: its sequence, the hash of the staged
        /// (encrypted) file, its source path, the server's file ID when the file is a new version,
        /// the descriptor path, and the catalog values of oOnlineFile when the plug-in built them.
        /// </summary>
        public void vGenerateMetaDataForFile(string sMetaDataFilePath, string sEncryptedFileHash, long lDestSequence, string sOriginalFilePath, string sFileIDFromServer, BririRo.OnlineFile oOnlineFile)
        {
            lock (oDiskLock)
            {
                string sPath = Settings.GetInstance()._DalvoniaPaths.CESMetaDataPath;
                XmlDocument xDoc = new XmlDocument();
                if (File.Exists(sPath))
                {
                    xDoc.Load(sPath);
                }
                else
                {
                    xDoc.AppendChild(xDoc.CreateXmlDeclaration("1.0", "utf-8", null));
                    xDoc.AppendChild(xDoc.CreateElement("CESMetaData"));
                }
                XmlElement xeFile = xDoc.CreateElement("File");
                xeFile.SetAttribute("Sequence", lDestSequence.ToString(CultureInfo.InvariantCulture));
                xeFile.SetAttribute("EncryptedFileHash", sEncryptedFileHash ?? "");
                xeFile.SetAttribute("OriginalPath", sOriginalFilePath ?? "");
                xeFile.SetAttribute("MetaDataPath", sMetaDataFilePath ?? "");
                if (!String.IsNullOrEmpty(sFileIDFromServer))
                {
                    xeFile.SetAttribute("FileID", sFileIDFromServer);
                }
                if (oOnlineFile != null)
                {
                    xeFile.SetAttribute("FileHash", oOnlineFile.FileHash ?? "");
                    xeFile.SetAttribute("FileSize", oOnlineFile.FileSize.ToString(CultureInfo.InvariantCulture));
                    xeFile.SetAttribute("FileFlags", oOnlineFile.FileFlags.ToString(CultureInfo.InvariantCulture));
                    xeFile.SetAttribute("Destination", oOnlineFile.FileDestination ?? "");
                }
                xDoc.DocumentElement.AppendChild(xeFile);
                Settings.SaveXml(xDoc, sPath);
            }
        }
    }
}
