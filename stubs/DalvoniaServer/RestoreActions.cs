// Stand-in for the online service's restore listing (see ServiceHost.cs): DownloadRange,
// DownloadMultipleColdRange and StartRestoreCold, answered from the machine's File elements (see
// CatalogActions.cs). Paths are matched by the hash the client sends, computed with the client's
// own functions. The Service element may carry pageSize (the most files a page holds) and
// failNext (how many listing requests are answered with an error before the next succeeds).
using System;
using System.Collections.Generic;
using System.Xml;
using DalvoniaSharedLib;

namespace DalvoniaServer
{
    public static class RestoreActions
    {
        /// <summary>
        /// The file hashes of each machine's last file batch: later pages of a batch send none.
        /// </summary>
        static readonly Dictionary<string, List<ulong>> dicFileBatches = new Dictionary<string, List<ulong>>();

        public static void vRegister(Dictionary<string, ActionHandler> dicActions)
        {
            dicActions["DownloadRange"] = DownloadRange;
            dicActions["DownloadMultipleColdRange"] = DownloadRange;
            dicActions["StartRestoreCold"] = StartRestoreCold;
        }

        static ulong nHash(string sPath, bool bIsMac)
        {
            string sClean = sPath.Replace('\\', '/').Replace(":", "");
            return bIsMac ? HashGenerator.sComputeHashForString(sClean, true) : Platform.ComputeHashEx(sClean);
        }

        /// <summary>
        /// Whether the path, or with bFolder one of the folders above it, hashes to a requested hash
        /// (a requested 0 with bFolder: the whole cold-storage part).
        /// </summary>
        static bool bRequested(string sPath, bool bFolder, List<ulong> lstHashes, bool bIsMac)
        {
            if (!bFolder)
            {
                return lstHashes.Contains(nHash(sPath, bIsMac));
            }
            if (lstHashes.Contains(0))
            {
                return true;
            }
            for (int nSlash = sPath.LastIndexOf('/'); nSlash > 0; nSlash = sPath.LastIndexOf('/', nSlash - 1))
            {
                if (lstHashes.Contains(nHash(sPath.Substring(0, nSlash), bIsMac)))
                {
                    return true;
                }
            }
            return false;
        }

        static DalvoniaErrorCodes DownloadRange(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage)
        {
            DalvoniaErrorCodes eCode;
            XmlElement xeMachine = CatalogActions.xeRequestMachine(oHost, xeSettings, xeMessage, out eCode);
            if (xeMachine == null)
            {
                return eCode;
            }
            XmlElement xeService = oHost.xDocData.DocumentElement;
            int nFailNext = xeService.HasAttribute("failNext") ? Convert.ToInt32(xeService.GetAttribute("failNext")) : 0;
            if (nFailNext > 0)
            {
                xeService.SetAttribute("failNext", (nFailNext - 1).ToString());
                oHost.vSave();
                xeMessage.InnerText = "Service busy, try again";
                return DalvoniaErrorCodes.GeneralError;
            }
            bool bCold = ServiceHost.sSetting(xeSettings, "Action") == "DownloadMultipleColdRange";
            bool bFolder = String.Equals(ServiceHost.sSetting(xeSettings, "IsFolder"), "true", StringComparison.OrdinalIgnoreCase);
            bool bIsMac = (Convert.ToInt32(xeMachine.GetAttribute("flags") == "" ? "0" : xeMachine.GetAttribute("flags")) & (int)MachineInfo.FlagsNumbers.IsMac) != 0;
            long nIndex = Convert.ToInt64(ServiceHost.sSetting(xeSettings, "Index"));
            long nMarker = Convert.ToInt64(ServiceHost.sSetting(xeSettings, "MarkerID"));
            long nPage = Convert.ToInt64(ServiceHost.sSetting(xeSettings, "Limit"));
            if (xeService.HasAttribute("pageSize"))
            {
                nPage = Math.Min(nPage, Convert.ToInt64(xeService.GetAttribute("pageSize")));
            }

            List<ulong> lstHashes = new List<ulong>();
            foreach (XmlNode xnHash in xeSettings.SelectNodes("Files/File"))
            {
                lstHashes.Add(Convert.ToUInt64(xnHash.InnerText));
            }
            string sBatchKey = xeMachine.GetAttribute("guid") + (bCold ? "/cold" : "");
            if (!bFolder && nIndex > 0 && lstHashes.Count == 0 && dicFileBatches.ContainsKey(sBatchKey))
            {
                lstHashes = dicFileBatches[sBatchKey];
            }
            else if (!bFolder)
            {
                dicFileBatches[sBatchKey] = lstHashes;
            }

            List<XmlElement> lstEntries = new List<XmlElement>();
            foreach (XmlElement xeFile in xeMachine.SelectNodes("File"))
            {
                if ((xeFile.GetAttribute("cold") == "1") != bCold || !bRequested(xeFile.GetAttribute("path"), bFolder, lstHashes, bIsMac))
                {
                    continue;
                }
                foreach (XmlElement xeVersion in CatalogActions.lstVersions(xeFile))
                {
                    lstEntries.Add(xeEntry(oHost, xeMessage.OwnerDocument, xeMachine, xeFile, xeVersion));
                }
            }
            lstEntries.Sort(delegate (XmlElement a, XmlElement b) { return String.CompareOrdinal(a.GetAttribute("Path"), b.GetAttribute("Path")); });

            if (bCold)
            {
                XmlElement xeJob = xeColdJob(xeMachine, ServiceHost.sSetting(xeSettings, "JobID"), true);
                vAddSkips(xeJob, ServiceHost.sSetting(xeSettings, "Skip"));
                ServiceHost.vAddValue(xeMessage, "JobID", xeJob.GetAttribute("id"));
                oHost.vSave();
            }
            long nOffset = nMarker > 0 ? nMarker : nIndex * nPage;
            XmlElement xeFiles = xeMessage.OwnerDocument.CreateElement("Files");
            for (long nEntry = nOffset; nEntry < lstEntries.Count && nEntry < nOffset + nPage; nEntry++)
            {
                xeFiles.AppendChild(lstEntries[(int)nEntry]);
            }
            ServiceHost.vAddValue(xeMessage, "MarkerID", nOffset + xeFiles.ChildNodes.Count);
            xeFiles.SetAttribute("IsThereMore", (nOffset + nPage < lstEntries.Count).ToString());
            xeMessage.AppendChild(xeFiles);
            return DalvoniaErrorCodes.ERR_SUCCESS;
        }

