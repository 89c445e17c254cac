/*
 * Answers a paged request for the list of files pending backup. ListFiles parses the request XML
 * into a PendingQuery held by the instance, asks the backup manager for up to Limit paths starting
 * at the marker, and builds an XML reply with the paths, the next marker and whether more remain.
 * Markers travel as Base64 text of a decimal number. The end of the list is sent as the largest
 * ulong, and that value is read back as long.MaxValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using DalvoniaSharedLib;
using Dalvonia.BackupManager;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleListPendingFiles
    {
        public InvisibleListPendingFiles(DalvoniaBackupManager backupManager)
        {
            _items = null;
            _errorCode = DalvoniaErrorCodes.Success;
            _errorMessage = "";
            _backupManager = backupManager;
            _pendingQuery = new PendingQuery();
        }

        /// <summary>
        /// Fills _pendingQuery from the request. When there is no query node, it returns early and
        /// _pendingQuery keeps the previous request's values, or the defaults on the first call.
        /// </summary>
        private void ParseRequest(string request)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(request);
            XmlNode query = xmlDoc.SelectSingleNode("root/list/query");
            XmlNode limit = xmlDoc.SelectSingleNode("root/list/limit");
            XmlNode marker = xmlDoc.SelectSingleNode("root/list/marker");

            if (query == null)
            {
                return;
            }
            // Cuts trailing slashes, then trailing backslashes, then collapses double forward
            // slashes. Example: "C:/Data//Sub/" becomes "C:/Data/Sub". Because of this order, a
            // path ending in "/\" keeps its forward slash.
            _pendingQuery.Query = query.InnerText.TrimEnd('/').TrimEnd('\\').Replace(@"//",@"/");
            // A missing or empty limit defaults to 1000, and a non-numeric limit throws.
            _pendingQuery.Limit = limit == null || string.IsNullOrEmpty(limit.InnerText) ? 1000 : Convert.ToInt32(limit.InnerText);
            if (marker == null
                || string.IsNullOrEmpty(marker.InnerText))
            {
                _pendingQuery.Marker = 0;
            }
            else
            {
                try
                {
                    // The marker is Base64 of the decimal text that BuildResponse produced.
                    // ulong.MaxValue, the end-of-list value, does not fit in a long, so it is
                    // mapped to long.MaxValue. Any decoding or number error starts again from
                    // marker 0.
                    ulong backupMarker = Convert.ToUInt64(FromBase64(marker.InnerText));
                    if (backupMarker == ulong.MaxValue)
                    {
                        _pendingQuery.Marker = long.MaxValue;
                    }
                    else
                    {
                        _pendingQuery.Marker = (long)backupMarker;
                    }
                }
                catch (Exception)
                {
                    _pendingQuery.Marker = 0;
                }
            }
        }

        /// <summary>
        /// Throws when no backup manager was supplied. ErrorCode and ErrorMessage carry the
        /// constructor's Success and empty text, since nothing in this class changes them.
        /// </summary>
        public ListResponse ListFiles(string request)
        {
            if (_backupManager == null)
            {
                throw new Exception("Backup manager is not initialized");
            }

            ParseRequest(request);

            long marker = 0;
            bool isThereMore = false;
            List<PendingViewItem> pendingItems = _backupManager.lstGetPendingFilesListWithMarker(_pendingQuery.Query, 
                                                                           _pendingQuery.Marker, _pendingQuery.Limit, out marker,
                                                                           out isThereMore);
            return new ListResponse()
            {
                ErrorCode = _errorCode,
                ErrorMessage = _errorMessage,
                ItemsXML = BuildResponse(pendingItems, marker, isThereMore)
            };
        }

        /// <summary>
        /// Builds the reply XML. With zero or one path, the items element carries the json:Array
        /// attribute, so a converter that honours it keeps items as an array, and the single path
        /// goes in a child element. With two or more paths, each path becomes its own items element
        /// with a path attribute.
        /// </summary>
        private string BuildResponse(IEnumerable<PendingViewItem> items, long lastMarker, bool IsThereMore)
        {
            List<string> lstFilesPath = new List<string>();

            foreach (PendingViewItem file in items)
            {
                lstFilesPath.Add(file.Path);
            }

            XmlDocument tmpXmlDoc = new XmlDocument();
            if (lstFilesPath.Count <= 1) // Array holding only one result has to be treated specially
            {
                XmlElement root = tmpXmlDoc.CreateElement(string.Empty, "root", string.Empty);
                XmlElement files = tmpXmlDoc.CreateElement("items");
                XmlAttribute jsonNS = tmpXmlDoc.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                jsonNS.Value = "http://james.newtonking.com/projects/json";
                XmlAttribute jsonArray = tmpXmlDoc.CreateAttribute("json", "Array", "http://james.newtonking.com/projects/json");
                jsonArray.Value = "true";
                files.SetAttributeNode(jsonArray);
                root.AppendChild(files);
                tmpXmlDoc.AppendChild(root);
                tmpXmlDoc.DocumentElement.SetAttributeNode(jsonNS);
                foreach (string path in lstFilesPath)
                {
                    files.IsEmpty = true;
                    XmlElement element = tmpXmlDoc.CreateElement("path");
                    element.InnerText = path;
                    files.AppendChild(element);
                    break;
                }
                // When nothing more remains, the marker is replaced by ulong.MaxValue. Example:
                // lastMarker 57 with more to come sends Base64 of "57"; with nothing left it sends
                // Base64 of "18446744073709551615", which ParseRequest turns into long.MaxValue.
                ulong backupMarker = (ulong)lastMarker;
                if (!IsThereMore)
                {
                    backupMarker = ulong.MaxValue;
                }
                XmlElement nextMarker = tmpXmlDoc.CreateElement("Marker");
                nextMarker.InnerText = ToBase64(backupMarker.ToString());
                root.AppendChild(nextMarker);
                XmlElement isThereMoreElement = tmpXmlDoc.CreateElement("IsThereMore");
                isThereMoreElement.InnerText = IsThereMore.ToString();
                root.AppendChild(isThereMoreElement);
            }
            else
            {
                XmlElement root = tmpXmlDoc.CreateElement(string.Empty, "root", string.Empty);
                tmpXmlDoc.AppendChild(root);
                foreach (string path in lstFilesPath)
                {
                    XmlElement files = tmpXmlDoc.CreateElement("items");
                    files.SetAttribute("path", path);
                    root.AppendChild(files);
                }
                // The marker and IsThereMore are handled the same way as in the zero-or-one-path
                // branch.
                ulong backupMarker = (ulong)lastMarker;
                if (!IsThereMore)
                {
                    backupMarker = ulong.MaxValue;
                }
                XmlElement nextMarker = tmpXmlDoc.CreateElement("Marker");
                nextMarker.InnerText = ToBase64(backupMarker.ToString());
                root.AppendChild(nextMarker);
                XmlElement isThereMoreElement = tmpXmlDoc.CreateElement("IsThereMore");
                isThereMoreElement.InnerText = IsThereMore.ToString();
                root.AppendChild(isThereMoreElement);
            }
            return tmpXmlDoc.InnerXml;
        }

        /// <summary>
        /// ASCII encoding here and UTF-8 decoding in FromBase64 give identical bytes for the digit
        /// strings used as markers.
        /// </summary>
        public static string ToBase64(string text)
        {
            try
            {
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on text that is not valid Base64, and
        /// ParseRequest catches it and falls back to marker 0.
        /// </summary>
        public static string FromBase64(string text)
        {
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            catch (Exception e)
            {
                throw e;
            }
        }



        /// <summary>
        /// Holds the current request's query, marker and limit, and is reused across ListFiles
        /// calls on the same instance.
        /// </summary>
        public class PendingQuery
        {
            public string Query { get; set; }
            public long Marker { get; set;}
            public int Limit { get; set; }
            public bool IsThereMore { get; set;}
        }

        // Results of the list files from the call
        public class ListResponse
        {
            public string ItemsXML { get; set; }
            public DalvoniaErrorCodes ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        List<ListFilesForView.FileInfoItem> _items;
        DalvoniaErrorCodes _errorCode;
        string _errorMessage;
        PendingQuery _pendingQuery;
        DalvoniaBackupManager _backupManager;
    }

}
