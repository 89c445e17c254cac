using System;
using System.Xml;
using BririRo;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Base of the handlers that talk to the online service: each owns a DalvoniaOnlineManager and
    /// builds its settings document and action documents here.
    /// </summary>
    public abstract class OnlineHandlerBase
    {
        public delegate void OnlineHandlerActionProgress(BackupProgressInfo info);
        public delegate void OnlineHandlerActionComplete(DalvoniaErrorCodes errorCode);
        public delegate void OnlineHandlerError(DalvoniaErrorCodes errorCode, string message);

        public abstract event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public abstract event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public abstract event OnlineHandlerError OnlineHandlerErrorEvent;

        protected DalvoniaOnlineManager oBririRo;

        protected OnlineHandlerBase()
        {
            oBririRo = new DalvoniaOnlineManager();
        }

        /// <summary>
        /// Sends the handler's request for the machine; a handler that has one overrides this.
        /// </summary>
        public virtual void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            throw new NotSupportedException(GetType().Name + " sends no request of its own");
        }

        /// <summary>
        /// Whether a policy node applies to this handler; by default every node does.
        /// </summary>
        public virtual bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        /// <summary>
        /// The settings document for the online manager: the account's server URL from the
        /// online settings, or the master URL (AppConfig:MasterServerURL) when bMasterServer is
        /// set; bForceSSL sends an http URL as https.
        /// </summary>
        protected XmlDocument xDocCreateSettingsXMLforOMCall(Settings oSettings, bool bMasterServer, bool bForceSSL)
        {
            string sURL = bMasterServer ? oSettings.sGetAppConfig("AppConfig:MasterServerURL") : oSettings._OnlineSettings.ServerURL;
            if (bForceSSL && !String.IsNullOrEmpty(sURL) && sURL.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                sURL = "https://" + sURL.Substring("http://".Length);
            }
            return xDocCreateSettingsXML(sURL);
        }

        /// <summary>
        /// Sends one MetaFunction action (ClientXml/Root/Settings with the action's name, the
        /// machine's account and GUID, then sParamsXml) to the account's server and waits for the
        /// answer. Returns the answer's Message node with its error code and message text; a
        /// transport failure gives its code and no node.
        /// </summary>
        protected XmlNode xnSendClientAction(Settings oSettings, MachineInfo oInfo, string sAction, string sParamsXml, out DalvoniaErrorCodes eCode, out string sMessage)
        {
            string sSettingsXml = "<Action>" + sAction + "</Action>" +
                "<AccountEmail><![CDATA[" + oInfo.AccountEmail + "]]></AccountEmail>" +
                "<AccountPassWord><![CDATA[" + oInfo.AccountPassWord + "]]></AccountPassWord>" +
                "<GUID><![CDATA[" + oInfo.MachineGUID + "]]></GUID>" + sParamsXml;
            XmlDocument xDocReply = xDocSendAction(oBririRo, oSettings._OnlineSettings.ServerURL, oInfo.MachineGUID, sSettingsXml, out eCode, out sMessage);
            if (xDocReply == null)
            {
                return null;
            }
            XmlNode xnError = xDocReply.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            XmlNode xnMessage = xDocReply.SelectSingleNode("/OnlineApi/Response/Message");
            eCode = xnError == null ? DalvoniaErrorCodes.ERR_SUCCESS : (DalvoniaErrorCodes)Convert.ToInt32(xnError.InnerText);
            sMessage = xnMessage == null ? "" : xnMessage.InnerText;
            return xnMessage;
        }

        /// <summary>
        /// Sends one MetaFunction action, its ClientXml/Root/Settings holding sSettingsXml, to sURL
        /// through oManager and waits for the answer: the answer document, or null with the
        /// transport failure's code and message. An unreadable answer throws XmlException.
        /// </summary>
        public static XmlDocument xDocSendAction(DalvoniaOnlineManager oManager, string sURL, string sGUID, string sSettingsXml,
            out DalvoniaErrorCodes eTransport, out string sTransport)
        {
            XmlDocument xDocAction = xmlDocBuildActionHeader("MetaFunction", 1, sGUID);
            XmlElement xeClientXml = xDocAction.CreateElement("ClientXml");
            xeClientXml.InnerXml = "<Root><Settings>" + sSettingsXml + "</Settings></Root>";
            xDocAction.SelectSingleNode("OnlineApi/Action").AppendChild(xeClientXml);

            string sReply = null;
            DalvoniaErrorCodes eError = DalvoniaErrorCodes.ERR_SUCCESS;
            string sError = "";
            Action<string> oReply = delegate (string sResult) { sReply = sResult; };
            Action<DalvoniaErrorCodes, string> oError = delegate (DalvoniaErrorCodes eCode, string sMessage) { eError = eCode; sError = sMessage; };
            oManager.MetaFunctionCompleteEvent += oReply;
            oManager.ErrorOccurred += oError;
            try
            {
                oManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXML(sURL), xDocAction }, false);
            }
            finally
            {
                oManager.MetaFunctionCompleteEvent -= oReply;
                oManager.ErrorOccurred -= oError;
            }
            eTransport = eError;
            sTransport = sError;
            if (sReply == null)
            {
                return null;
            }
            XmlDocument xDocReply = new XmlDocument();
            xDocReply.XmlResolver = null;
            xDocReply.LoadXml(sReply);
            return xDocReply;
        }

        /// <summary>
        /// &lt;OnlineSettings&gt;&lt;ServerURL&gt;sServerURL&lt;/ServerURL&gt;&lt;/OnlineSettings&gt;
        /// </summary>
        public static XmlDocument xDocCreateSettingsXML(string sServerURL)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xeRoot = xDoc.CreateElement("OnlineSettings");
            XmlElement xeURL = xDoc.CreateElement("ServerURL");
            xeURL.InnerText = sServerURL ?? "";
            xeRoot.AppendChild(xeURL);
            xDoc.AppendChild(xeRoot);
            return xDoc;
        }

        /// <summary>
        /// &lt;OnlineApi&gt;&lt;GUID&gt;sGUID&lt;/GUID&gt;&lt;Action type=".." id=".."/&gt;&lt;/OnlineApi&gt;;
        /// the caller appends its ClientXml under Action.
        /// </summary>
        public static XmlDocument xmlDocBuildActionHeader(string sActionType, int nActionID, string sGUID)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xeRoot = xDoc.CreateElement("OnlineApi");
            XmlElement xeGUID = xDoc.CreateElement("GUID");
            xeGUID.InnerText = sGUID ?? "";
            xeRoot.AppendChild(xeGUID);
            XmlElement xeAction = xDoc.CreateElement("Action");
            xeAction.SetAttribute("type", sActionType);
            xeAction.SetAttribute("id", nActionID.ToString());
            xeRoot.AppendChild(xeAction);
            xDoc.AppendChild(xeRoot);
            return xDoc;
        }
    }
}
