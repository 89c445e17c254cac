/*
 * Fetches the version list of the file named by FilePath from the online service and passes it to
 * ListVersionsComplete. SetSettings and FilePath must be set before vSendOnlineHandlerRequest is
 * called. That call blocks until the service answers, then raises either the error event or the
 * completion event.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Lists the backed-up versions of one file.
    /// </summary>
    public class ListVersions : OnlineHandlerBase
    {
        public delegate void ListVersionsCompleteDelegate(List<RestoreVersionInfo> versions);

        public event ListVersionsCompleteDelegate ListVersionsComplete;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Sent as the ListVersions Path inside CDATA; null is sent as an empty path.
        /// </summary>
        public string FilePath { get; set; }
        private Settings oSettings;

        public void SetSettings(Settings settings)
        {
            oSettings = settings;
        }

        /// <summary>
        /// Sends a ListVersions action for FilePath and waits for the answer: the versions reach
        /// ListVersionsComplete, a service or transport error OnlineHandlerErrorEvent.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            DalvoniaErrorCodes eCode;
            string sMessage;
            XmlNode xnMessage = xnSendClientAction(oSettings, oMachineInfo, "ListVersions", "<Path><![CDATA[" + FilePath + "]]></Path>", out eCode, out sMessage);
            if (eCode != DalvoniaErrorCodes.ERR_SUCCESS)
            {
                if (OnlineHandlerErrorEvent != null)
                {
                    OnlineHandlerErrorEvent(eCode, sMessage);
                }
                return;
            }
            List<RestoreVersionInfo> lstVersions = new List<RestoreVersionInfo>();
            // Versions keep the answer's document order; no sorting is done here.
            foreach (XmlElement xeVersion in xnMessage.SelectNodes("Versions/Version"))
            {
                // A positive Windows file time becomes a UTC DateTime, and 0 becomes
                // DateTime.MinValue. Number, O_Size and M_date must each be integer text, or
                // FormatException is thrown.
                long nModDate = Convert.ToInt64(xeVersion.GetAttribute("M_date"));
                lstVersions.Add(new RestoreVersionInfo
                {
                    VersionNumber = Convert.ToInt64(xeVersion.GetAttribute("Number")),
                    FileSize = Convert.ToInt64(xeVersion.GetAttribute("O_Size")),
                    ModificationDate = nModDate > 0 ? DateTime.FromFileTimeUtc(nModDate) : DateTime.MinValue
                });
            }
            if (ListVersionsComplete != null)
            {
                ListVersionsComplete(lstVersions);
            }
        }
    }
}
