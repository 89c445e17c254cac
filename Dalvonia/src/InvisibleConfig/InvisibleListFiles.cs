/*
 * Answers an XML file-listing request. ParseRequest reads the folder path and the cold-storage and
 * show-deleted flags. ListFiles loads device information and runs a ListFilesForView query, and
 * BuildResponse turns the returned items into an XML string. The query reports back only through
 * event handlers, which write the shared fields _items, _errorCode and _errorMessage. An error
 * event empties _items, so a failed listing returns its error code and message with an empty item
 * list.
 */
using System;
using System.Collections.Generic;
using DalvoniaSharedLib;
using System.Xml;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleListFiles
    {
        /// <summary>
        /// Filled in by the handlers during a call; every call on the same instance reuses these
        /// fields.
        /// </summary>
        List<ListFilesForView.FileInfoItem> _items = null;
        DalvoniaErrorCodes _errorCode = DalvoniaErrorCodes.NoError;
        string _errorMessage = "";

        public class ListResponse
        {
            public string ItemsXML { get; set; }
            public DalvoniaErrorCodes ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        class ListPathObject
        {
            public string Path { get; set; }
            public bool ColdStorage { get; set; }
            public bool ListDeleted { get; set; }
        }

        /// <summary>
        /// Returns null when root/list/path is absent, and ListFiles turns that into an exception;
        /// XML that is not well-formed makes LoadXml throw instead.
        /// </summary>
        ListPathObject ParseRequest(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);

            XmlNode pathNode = doc.SelectSingleNode("root/list/path");
            if (pathNode == null)
                return null;//bad request

            ListPathObject listObj = new ListPathObject();
            // Trailing slashes are trimmed before trailing backslashes, then each non-overlapping
            // "//" becomes "/" in one pass; e.g. "docs//old/" becomes "docs//old" and then
            // "docs/old", while "a/\" ends as "a/".
            listObj.Path = pathNode.InnerText.TrimEnd('/').TrimEnd('\\').Replace("//", "/");

            XmlNode coldStorageNode = doc.SelectSingleNode("root/list/cold_storage");
            listObj.ColdStorage = (coldStorageNode != null && coldStorageNode.InnerText == "1");

            XmlNode showDeletedNode = doc.SelectSingleNode("root/list/show_deleted");
            // Unlike cold storage, a missing show_deleted element means deleted items are listed;
            // only present text other than "1" hides them.
            listObj.ListDeleted = (showDeletedNode == null || showDeletedNode.InnerText == "1");
            return listObj;
        }

        /// <summary>
        /// Throws on a bad request or when device information cannot be loaded. The fields are
        /// cleared first and read right after GetFilesList returns, so the response reflects only
        /// what the handlers set during that call.
        /// </summary>
        public ListResponse ListFiles(string request)
        {
            InvisibleListFiles.ListPathObject args = ParseRequest(request);

            if (args == null)
                throw new Exception("Invalid Request");

            // Cleared so that a query which raises no event returns NoError with no items, not the
            // results of an earlier call.
            _items = null;
            _errorCode = DalvoniaErrorCodes.NoError;
            _errorMessage = "";
            MachineInfo machineINFO = new MachineInfo();
            if (!machineINFO.bloadMachineInfoFromDisk())
            {
                throw new Exception("Failed Loading Device Information");
            }

            ListFilesForView filesListView = new ListFilesForView();
            filesListView.SetSettings(Settings.GetInstance());
            // The handlers must be attached before GetFilesList, because results arrive only
            // through these events.
            filesListView.eventViewFilesComplete += new ListFilesForView.ListViewFilesComplete(FilesListViewManager_eventViewFilesComplete);
            filesListView.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(FilesListViewManager_OnlineHandlerErrorEvent);
            filesListView.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(FilesListViewManager_OnlineHandlerActionProgressEvent);
            filesListView.GetFilesList(machineINFO, args.Path, args.ColdStorage, args.ColdStorage);
            
            // BuildResponse turns a null _items, left by the error handler or by a missing
            // completion event, into an empty item list.
            return new ListResponse() { ErrorCode = _errorCode, ErrorMessage = _errorMessage, ItemsXML = BuildResponse(_items, args.ListDeleted) };
        }

        void FilesListViewManager_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
            return;
        }

        /// <summary>
        /// An error discards any items already received, so the response carries the error with an
        /// empty list even if completion fired first.
        /// </summary>
        private void FilesListViewManager_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string errorMessage)
        {
            _errorCode = enumErrorCode;
            _items = null;
            _errorMessage = errorMessage;        }

        /// <summary>
        /// Completion also overwrites the error code, so it replaces a code set by an earlier error
        /// event; the path argument is not used.
        /// </summary>
        void FilesListViewManager_eventViewFilesComplete(DalvoniaErrorCodes code, string sCurrentPath, List<ListFilesForView.FileInfoItem> items)
        {
            _errorCode = code;
            _items = items;
        }

        /// <summary>
        /// Keeps items whose Deleted flag bit is clear, or every item when listDeleted is true. How
        /// many items survive decides the XML shape.
        /// </summary>
        string BuildResponse(IEnumerable<ListFilesForView.FileInfoItem> items, bool listDeleted)
        {
            List<ListFilesForView.FileInfoItem> response = new List<ListFilesForView.FileInfoItem>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    // Bit test: with listDeleted false, an item whose flags include Deleted gives
                    // a non-zero AND result equal to Deleted and is dropped.
                    if (listDeleted || ((item.fileFlags & BackupManager.FileFlags.FlagsNumbers.Deleted) != BackupManager.FileFlags.FlagsNumbers.Deleted))
                        response.Add(item);
                }
            }

            XmlDocument xmlDoc = new XmlDocument();

            // With zero or one item, the root is <items> marked json:Array="true", so a Json.NET
            // XML-to-JSON conversion still yields an array. The single item's fields become child
            // elements.
            if (response.Count <= 1)
            {
                XmlElement root = xmlDoc.CreateElement(string.Empty, "items", string.Empty);
                XmlAttribute xmlJson = xmlDoc.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                xmlJson.Value = "http://james.newtonking.com/projects/json";
                XmlAttribute jsonArray = xmlDoc.CreateAttribute("json", "Array", "http://james.newtonking.com/projects/json");
                jsonArray.Value = "true";
                root.SetAttributeNode(jsonArray);
                xmlDoc.AppendChild(root);
                xmlDoc.DocumentElement.SetAttributeNode(xmlJson);

                // Writes at most one item because of the break; on this branch the list holds no
                // more than one entry.
                foreach (var item in response)
                {
                    if (!(listDeleted || ((item.fileFlags & BackupManager.FileFlags.FlagsNumbers.Deleted) != BackupManager.FileFlags.FlagsNumbers.Deleted)))
                        continue;

                    root.IsEmpty = true;
                    XmlElement path = xmlDoc.CreateElement("path");
                    path.InnerText = item.FilePath.Replace("\\", "/");
                    root.AppendChild(path);

                    XmlElement size = xmlDoc.CreateElement("size");
                    size.InnerText = item.FileSize.ToString();
                    root.AppendChild(size);

                    XmlElement flags = xmlDoc.CreateElement("flags");
                    flags.InnerText = ((int)item.fileFlags).ToString();
                    root.AppendChild(flags);

                    // DateTime.MinValue is written as 0 because ToFileTimeUtc throws for times
                    // before the file-time epoch; other values become 100-nanosecond ticks since
                    // that epoch.
                    long modDate = (item.modDate <= DateTime.MinValue ? 0 : item.modDate.ToFileTimeUtc());
                    XmlElement date = xmlDoc.CreateElement("date");
                    date.InnerText = modDate.ToString();
                    root.AppendChild(date);

                    break;
                }
            }
            else
            {
                // Two or more items produce a plain <root> with one <items> element per item and
                // the fields as attributes, e.g. <root><items path=... size=... flags=...
                // date=.../><items .../></root>.
                XmlElement root = xmlDoc.CreateElement(string.Empty, "root", string.Empty);
                xmlDoc.AppendChild(root);

                foreach (var item in response)
                {
                    XmlElement node = xmlDoc.CreateElement("items");
                    node.SetAttribute("path", item.FilePath.Replace("\\", "/"));
                    node.SetAttribute("size", item.FileSize.ToString());
                    node.SetAttribute("flags", ((int)item.fileFlags).ToString());
                    long modDate = (item.modDate <= DateTime.MinValue ? 0 : item.modDate.ToFileTimeUtc());
                    node.SetAttribute("date", modDate.ToString());
                    root.AppendChild(node);
                }
            }

            return xmlDoc.InnerXml;
        }
    }
}
