/*
 * Talks to the online service in two steps that must run in order. GetServerURL asks the master
 * server and stores the account's server URL in the online settings, and Activate later sends to
 * that stored URL. Both build their request through bSendAction, which wraps the fields as XML
 * elements, posts them, and turns the answer into an error code plus a name-to-text dictionary. A
 * successful GetServerURL raises no event; its only result is the saved setting. Activate also
 * stores any returned plan values and, on success, the machine GUID before it reports.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using BririRo;
using Dalvonia.CommonTypes;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Activates this machine on the online service. GetServerURL asks the master server
    /// (AppConfig:MasterServerURL) for the account's server and keeps it in the online settings;
    /// Activate sends the account, device code and this machine's name there. The service's
    /// answer code and every value it returned come back through _actionComplete; a transport
    /// failure or a refused GetServerURL through _actionError. Both send before returning.
    /// </summary>
    public class ActivationManager
    {
        /// <summary>
        /// Activate raises this with the service's code even when that code is an error, so
        /// subscribers must check the code and not treat the event itself as success.
        /// </summary>
        public event Action<DalvoniaErrorCodes, Dictionary<string, string>> _actionComplete;
        /// <summary>
        /// Raised for transport failures, unreadable answers, and a refused or incomplete
        /// GetServerURL; the dictionary holds whatever values were read, or a Message text for
        /// transport and parse failures.
        /// </summary>
        public event Action<DalvoniaErrorCodes, Dictionary<string, string>> _actionError;

        public void GetServerURL(string email, string password, string actCode)
        {
            Dictionary<string, string> dicSend = new Dictionary<string, string>();
            dicSend["ActCode"] = actCode;
            Settings oSettings = Settings.GetInstance();
            Dictionary<string, string> dicResult;
            DalvoniaErrorCodes eCode;
            // A false return means bSendAction has already raised _actionError, so returning here
            // avoids a second event.
            if (!bSendAction(oSettings.sGetAppConfig("AppConfig:MasterServerURL"), "GetServerURL", email, password, dicSend, out eCode, out dicResult))
            {
                return;
            }
            string sServerURL;
            // A NoError answer without a non-empty ServerURL is treated as GeneralError, which
            // also guarantees that the indexer on the save line finds the key.
            if (eCode == DalvoniaErrorCodes.NoError && (!dicResult.TryGetValue("ServerURL", out sServerURL) || String.IsNullOrEmpty(sServerURL)))
            {
                eCode = DalvoniaErrorCodes.GeneralError;
            }
            if (eCode != DalvoniaErrorCodes.NoError)
            {
                CoreStaticMembers.ologger.LogError("GetServerURL refused: " + eCode);
                vRaise(_actionError, eCode, dicResult);
                return;
            }
            oSettings._OnlineSettings.ServerURL = dicResult["ServerURL"];
            // SaveConfig persists the URL so that a later Activate, which reads
            // _OnlineSettings.ServerURL, reaches this server.
            oSettings.SaveConfig();
        }

        /// <summary>
        /// param holds Email, Password and ActCode (the device code; empty confirms a new
        /// computer). A GUID in a successful answer is saved as this machine's MachineInfo.
        /// </summary>
        public void Activate(Dictionary<string, string> param)
        {
            Dictionary<string, string> dicSend = new Dictionary<string, string>();
            // A missing key or a null param yields an empty string through sValue, so a missing
            // ActCode is sent as empty.
            dicSend["ActCode"] = sValue(param, "ActCode");
            dicSend["ComputerName"] = Environment.MachineName;
            string sEmail = sValue(param, "Email");
            string sPassword = sValue(param, "Password");
            Settings oSettings = Settings.GetInstance();
            Dictionary<string, string> dicResult;
            DalvoniaErrorCodes eCode;
            if (!bSendAction(oSettings._OnlineSettings.ServerURL, "Activate", sEmail, sPassword, dicSend, out eCode, out dicResult))
            {
                return;
            }
            // The plan values the service returned are kept with the configuration.
            string sPlanType;
            int nPlanType;
            string sColdCap;
            ulong nColdCap;
            // Plan values are stored whenever PlanType parses as an integer, whatever the answer
            // code; ColdCap is read only inside this branch, so a ColdCap without a PlanType is
            // ignored.
            if (dicResult.TryGetValue("PlanType", out sPlanType) && Int32.TryParse(sPlanType, out nPlanType))
            {
                oSettings._OnlineSettings.AccountPlan = (OnlineSettings.PlanType)nPlanType;
                if (dicResult.TryGetValue("ColdCap", out sColdCap) && UInt64.TryParse(sColdCap, out nColdCap))
                {
                    oSettings._OnlineSettings.ColdStorageCapacity = nColdCap;
                }
                oSettings.SaveConfig();
            }
            string sGUID;
            // Only a NoError answer with a non-empty GUID writes MachineInfo, and the account
            // credentials are saved with it.
            if (eCode == DalvoniaErrorCodes.NoError && dicResult.TryGetValue("GUID", out sGUID) && !String.IsNullOrEmpty(sGUID))
            {
                MachineInfo oMachineInfo = new MachineInfo
                {
                    AccountEmail = sEmail,
                    AccountPassWord = sPassword,
                    MachineGUID = sGUID
                };
                oMachineInfo.vSaveMachineInfoToDisk();
            }
            vRaise(_actionComplete, eCode, dicResult);
        }

        /// <summary>
        /// Sends one action and reads the answer's code and values (the elements under
        /// Response/Message, or its text as "Message"). False, with _actionError raised, when
        /// the transport fails or the answer cannot be read.
        /// </summary>
        private bool bSendAction(string sURL, string sAction, string sEmail, string sPassword, Dictionary<string, string> dicSend,
            out DalvoniaErrorCodes eCode, out Dictionary<string, string> dicResult)
        {
            eCode = DalvoniaErrorCodes.NoError;
            dicResult = new Dictionary<string, string>();
            StringBuilder bXML = new StringBuilder();
            bXML.Append("<Action>" + sAction + "</Action>");
            bXML.Append("<AccountEmail>" + SecurityElement.Escape(sEmail ?? "") + "</AccountEmail>");
            bXML.Append("<AccountPassWord>" + SecurityElement.Escape(sPassword ?? "") + "</AccountPassWord>");
            // The GUID element is always sent empty here; the device code travels in the ActCode
            // field from dicSend.
            bXML.Append("<GUID></GUID>");
            foreach (KeyValuePair<string, string> kvParam in dicSend)
            {
                // Values are XML-escaped, but keys are used as element names unchanged, so keys
                // must be valid element names such as ActCode and ComputerName.
                bXML.Append("<" + kvParam.Key + ">" + SecurityElement.Escape(kvParam.Value ?? "") + "</" + kvParam.Key + ">");
            }

            try
            {
                DalvoniaErrorCodes eTransportCode;
                string sError;
                // A null document means the transport failed; eTransportCode and sError then
                // describe why.
                XmlDocument xDocResponse = OnlineHandlerBase.xDocSendAction(new DalvoniaOnlineManager(), sURL, "", bXML.ToString(), out eTransportCode, out sError);
                if (xDocResponse == null)
                {
                    dicResult["Message"] = sError;
                    CoreStaticMembers.ologger.LogError(sAction + " failed: " + sError);
                    vRaise(_actionError, eTransportCode, dicResult);
                    return false;
                }
                // If the response has no ErrorCode node, SelectSingleNode returns null and the
                // InnerText call throws; the catch reports this as GeneralError. A non-numeric
                // code throws the same way.
                eCode = (DalvoniaErrorCodes)Convert.ToInt32(xDocResponse.SelectSingleNode("/OnlineApi/Response/ErrorCode").InnerText);
                XmlNode xnMessage = xDocResponse.SelectSingleNode("/OnlineApi/Response/Message");
                if (xnMessage != null)
                {
                    foreach (XmlNode xnValue in xnMessage.ChildNodes)
                    {
                        if (xnValue.NodeType == XmlNodeType.Element)
                        {
                            dicResult[xnValue.Name] = xnValue.InnerText;
                        }
                    }
                    // When Message holds only text and no child elements, that text is stored
                    // under Message; for example, <Message>Bad password</Message> gives {Message:
                    // Bad password}.
                    if (dicResult.Count == 0 && !String.IsNullOrEmpty(xnMessage.InnerText))
                    {
                        dicResult["Message"] = xnMessage.InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                dicResult["Message"] = "Unreadable answer to " + sAction + ": " + ex.Message;
                CoreStaticMembers.ologger.LogError(dicResult["Message"]);
                vRaise(_actionError, DalvoniaErrorCodes.GeneralError, dicResult);
                return false;
            }
            return true;
        }

        private static string sValue(Dictionary<string, string> dic, string sKey)
        {
            string sResult;
            return (dic != null && dic.TryGetValue(sKey, out sResult)) ? sResult : "";
        }

        private static void vRaise(Action<DalvoniaErrorCodes, Dictionary<string, string>> oEvent, DalvoniaErrorCodes eCode, Dictionary<string, string> dicParams)
        {
            if (oEvent != null)
            {
                oEvent(eCode, dicParams);
            }
        }
    }
}
