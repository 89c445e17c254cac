/*
 * Keeps the client's file filters in step with a filters XML it receives. ApplyFilters parses the
 * new XML and the previously saved copy into dictionaries keyed by a hash of each filter's path,
 * merging filters that share a key, and then compares the two. When they differ, it writes the
 * filters in a rewritten format to one file, saves the raw XML as the new saved copy and reports
 * that a restart is needed. The two dictionaries are instance state, and LoadFilters must fill
 * them before CompareFilters or SaveFilters runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using DalvoniaSharedLib;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleFilters
    {
        /// <summary>
        /// Both dictionaries start empty, so when no saved file exists, any non-empty new filter
        /// set compares as changed.
        /// </summary>
        public InvisibleFilters()
        {
            _newFilters = new SortedDictionary<ulong, Filter>();
            _oldFilters = new SortedDictionary<ulong, Filter>();
        }

        /// <summary>
        /// Returns true whenever it finishes; parse and write errors are thrown, not returned. When
        /// the filters are unchanged, both needRestart and shouldRunNow stay false. Otherwise
        /// shouldRunNow follows forcerunbackup under root/filters: absent means true, and only the
        /// exact text "true" counts as true.
        /// </summary>
        public bool ApplyFilters(string newFiltersXml, out bool needRestart, out bool shouldRunNow)
        {
            needRestart = false;
            shouldRunNow = false;
            LoadFilters(newFiltersXml);

            if (CompareFilters() == PolicyErrors.Success)
            {
                // No need to apply
                return true;
            }

            needRestart = true;
            // Apply it
            SaveFilters();

            // The raw XML is saved only after the rewritten filters file, and LoadSavedSelections
            // reads this copy on the next call.
            XmlDocument xmlDocNew = new XmlDocument();
            xmlDocNew.LoadXml(newFiltersXml);
            Settings.SaveXml(xmlDocNew, Settings.GetInstance()._DalvoniaPaths.InvisibleClientFiltersPath);
            
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(newFiltersXml);
                var runBackupNowNode = xmlDoc.SelectSingleNode("root/filters/forcerunbackup");
                if (runBackupNowNode == null)
                {
                    shouldRunNow = true;
                }
                else
                {
                    shouldRunNow = runBackupNowNode.InnerText.CompareTo("true") == 0;
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Writes the merged new filters in ascending key order under a Filters root, with
        /// capitalised attribute names. MaskType becomes "2" for any positive value and "0"
        /// otherwise, so the -1 used for a missing masktype is written as "0". Size is left out
        /// when it holds ulong.MaxValue and Date when it is 0, which matches the defaults
        /// ParseFiltersXML assigns to missing attributes.
        /// </summary>
        private void SaveFilters()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement(string.Empty, "Filters", string.Empty);
            xmlDoc.AppendChild(root);

            foreach (KeyValuePair<ulong, Filter> filter in _newFilters)
            {
                XmlElement filterNode = xmlDoc.CreateElement("Filter");

                XmlAttribute path = xmlDoc.CreateAttribute("Path");
                path.Value = filter.Value.Path;
                filterNode.Attributes.Append(path);

                XmlAttribute mask = xmlDoc.CreateAttribute("Mask");
                mask.Value = filter.Value.Mask;
                filterNode.Attributes.Append(mask);

                XmlAttribute maskType = xmlDoc.CreateAttribute("MaskType");
                maskType.Value = (filter.Value.MaskType > 0) ? "2" : "0";
                filterNode.Attributes.Append(maskType);

                XmlAttribute regex = xmlDoc.CreateAttribute("isRegEx");
                regex.Value = filter.Value.IsRegEx ? "1" : "0";
                filterNode.Attributes.Append(regex);

                if (filter.Value.SizeFilter < ulong.MaxValue)
                {
                    XmlAttribute size = xmlDoc.CreateAttribute("Size");
                    size.Value = filter.Value.SizeFilter.ToString();
                    filterNode.Attributes.Append(size);
                }

                if (filter.Value.DateFilterAsFileTime > 0)
                {
                    XmlAttribute date = xmlDoc.CreateAttribute("Date");
                    date.Value = filter.Value.DateFilterAsFileTime.ToString();
                    filterNode.Attributes.Append(date);
                }

                // Each save gives every filter a new 32-hex-digit ID, so IDs do not carry over
                // from one save to the next.
                XmlAttribute id = xmlDoc.CreateAttribute("ID");
                id.Value = System.Guid.NewGuid().ToString("N");
                filterNode.Attributes.Append(id);

                root.AppendChild(filterNode);
            }

            xmlDoc.AppendChild(root);
            Settings.SaveXml(xmlDoc, Settings.GetInstance()._DalvoniaPaths.FiltersPath);
        }

        /// <summary>
        /// Must run before CompareFilters and SaveFilters because it fills both dictionaries. Null
        /// or empty XML is rejected before any parsing starts.
        /// </summary>
        void LoadFilters(string filtersXml)
        {
            if (string.IsNullOrEmpty(filtersXml))
            {
                throw new Exception("Malformed request");
            }

            _newFilters = ParseFiltersXML(filtersXml);
            LoadSavedSelections();
        }

        /// <summary>
        /// Reports a change when the counts differ or when any new filter has no equal among the
        /// old ones. Equality compares every field, with the path matched case-insensitively.
        /// </summary>
        PolicyErrors CompareFilters()
        {
            var oldFiltersList = _oldFilters.Values;
            var newFiltersList = _newFilters.Values;
            IEnumerable<Filter> differences = newFiltersList.Except(oldFiltersList);
            if (_newFilters.Count() != _oldFilters.Count()|| differences.Any())
            {
                return PolicyErrors.FiltersChanged;
            }
            return PolicyErrors.Success;
        }

        /// <summary>
        /// Loads the saved filters into _oldFilters. When the file is missing or empty, the
        /// dictionary keeps what it already holds, which is nothing on a fresh instance.
        /// </summary>
        void LoadSavedSelections()
        {
            if (!File.Exists(Settings.GetInstance()._DalvoniaPaths.InvisibleClientFiltersPath))
            {
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Settings.GetInstance()._DalvoniaPaths.InvisibleClientFiltersPath);
            if (string.IsNullOrEmpty(xmlDoc.OuterXml))
            {
                return;
            }

            _oldFilters = ParseFiltersXML(xmlDoc.OuterXml);
        }

        // Merge to filters for the same path
        private InvisibleFilters.Filter CondenseFilter(Filter savedFilter, Filter newFilter)
        {
            // Returns savedFilter updated in place and keeps its Path and MaskType. When only one
            // of the two filters is a regex, the new filter is dropped and the saved one comes
            // back unchanged.
            if (savedFilter.IsRegEx != newFilter.IsRegEx)
            {
                return savedFilter;
            }

            // Regex masks are joined as alternatives with "|". Wildcard lists are joined with ";"
            // after their trailing separators are trimmed; for example, "*.tmp; " and "*.bak,"
            // become "*.tmp;*.bak".
            savedFilter.Mask = savedFilter.IsRegEx ? 
                string.Format("{0}|{1}", savedFilter.Mask, newFilter.Mask)
                : string.Format("{0};{1}", 
                                savedFilter.Mask.TrimEnd(';', ',', ' '), 
                                newFilter.Mask.TrimEnd(';', ',', ' '));

            // Take the shorter date
            if (savedFilter.DateFilterAsFileTime > newFilter.DateFilterAsFileTime &&
                newFilter.DateFilterAsFileTime != 0)
            {
                // A zero new date is ignored, and a zero saved date is never replaced because 0 is
                // never greater. Example: saved 500 and new 300 give 300, while saved 0 and new
                // 300 stay 0.
                savedFilter.DateFilterAsFileTime = newFilter.DateFilterAsFileTime;
            }

            // Take the bigger size
            if (savedFilter.SizeFilter < newFilter.SizeFilter &&
                newFilter.SizeFilter != ulong.MaxValue)
            {
                // A new ulong.MaxValue, the no-size default, never replaces the saved size, and a
                // saved ulong.MaxValue is never lowered. Example: saved 100 and new 200 give 200,
                // while saved 100 and new MaxValue stay 100.
                savedFilter.SizeFilter = newFilter.SizeFilter;
            }

            return savedFilter;
        }

        // Parse the list of filters in file to a hashtable of filters
        private SortedDictionary<ulong, Filter> ParseFiltersXML(string filtersXml)
        {
            SortedDictionary<ulong, Filter> filters = new SortedDictionary<ulong, Filter>();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(filtersXml);
            // Reads the /root/filters/filter elements. Elements with no attributes are skipped,
            // but one lacking a path throws, and so does a non-numeric masktype, size or date.
            XmlNodeList filtersList = xmlDoc.SelectNodes("/root/filters/filter");
            if(filtersList == null)
            {
                throw new Exception("Malformed request");
            }

            foreach(XmlNode filterNode in filtersList)
            {
                if (filterNode.Attributes == null || filterNode.Attributes.Count == 0) continue;
                Filter newFilter = new Filter();
                XmlAttribute filterPath = filterNode.Attributes["path"];
                newFilter.Path = filterPath == null ? "" : filterPath.Value;
                if (string.IsNullOrEmpty(newFilter.Path))
                {
                    throw new Exception("No path specified for filter");
                }

                XmlAttribute filterMask = filterNode.Attributes["mask"];
                newFilter.Mask = filterMask == null ? "" : filterMask.Value;

                XmlAttribute maskType = filterNode.Attributes["masktype"];
                // Missing attributes get defaults: masktype -1, regex false, size ulong.MaxValue
                // and date 0.
                newFilter.MaskType = maskType == null ? -1 : Convert.ToInt32(maskType.Value);

                XmlAttribute filterRegEx = filterNode.Attributes["regex"];
                newFilter.IsRegEx = filterRegEx != null && (filterRegEx.Value == "1");

                XmlAttribute filterSizeFilter = filterNode.Attributes["size"];
                newFilter.SizeFilter = filterSizeFilter == null ? ulong.MaxValue :
                    Convert.ToUInt64(filterSizeFilter.Value);

                XmlAttribute filterDateFilter = filterNode.Attributes["date"];
                newFilter.DateFilterAsFileTime = filterDateFilter == null ? 0 :
                    Convert.ToUInt64(filterDateFilter.Value);

                // Condense similar filters into one
                ulong hash = Platform.ComputeHash(newFilter.Path);
                // When two elements' paths hash to the same key, the later element's values are
                // folded into the earlier filter through CondenseFilter, and only the merged
                // filter stays under that key.
                if (filters.ContainsKey(hash))
                {
                    Filter savedFilter = filters[hash];
                    newFilter = CondenseFilter(savedFilter, newFilter);
                }

                filters[hash] = newFilter;
            }

            return filters;
        }

        /// <summary>
        /// One filter rule. Equals compares all six properties, with the path matched
        /// case-insensitively, while the hash code uses only Path.
        /// </summary>
        public class Filter : IEquatable<Filter>
        {
            public string Path { get; set; }
            public string Mask { get; set; }
            public bool IsRegEx { get; set; }
            public ulong SizeFilter { get; set; }
            public ulong DateFilterAsFileTime { get; set; }
            public int MaskType { get; set; }

            public bool Equals(Filter other)
            {
                if (other == null)
                {
                    return false;
                }

                return (string.Compare(Path, other.Path, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0)
                       && Mask == other.Mask && IsRegEx == other.IsRegEx 
                       && SizeFilter == other.SizeFilter 
                       && DateFilterAsFileTime == other.DateFilterAsFileTime
                       && MaskType == other.MaskType;
            }

            public override int GetHashCode()
            {
                if (Path != null)
                {
                    return Path.GetHashCode();
                }
                return 0;
            }
        }

        /// <summary>
        /// Filters from the incoming XML and from the saved copy, each keyed by
        /// Platform.ComputeHash of its path.
        /// </summary>
        private SortedDictionary<ulong, Filter> _newFilters;
        private SortedDictionary<ulong, Filter> _oldFilters;
    }
}
