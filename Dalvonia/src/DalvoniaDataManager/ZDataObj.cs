/*
 * Describes one smart-selection object: a list of ZPath entries, each with subfolder and library
 * settings, and one ZMask holding a file pattern and whether it includes or excludes.
 */
using System.Collections.Generic;

namespace DalvoniaDataManager
{
    /// <summary>
    /// The paths and the mask of one smart-selection object.
    /// </summary>
    public class ZDataObj
    {
        public class ZMask
        {
            public enum MaskType
            {
                include_mask,
                exclude_mask
            }

            public string stMask { get; set; }
            public MaskType type { get; set; }
        }

        public class ZPath
        {
            public enum PathType
            {
                Folder = 0,
                File = 1
            }

            public string stPath { get; set; }
            public bool bIncludeSub { get; set; }
            public bool IsLibrary { get; set; }
            public string LibraryID { get; set; }
            public PathType type { get; set; }
        }

        public List<ZPath> DataPaths { get; set; }
        public ZMask Mask { get; set; }

        /// <summary>
        /// Starts with no paths and an empty exclude mask, so Mask and DataPaths are never null;
        /// DalvoniaDataManager writes into Mask right after construction and depends on this.
        /// </summary>
        public ZDataObj()
        {
            DataPaths = new List<ZPath>();
            Mask = new ZMask { stMask = "", type = ZMask.MaskType.exclude_mask };
        }
    }
}
