// Stand-in for the online service's catalog listing (see ServiceHost.cs): ListFiles and
// ListVersions, answered from the File elements under each Machine of the data file:
// <File path="/home/me/a.txt" id="1" flags="0" cold="0"><Version number="1" size="10"
// compressedSize="8" mdate="FILETIME" bdate="FILETIME" att="32"/></File>
using System;
using System.Collections.Generic;
using System.Xml;
using DalvoniaSharedLib;

namespace DalvoniaServer
{
    public static class CatalogActions
    {
        public static void vRegister(Dictionary<string, ActionHandler> dicActions)
        {
            dicActions["ListFiles"] = ListFiles;
            dicActions["ListVersions"] = ListVersions;
        }

        /// <summary>
        /// The machine the request's account and GUID name, or null with the error set.
        /// </summary>
        public static XmlElement xeRequestMachine(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage, out DalvoniaErrorCodes eCode)
        {
            XmlElement xeAccount = AccountActions.xeAccount(oHost, xeSettings);
            XmlElement xeMachine = xeAccount == null ? null : oHost.xeFindMachine(xeAccount, ServiceHost.sSetting(xeSettings, "GUID"));
            eCode = xeAccount == null ? DalvoniaErrorCodes.WrongEmailOrPassword
                : (xeMachine == null ? DalvoniaErrorCodes.InvalidMachineGUID : DalvoniaErrorCodes.ERR_SUCCESS);
            if (eCode != DalvoniaErrorCodes.ERR_SUCCESS)
            {
                xeMessage.InnerText = xeAccount == null ? "Unknown account or wrong password" : "Unknown machine";
            }
            return xeMachine;
        }

        /// <summary>
        /// The newest version first.
        /// </summary>
        public static List<XmlElement> lstVersions(XmlElement xeFile)
        {
            List<XmlElement> lstResult = new List<XmlElement>();
            foreach (XmlElement xeVersion in xeFile.SelectNodes("Version"))
            {
                lstResult.Add(xeVersion);
            }
            lstResult.Sort(delegate (XmlElement a, XmlElement b)
            {
                return Convert.ToInt64(b.GetAttribute("number")).CompareTo(Convert.ToInt64(a.GetAttribute("number")));
            });
            return lstResult;
        }

        /// <summary>
        /// The entries directly under Path, from the cold-storage part when ColdStorage is "1":
        /// its files (newest version's size and date) and its subfolders (path ending in "/").
        /// </summary>
        static DalvoniaErrorCodes ListFiles(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage)
        {
            DalvoniaErrorCodes eCode;
            XmlElement xeMachine = xeRequestMachine(oHost, xeSettings, xeMessage, out eCode);
            if (xeMachine == null)
            {
                return eCode;
            }
            string sFolder = ServiceHost.sSetting(xeSettings, "Path").TrimEnd('/') + "/";
            string sCold = ServiceHost.sSetting(xeSettings, "ColdStorage") == "1" ? "1" : "0";
            XmlElement xeFiles = xeMessage.OwnerDocument.CreateElement("Files");
            List<string> lstFolders = new List<string>();
            foreach (XmlElement xeFile in xeMachine.SelectNodes("File"))
            {
                string sPath = xeFile.GetAttribute("path");
                if ((xeFile.GetAttribute("cold") == "1" ? "1" : "0") != sCold || !sPath.StartsWith(sFolder, StringComparison.Ordinal))
                {
                    continue;
                }
                int nSlash = sPath.IndexOf('/', sFolder.Length);
                XmlElement xeEntry = xeMessage.OwnerDocument.CreateElement("File");
                if (nSlash >= 0)
                {
                    string sSubFolder = sPath.Substring(0, nSlash + 1);
                    if (lstFolders.Contains(sSubFolder))
                    {
                        continue;
                    }
                    lstFolders.Add(sSubFolder);
                    vSetEntry(xeEntry, sSubFolder, "0", "0", "0");
                }
                else
                {
                    XmlElement xeNewest = lstVersions(xeFile)[0];
                    vSetEntry(xeEntry, sPath, xeNewest.GetAttribute("size"), xeFile.GetAttribute("flags"), xeNewest.GetAttribute("mdate"));
                }
                xeFiles.AppendChild(xeEntry);
            }
            if (!xeFiles.HasChildNodes)
            {
                xeMessage.InnerText = "Path not found";
                return DalvoniaErrorCodes.PathNotFound;
            }
            xeMessage.AppendChild(xeFiles);
            return DalvoniaErrorCodes.ERR_SUCCESS;
        }

        static void vSetEntry(XmlElement xeEntry, string sPath, string sSize, string sFlags, string sModDate)
        {
            xeEntry.SetAttribute("Path", sPath);
            xeEntry.SetAttribute("O_Size", sSize);
            xeEntry.SetAttribute("Flag", sFlags == "" ? "0" : sFlags);
            xeEntry.SetAttribute("M_date", sModDate == "" ? "0" : sModDate);
        }

        /// <summary>
        /// The versions of the file at Path, newest first.
        /// </summary>
        static DalvoniaErrorCodes ListVersions(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage)
        {
            DalvoniaErrorCodes eCode;
            XmlElement xeMachine = xeRequestMachine(oHost, xeSettings, xeMessage, out eCode);
            if (xeMachine == null)
            {
                return eCode;
            }
            string sPath = ServiceHost.sSetting(xeSettings, "Path");
            foreach (XmlElement xeFile in xeMachine.SelectNodes("File"))
            {
                if (xeFile.GetAttribute("path") != sPath)
                {
                    continue;
                }
                XmlElement xeVersions = xeMessage.OwnerDocument.CreateElement("Versions");
                foreach (XmlElement xeVersion in lstVersions(xeFile))
                {
                    XmlElement xeEntry = xeMessage.OwnerDocument.CreateElement("Version");
                    xeEntry.SetAttribute("Number", xeVersion.GetAttribute("number"));
                    xeEntry.SetAttribute("O_Size", xeVersion.GetAttribute("size"));
                    xeEntry.SetAttribute("M_date", xeVersion.GetAttribute("mdate"));
                    xeVersions.AppendChild(xeEntry);
                }
                xeMessage.AppendChild(xeVersions);
                return DalvoniaErrorCodes.ERR_SUCCESS;
            }
            xeMessage.InnerText = "Path not found";
            return DalvoniaErrorCodes.PathNotFound;
        }
    }
}
