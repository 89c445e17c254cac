// Stand-in for the online backup service the client talks to (the account sign-in, its
// servers and the backup catalog), which this machine cannot reach. It serves on 127.0.0.1
// only and computes every answer from its accounts XML file and the request:
//   <Service><Account email password deviceToken state computersCapacity planType coldCap>
//     <Machine guid name flags backupSize backupSizeCold lastActivity archive linked/>
//   </Account></Service>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;

namespace DalvoniaServer
{
    /// <summary>
    /// Handles one action: the request's Settings element and the reply's Message element
    /// (to fill), returning the reply's error code. Called with the data file locked.
    /// </summary>
    public delegate DalvoniaErrorCodes ActionHandler(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage);

    /// <summary>
    /// The service stand-in: an HttpListener on http://127.0.0.1:PORT/ answering each POSTed
    /// action document with &lt;OnlineApi&gt;&lt;Response&gt;&lt;ErrorCode/&gt;&lt;Message/&gt;
    /// and serving GET /archive/GUID, the machine's data archive.
    /// </summary>
    public class ServiceHost
    {
        /// <summary>
        /// Action name (ClientXml/Root/Settings/Action) to its handler; each action file adds its own.
        /// </summary>
        public readonly Dictionary<string, ActionHandler> dicActions = new Dictionary<string, ActionHandler>();
        public string BaseUrl { get; private set; }
        /// <summary>
        /// How many action requests were answered.
        /// </summary>
        public int nRequests;
        public XmlDocument xDocData { get; private set; }

        private readonly string sDataFile;
        private readonly object oDataLock = new object();
        private readonly HttpListener oListener = new HttpListener();
        private Thread oThread;

        private ServiceHost(int nPort, string sFile)
        {
            sDataFile = Path.GetFullPath(sFile);
            xDocData = new XmlDocument();
            xDocData.Load(sDataFile);
            BaseUrl = "http://127.0.0.1:" + nPort + "/";
            AccountActions.vRegister(dicActions);
            CatalogActions.vRegister(dicActions);
            RestoreActions.vRegister(dicActions);
        }

        public static ServiceHost Start(int port, string dataFile)
        {
            ServiceHost oHost = new ServiceHost(port, dataFile);
            oHost.oListener.Prefixes.Add(oHost.BaseUrl);
            oHost.oListener.Start();
            oHost.oThread = new Thread(oHost.vServe) { IsBackground = true, Name = "DalvoniaServer" };
            oHost.oThread.Start();
            return oHost;
        }

        public void Stop()
        {
            oListener.Close();
        }

        /// <summary>
        /// Writes the data file; handlers that change the data call it.
        /// </summary>
        public void vSave()
        {
            xDocData.Save(sDataFile);
        }

