// TEMPORARY, issue 5 worktree only: the lead deletes this file at merge. The pending list and the
// stream rules belong to issue 4 (DalvoniaBackupManager.cs with DataXMLHandler); these two
// methods only let -backup run in this worktree until that code is in.

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    public partial class DalvoniaBackupManager
    {
        /// <summary>
        /// TEMPORARY: the files the policy's selected paths and cold paths name (folders with all
        /// their files), without rules, filters or the data XML.
        /// </summary>
        private List<string> lstPendingFilePaths()
        {
            List<string> lstFiles = new List<string>();
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath);
            foreach (XmlNode xnPath in xDoc.SelectNodes("Policy/Paths/Path | Policy/ColdPaths/Path"))
            {
                string sPath = xnPath.InnerText.Trim();
                if (File.Exists(sPath) && !lstFiles.Contains(sPath))
                {
                    lstFiles.Add(sPath);
                }
                else if (Directory.Exists(sPath))
                {
                    foreach (string sFile in Directory.GetFiles(sPath, "*", SearchOption.AllDirectories))
                    {
                        if (!lstFiles.Contains(sFile))
                        {
                            lstFiles.Add(sFile);
                        }
                    }
                }
            }
            return lstFiles;
        }

        /// <summary>
        /// TEMPORARY: the rules file's StreamRules groups (Images, Music, Videos, RawImages) as
        /// streamable groups; none when the rules file is not there.
        /// </summary>
        private Dictionary<FilesExtensionsTypes, FilesExtensions> dicLoadStreamRules()
        {
            Dictionary<FilesExtensionsTypes, FilesExtensions> dicRules = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            string sRulesPath = Settings.GetInstance()._DalvoniaPaths.RulesXMLPath;
            if (!File.Exists(sRulesPath))
            {
                return dicRules;
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sRulesPath);
            XmlNode xnRules = xDoc.SelectSingleNode("Rulesxml/Root/StreamRules");
            if (xnRules == null)
            {
                return dicRules;
            }
            foreach (XmlNode xnGroup in xnRules.ChildNodes)
            {
                FilesExtensions oGroup = new FilesExtensions();
                oGroup.bIsStreamable = true;
                switch (xnGroup.Name.ToLower())
                {
                    case "images":
                        oGroup.enumExtensiontype = FilesExtensionsTypes.Photoes;
                        oGroup.bGenerateThumbnail = true;
                        break;
                    case "rawimages":
                        oGroup.enumExtensiontype = FilesExtensionsTypes.RAWImage;
                        oGroup.bGenerateThumbnail = true;
                        break;
                    case "music":
                        oGroup.enumExtensiontype = FilesExtensionsTypes.Music;
                        break;
                    case "videos":
                        oGroup.enumExtensiontype = FilesExtensionsTypes.Videos;
                        break;
                    default:
                        continue;
                }
                foreach (string sExtension in xnGroup.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    oGroup.vAddExtension(sExtension);
                }
                dicRules[oGroup.enumExtensiontype] = oGroup;
            }
            return dicRules;
        }
    }
}
