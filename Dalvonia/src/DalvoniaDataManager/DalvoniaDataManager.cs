/*
 * Loads the smart-selection XML file named in CoreSettings and turns each Object under the Data
 * element whose type names the requested selection into a ZDataObj. The mask and mask type come
 * from the Object's attributes, and each Path child becomes a ZPath rooted at the user's profile
 * folder. The file is loaded again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;

namespace DalvoniaDataManager
{
    /// <summary>
    /// Resolves smart selections to paths and masks from the shipped smart-selection data, where
    /// each path is relative to the user's home folder.
    /// </summary>
    public class DalvoniaDataManager
    {
        public List<ZDataObj> GetDataObject(DalvoniaData dataType)
        {
            List<ZDataObj> lstObjects = new List<ZDataObj>();
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(CoreStaticMembers.oSettings.SmartSelectionsFilePath);
            string sHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The type attribute is matched against the enum's name, e.g. type='Pictures' for
            // DalvoniaData.Pictures; when nothing matches, the list comes back empty.
            foreach (XmlNode xnObject in xDoc.SelectNodes("SmartSelections/Data[@type='" + dataType + "']/Object"))
            {
                ZDataObj oObject = new ZDataObj();
                oObject.Mask.stMask = xnObject.Attributes["mask"] == null ? "" : xnObject.Attributes["mask"].Value;
                // Only the exact text "include" gives an include mask; a missing or different
                // value gives exclude.
                oObject.Mask.type = (xnObject.Attributes["masktype"] != null && xnObject.Attributes["masktype"].Value == "include")
                    ? ZDataObj.ZMask.MaskType.include_mask : ZDataObj.ZMask.MaskType.exclude_mask;
                foreach (XmlNode xnPath in xnObject.SelectNodes("Path"))
                {
                    ZDataObj.ZPath oPath = new ZDataObj.ZPath();
                    // Relative text such as "Pictures" lands under the profile folder, while a
                    // rooted path such as "C:\Data" is kept as it is by Path.Combine.
                    oPath.stPath = Path.Combine(sHome, xnPath.InnerText);
                    // Subfolders are included unless a sub attribute is present and is not "1".
                    oPath.bIncludeSub = xnPath.Attributes["sub"] == null || xnPath.Attributes["sub"].Value == "1";
                    oPath.LibraryID = xnPath.Attributes["library"] == null ? "" : xnPath.Attributes["library"].Value;
                    oPath.IsLibrary = oPath.LibraryID != "";
                    oObject.DataPaths.Add(oPath);
                }
                lstObjects.Add(oObject);
            }
            return lstObjects;
        }
    }
}
