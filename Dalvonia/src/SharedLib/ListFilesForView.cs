/*
 * Asks the online service, through xnSendClientAction, for the entries under one folder and hands
 * them to subscribers as FileInfoItem objects. SetSettings must run first, because the request
 * reads the server URL from the stored Settings. GetFilesList blocks until the answer arrives,
 * then raises either OnlineHandlerErrorEvent or eventViewFilesComplete, never both.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia.BackupManager;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Lists the backed-up entries directly under one folder of the machine, from the service's
    /// regular or cold-storage part.
    /// </summary>
    public class ListFilesForView : OnlineHandlerBase
    {
        public class FileInfoItem
        {
            public string FilePath;
            public long FileSize;
            public FileFlags.FlagsNumbers fileFlags;
            public DateTime modDate;
        }

        public delegate void ListViewFilesComplete(DalvoniaErrorCodes code, string sCurrentPath, List<FileInfoItem> items);

        public event ListViewFilesComplete eventViewFilesComplete;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private Settings oSettings;

        public void SetSettings(Settings settings)
        {
            oSettings = settings;
        }

        /// <summary>
        /// Sends a ListFiles action for sPath and waits for the answer: the entries reach
        /// eventViewFilesComplete, a service or transport error OnlineHandlerErrorEvent.
        /// </summary>
        public void GetFilesList(MachineInfo oInfo, string sPath, bool bColdStorage, bool bColdStorageView)
        {
            // Either cold flag requests the cold-storage part. The path sits inside CDATA, so
            // characters such as & or < need no escaping.
            string sParams = "<Path><![CDATA[" + sPath + "]]></Path><ColdStorage>" + ((bColdStorage || bColdStorageView) ? "1" : "0") + "</ColdStorage>";
            DalvoniaErrorCodes eCode;
            string sMessage;
            XmlNode xnMessage = xnSendClientAction(oSettings, oInfo, "ListFiles", sParams, out eCode, out sMessage);
            // With no subscriber, a failure goes unreported and no list is raised.
            if (eCode != DalvoniaErrorCodes.ERR_SUCCESS)
            {
                if (OnlineHandlerErrorEvent != null)
                {
                    OnlineHandlerErrorEvent(eCode, sMessage);
                }
                return;
            }
            List<FileInfoItem> lstItems = new List<FileInfoItem>();
            foreach (XmlElement xeFile in xnMessage.SelectNodes("Files/File"))
            {
                // M_date is a Windows file time (100-ns ticks since 1601, UTC); a value of 0 or
                // less means no date and gives DateTime.MinValue. A missing or empty M_date,
                // O_Size or Flag attribute throws FormatException.
                long nModDate = Convert.ToInt64(xeFile.GetAttribute("M_date"));
                lstItems.Add(new FileInfoItem
                {
                    FilePath = xeFile.GetAttribute("Path"),
                    FileSize = Convert.ToInt64(xeFile.GetAttribute("O_Size")),
                    fileFlags = (FileFlags.FlagsNumbers)Convert.ToInt64(xeFile.GetAttribute("Flag")),
                    modDate = nModDate > 0 ? DateTime.FromFileTimeUtc(nModDate) : DateTime.MinValue
                });
            }
            if (eventViewFilesComplete != null)
            {
                // eCode is ERR_SUCCESS here. sCurrentPath echoes the requested path so a listener
                // can match answers to requests.
                eventViewFilesComplete(eCode, sPath, lstItems);
            }
        }
    }
}