        static XmlElement xeEntry(ServiceHost oHost, XmlDocument xDoc, XmlElement xeMachine, XmlElement xeFile, XmlElement xeVersion)
        {
            XmlElement xeEntry = xDoc.CreateElement("File");
            string sID = xeFile.GetAttribute("id") + "-" + xeVersion.GetAttribute("number");
            xeEntry.SetAttribute("ID", sID);
            xeEntry.SetAttribute("Path", xeFile.GetAttribute("path"));
            xeEntry.SetAttribute("URL", oHost.BaseUrl + "download/" + xeMachine.GetAttribute("guid") + "/" + sID);
            xeEntry.SetAttribute("M_date", xeVersion.GetAttribute("mdate"));
            xeEntry.SetAttribute("B_date", xeVersion.GetAttribute("bdate"));
            xeEntry.SetAttribute("Flag", xeFile.GetAttribute("flags") == "" ? "0" : xeFile.GetAttribute("flags"));
            xeEntry.SetAttribute("Att", xeVersion.GetAttribute("att"));
            xeEntry.SetAttribute("C_Size", xeVersion.GetAttribute("compressedSize"));
            xeEntry.SetAttribute("O_Size", xeVersion.GetAttribute("size"));
            return xeEntry;
        }

        /// <summary>
        /// The machine's cold restore job with this ID; with bCreate a new one for "-1", "" or an
        /// unknown ID.
        /// </summary>
        static XmlElement xeColdJob(XmlElement xeMachine, string sJobID, bool bCreate)
        {
            foreach (XmlElement xeJob in xeMachine.SelectNodes("ColdJob"))
            {
                if (xeJob.GetAttribute("id") == sJobID)
                {
                    return xeJob;
                }
            }
            if (!bCreate)
            {
                return null;
            }
            XmlElement xeNew = xeMachine.OwnerDocument.CreateElement("ColdJob");
            xeNew.SetAttribute("id", (xeMachine.SelectNodes("ColdJob").Count + 1).ToString());
            xeNew.SetAttribute("state", "listing");
            xeNew.SetAttribute("skip", "");
            return (XmlElement)xeMachine.AppendChild(xeNew);
        }

        static void vAddSkips(XmlElement xeJob, string sSkip)
        {
            List<string> lstSkip = new List<string>(xeJob.GetAttribute("skip").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string sID in sSkip.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!lstSkip.Contains(sID))
                {
                    lstSkip.Add(sID);
                }
            }
            xeJob.SetAttribute("skip", String.Join("|", lstSkip.ToArray()));
        }

        /// <summary>
        /// Starts preparing the job's files, less the skipped ones.
        /// </summary>
        static DalvoniaErrorCodes StartRestoreCold(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage)
        {
            DalvoniaErrorCodes eCode;
            XmlElement xeMachine = CatalogActions.xeRequestMachine(oHost, xeSettings, xeMessage, out eCode);
            if (xeMachine == null)
            {
                return eCode;
            }
            XmlElement xeJob = xeColdJob(xeMachine, ServiceHost.sSetting(xeSettings, "JobID"), false);
            if (xeJob == null)
            {
                xeMessage.InnerText = "Unknown cold restore job";
                return DalvoniaErrorCodes.ERR_GENERAL_Argument;
            }
            vAddSkips(xeJob, ServiceHost.sSetting(xeSettings, "Skip"));
            xeJob.SetAttribute("state", "started");
            oHost.vSave();
            ServiceHost.vAddValue(xeMessage, "JobID", xeJob.GetAttribute("id"));
            return DalvoniaErrorCodes.ERR_SUCCESS;
        }
    }
}
