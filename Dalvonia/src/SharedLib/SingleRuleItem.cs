using DalvoniaDataManager;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// A rule of a data selection: a path with its smart-selection data type, library, recursion
    /// and whether it goes to cold storage.
    /// </summary>
    public class SingleRuleItem : RuleItem
    {
        public DalvoniaData DataType { get; private set; }
        public bool IsLibrary { get; private set; }
        public string LibraryID { get; private set; }
        public RuleType Type { get; private set; }
        public bool IsCold { get; private set; }

        public SingleRuleItem(string sRulePath, bool bExcludeRule, DalvoniaData dataType, bool bIsLibrary, string sLibraryID, RuleType type, bool bIsCold = false)
            : base(sRulePath, bExcludeRule)
        {
            DataType = dataType;
            IsLibrary = bIsLibrary;
            LibraryID = sLibraryID;
            Type = type;
            IsCold = bIsCold;
        }

        public string sIncludedMask
        {
            get { return string.Join(";", lstIncludedExtensions.ToArray()); }
        }

        public string sExcludedMask
        {
            get { return string.Join(";", lstExcludedExtensions.ToArray()); }
        }
    }
}
