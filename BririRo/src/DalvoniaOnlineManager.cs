using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;

namespace BririRo
{
    /// <summary>
    /// Sends the client's action documents to the online service over HTTP. The first document
    /// of a call says where to send (OnlineSettings/ServerURL); each later one is an action,
    /// POSTed there as its OuterXml in order. Every reply raises MetaFunctionCompleteEvent with the
    /// reply text; a transport failure raises ErrorOccurred and sends nothing more of that call.
    /// </summary>
    public class DalvoniaOnlineManager
    {
        public event Action<string> MetaFunctionCompleteEvent;
        public event Action<DalvoniaErrorCodes, string> ErrorOccurred;

        /// <summary>
        /// Milliseconds a request may take before it counts as a transport failure.
        /// </summary>
        public int nTimeoutMs = 100000;

        /// <summary>
        /// docs[0] is the settings document, docs[1..] the actions. bAsync true sends on a
        /// thread-pool thread; false sends, and raises the events, before returning.
        /// </summary>
        public void vPrepareActions(XmlDocument[] docs, bool bAsync)
        {
            if (bAsync)
            {
                ThreadPool.QueueUserWorkItem(delegate { vSendActions(docs); });
            }
            else
            {
                vSendActions(docs);
            }
        }

        private void vSendActions(XmlDocument[] docs)
        {
            if (docs == null || docs.Length < 2 || docs[0] == null)
            {
                vRaiseError(DalvoniaErrorCodes.ERR_GENERAL_Argument, "No settings document or no action to send");
                return;
            }
            XmlNode xnURL = docs[0].SelectSingleNode("OnlineSettings/ServerURL");
            if (xnURL == null || String.IsNullOrEmpty(xnURL.InnerText.Trim()))
            {
                vRaiseError(DalvoniaErrorCodes.ServerConnectionFailed, "No server URL in the online settings");
                return;
            }
            string sURL = xnURL.InnerText.Trim();
            for (int nDoc = 1; nDoc < docs.Length; nDoc++)
            {
                if (docs[nDoc] == null)
                {
                    vRaiseError(DalvoniaErrorCodes.ERR_GENERAL_Argument, "Action document " + nDoc + " is empty");
                    return;
                }
                string sResponse;
                try
                {
                    sResponse = sPost(sURL, docs[nDoc].OuterXml);
                }
                catch (Exception ex)
                {
                    if (ex is WebException || ex is IOException || ex is UriFormatException || ex is NotSupportedException || ex is ProtocolViolationException)
                    {
                        vRaiseError(DalvoniaErrorCodes.ServerConnectionFailed, ex.Message);
                        return;
                    }
                    throw;
                }
                Action<string> oHandler = MetaFunctionCompleteEvent;
                if (oHandler != null)
                {
                    oHandler(sResponse);
                }
            }
        }

        private string sPost(string sURL, string sBody)
        {
            HttpWebRequest oRequest = WebRequest.Create(sURL) as HttpWebRequest;
            if (oRequest == null)
            {
                throw new NotSupportedException("Not an http or https URL: " + sURL);
            }
            oRequest.Method = "POST";
            oRequest.ContentType = "text/xml; charset=utf-8";
            oRequest.Timeout = nTimeoutMs;
            oRequest.ReadWriteTimeout = nTimeoutMs;
            byte[] arrBody = Encoding.UTF8.GetBytes(sBody);
            oRequest.ContentLength = arrBody.Length;
            using (Stream oOut = oRequest.GetRequestStream())
            {
                oOut.Write(arrBody, 0, arrBody.Length);
            }
            using (HttpWebResponse oResponse = (HttpWebResponse)oRequest.GetResponse())
            using (StreamReader oReader = new StreamReader(oResponse.GetResponseStream(), Encoding.UTF8))
            {
                return oReader.ReadToEnd();
            }
        }

        private void vRaiseError(DalvoniaErrorCodes eCode, string sMessage)
        {
            Action<DalvoniaErrorCodes, string> oHandler = ErrorOccurred;
            if (oHandler != null)
            {
                oHandler(eCode, sMessage);
            }
        }
    }
}
