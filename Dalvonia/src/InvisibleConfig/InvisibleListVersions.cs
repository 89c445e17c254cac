/*
 * Answers an XML request for the stored versions of one file. ParseRequest reads the path,
 * ListFiles loads device information and runs a ListVersions query through
 * vSendOnlineHandlerRequest, and BuildResponse serializes the returned version records. Results
 * come back through event handlers into the shared fields _items, _errorCode and _errorMessage.
 * ListFiles resets these fields before the query and reads them once the call returns. The
 * completion event delivers only items, so the error code and message change only when the error
 * event fires.
 */
using System;
using System.Collections.Generic;
using DalvoniaSharedLib;
using System.Xml;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleListVersions
    {
        /// <summary>
        /// Filled by the handlers during ListFiles; every call on this instance shares these
        /// fields.
        /// </summary>
        List<RestoreVersionInfo> _items = null;
        DalvoniaErrorCodes _errorCode = DalvoniaErrorCodes.NoError;
        string _errorMessage = "";

        public class ListResponse
        {
            public string ItemsXML { get; set; }
            public DalvoniaErrorCodes ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        class ListVersionObject
        {
            public string Path { get; set; }
        }

        /// <summary>
        /// Returns null when root/list/path is missing; XML that is not well-formed makes LoadXml
        /// throw.
        /// </summary>
        ListVersionObject ParseRequest(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);

            XmlNode pathNode = doc.SelectSingleNode("root/list/path");
            if (pathNode == null)
                return null;//bad request

            ListVersionObject obj = new ListVersionObject();
            // Trims trailing '/' and then trailing '\', then collapses each "//", e.g. "x//y.txt/"
            // becomes "x/y.txt".
            obj.Path = pathNode.InnerText.TrimEnd('/').TrimEnd('\\').Replace("//", "/");

            return obj;
        }

        /// <summary>
        /// Throws on a bad request or when device information cannot be loaded. The fields are
        /// cleared first, so those read after vSendOnlineHandlerRequest hold only what the
        /// handlers set during that call.
        /// </summary>
        public ListResponse ListFiles(string request)
        {
            InvisibleListVersions.ListVersionObject args = ParseRequest(request);

            if (args == null)
                throw new Exception("Invalid Request");

            // Reset so that results from an earlier call on this instance cannot appear in this
            // response.
            _items = null;
            _errorCode = DalvoniaErrorCodes.NoError;
            _errorMessage = "";
            MachineInfo machineINFO = new MachineInfo();
            if (!machineINFO.bloadMachineInfoFromDisk())
            {
                throw new Exception("Failed Loading Device Information");
            }

            ListVersions versionsList = new ListVersions();
            versionsList.SetSettings(Settings.GetInstance());
            // The path is set on the object beforehand, because vSendOnlineHandlerRequest receives
            // only the device information.
            versionsList.FilePath = args.Path;
            versionsList.ListVersionsComplete += new ListVersions.ListVersionsCompleteDelegate(FilesListViewManager_eventViewFilesComplete);
            versionsList.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(FilesListViewManager_OnlineHandlerErrorEvent);
            versionsList.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(FilesListViewManager_OnlineHandlerActionProgressEvent);
            versionsList.vSendOnlineHandlerRequest(machineINFO);
            
            // A null _items, left by an error or by a missing completion event, serializes as an
            // empty versions array.
            return new ListResponse() { ErrorCode = _errorCode, ErrorMessage = _errorMessage, ItemsXML = BuildResponse(_items) };
        }

        void FilesListViewManager_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
            return;
        }

        /// <summary>
        /// Clears any items already received, so an error response never carries a partial list.
        /// </summary>
        private void FilesListViewManager_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string errorMessage)
        {
            _errorCode = enumErrorCode;
            _items = null;
            _errorMessage = errorMessage;        }

        /// <summary>
        /// Completion carries no error code, so _errorCode stays NoError unless the error event
        /// fired.
        /// </summary>
        void FilesListViewManager_eventViewFilesComplete(List<RestoreVersionInfo> items)
        {
            _items = items;
        }

        /// <summary>
        /// The item count decides the shape. Zero or one record gives a &lt;versions&gt; root
        /// marked json:Array="true" for Json.NET's XML-to-JSON conversion. More records give a
        /// &lt;root&gt; with one &lt;versions&gt; element per record.
        /// </summary>
        string BuildResponse(IEnumerable<RestoreVersionInfo> items)
        {
            List<RestoreVersionInfo> response = new List<RestoreVersionInfo>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    response.Add(item);
                }
            }

            XmlDocument xmlDoc = new XmlDocument();

            if (response.Count <= 1)
            {
                XmlElement root = xmlDoc.CreateElement(string.Empty, "versions", string.Empty);
                XmlAttribute xmlJson = xmlDoc.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                xmlJson.Value = "http://james.newtonking.com/projects/json";
                XmlAttribute jsonArray = xmlDoc.CreateAttribute("json", "Array", "http://james.newtonking.com/projects/json");
                jsonArray.Value = "true";
                root.SetAttributeNode(jsonArray);
                xmlDoc.AppendChild(root);
                xmlDoc.DocumentElement.SetAttributeNode(xmlJson);

                // Writes at most one record as the child elements version_number, size and
                // modification_date, then breaks.
                foreach (var item in response)
                {
                    root.IsEmpty = true;

                    XmlElement version = xmlDoc.CreateElement("version_number");
                    version.InnerText = item.VersionNumber.ToString();
                    root.AppendChild(version);

                    XmlElement size = xmlDoc.CreateElement("size");
                    size.InnerText = item.FileSize.ToString();
                    root.AppendChild(size);

                    // MinValue is written as 0 because ToFileTimeUtc throws for times before the
                    // file-time epoch.
                    long modDate = (item.ModificationDate <= DateTime.MinValue ? 0 : item.ModificationDate.ToFileTimeUtc());
                    XmlElement date = xmlDoc.CreateElement("modification_date");
                    date.InnerText = modDate.ToString();
                    root.AppendChild(date);

                    break;
                }
            }
            else
            {
                XmlElement root = xmlDoc.CreateElement(string.Empty, "root", string.Empty);
                xmlDoc.AppendChild(root);

                // Each record becomes attributes on its own element, e.g. two records give
                // <root><versions version_number=... size=... modification_date=.../><versions
                // .../></root>.
                foreach (var item in response)
                {
                    XmlElement node = xmlDoc.CreateElement("versions");
                    node.SetAttribute("version_number", item.VersionNumber.ToString());
                    node.SetAttribute("size", item.FileSize.ToString());
                    long modDate = (item.ModificationDate <= DateTime.MinValue ? 0 : item.ModificationDate.ToFileTimeUtc());
                    node.SetAttribute("modification_date", modDate.ToString());
                    root.AppendChild(node);
                }
            }

            return xmlDoc.InnerXml;
        }
    }
}
