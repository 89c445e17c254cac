namespace DalvoniaSharedLib
{
    /// <summary>
    /// A rule for one location (a folder or a file) read from the data XML.
    /// </summary>
    public class SignleDirRuleItem : RuleItem
    {
        public SignleDirRuleItem(string sRulePath, bool bExcludeRule)
            : base(sRulePath, bExcludeRule)
        {
        }
    }
}