        /// <summary>
        /// A path in the data file, relative to the data file's folder unless absolute.
        /// </summary>
        public string sDataPath(string sPath)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sDataFile), sPath));
        }

        /// <summary>
        /// The account with this email and password, or null.
        /// </summary>
        public XmlElement xeFindAccount(string sEmail, string sPassword)
        {
            foreach (XmlElement xeAccount in xDocData.SelectNodes("/Service/Account"))
            {
                if (String.Equals(xeAccount.GetAttribute("email"), sEmail, StringComparison.OrdinalIgnoreCase)
                    && xeAccount.GetAttribute("password") == sPassword)
                {
                    return xeAccount;
                }
            }
            return null;
        }

        public XmlElement xeFindMachine(XmlNode xnUnder, string sGUID)
        {
            foreach (XmlElement xeMachine in xnUnder.SelectNodes(".//Machine"))
            {
                if (String.Equals(xeMachine.GetAttribute("guid"), sGUID, StringComparison.OrdinalIgnoreCase))
                {
                    return xeMachine;
                }
            }
            return null;
        }

        public static string sSetting(XmlElement xeSettings, string sName)
        {
            XmlNode xnValue = xeSettings.SelectSingleNode(sName);
            return xnValue == null ? "" : xnValue.InnerText;
        }

        public static void vAddValue(XmlElement xeMessage, string sName, object oValue)
        {
            XmlElement xeValue = xeMessage.OwnerDocument.CreateElement(sName);
            xeValue.InnerText = oValue == null ? "" : oValue.ToString();
            xeMessage.AppendChild(xeValue);
        }

        private void vServe()
        {
            while (oListener.IsListening)
            {
                HttpListenerContext oContext;
                try
                {
                    oContext = oListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { vHandle(oContext); });
            }
        }

        private void vHandle(HttpListenerContext oContext)
        {
            try
            {
                string sPath = oContext.Request.Url.AbsolutePath;
                if (oContext.Request.HttpMethod == "GET" && sPath.StartsWith("/archive/", StringComparison.Ordinal))
                {
                    vSendArchive(oContext.Response, sPath.Substring("/archive/".Length));
                    return;
                }
                if (oContext.Request.HttpMethod != "POST")
                {
                    oContext.Response.StatusCode = 405;
                    oContext.Response.Close();
                    return;
                }
                string sRequest;
                using (StreamReader oReader = new StreamReader(oContext.Request.InputStream, Encoding.UTF8))
                {
                    sRequest = oReader.ReadToEnd();
                }
                byte[] arrReply = Encoding.UTF8.GetBytes(sAnswer(sRequest));
                oContext.Response.ContentType = "text/xml; charset=utf-8";
                oContext.Response.ContentLength64 = arrReply.Length;
                oContext.Response.OutputStream.Write(arrReply, 0, arrReply.Length);
                oContext.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DalvoniaServer: " + ex.Message);
                try
                {
                    oContext.Response.StatusCode = 500;
                    oContext.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The reply document to one action document.
        /// </summary>
        private string sAnswer(string sRequest)
        {
            XmlDocument xDocReply = new XmlDocument();
            XmlElement xeResponse = xDocReply.CreateElement("Response");
            xDocReply.AppendChild(xDocReply.CreateElement("OnlineApi")).AppendChild(xeResponse);
            XmlElement xeCode = xDocReply.CreateElement("ErrorCode");
            XmlElement xeMessage = xDocReply.CreateElement("Message");
            xeResponse.AppendChild(xeCode);
            xeResponse.AppendChild(xeMessage);
            DalvoniaErrorCodes eCode;
            try
            {
                XmlDocument xDocRequest = new XmlDocument();
                xDocRequest.XmlResolver = null;
                xDocRequest.LoadXml(sRequest);
                XmlElement xeAction = (XmlElement)xDocRequest.SelectSingleNode("/OnlineApi/Action");
                XmlElement xeSettings = (XmlElement)xDocRequest.SelectSingleNode("/OnlineApi/Action/ClientXml/Root/Settings");
                xeResponse.SetAttribute("type", xeAction == null ? "" : xeAction.GetAttribute("type"));
                xeResponse.SetAttribute("id", xeAction == null ? "" : xeAction.GetAttribute("id"));
                ActionHandler oHandler;
                if (xeSettings == null || !dicActions.TryGetValue(sSetting(xeSettings, "Action"), out oHandler))
                {
                    eCode = DalvoniaErrorCodes.ERR_GENERAL_Argument;
                    xeMessage.InnerText = "Unknown action";
                }
                else
                {
                    lock (oDataLock)
                    {
                        nRequests++;
                        eCode = oHandler(this, xeSettings, xeMessage);
                    }
                }
            }
            catch (XmlException ex)
            {
                eCode = DalvoniaErrorCodes.ERR_GENERAL_Argument;
                xeMessage.InnerText = "Malformed request: " + ex.Message;
            }
            xeCode.InnerText = ((int)eCode).ToString();
            return xDocReply.OuterXml;
        }

        /// <summary>
        /// Sends the machine's data archive and marks its backup as linked.
        /// </summary>
        private void vSendArchive(HttpListenerResponse oResponse, string sGUID)
        {
            string sArchive = null;
            lock (oDataLock)
            {
                XmlElement xeMachine = xeFindMachine(xDocData.DocumentElement, Uri.UnescapeDataString(sGUID));
                if (xeMachine != null && !String.IsNullOrEmpty(xeMachine.GetAttribute("archive"))
                    && File.Exists(sDataPath(xeMachine.GetAttribute("archive"))))
                {
                    sArchive = sDataPath(xeMachine.GetAttribute("archive"));
                    xeMachine.SetAttribute("linked", "1");
                    vSave();
                }
            }
            if (sArchive == null)
            {
                oResponse.StatusCode = 404;
                oResponse.Close();
                return;
            }
            oResponse.ContentType = "application/zip";
            using (FileStream oFile = File.OpenRead(sArchive))
            {
                oResponse.ContentLength64 = oFile.Length;
                oFile.CopyTo(oResponse.OutputStream);
            }
            oResponse.Close();
        }
    }
}
