namespace DalvoniaSharedLib
{
    /// <summary>
    /// Where the selection profile comes from: the policy file and the smart-selection data file.
    /// </summary>
    public class XmlProfileDataSource
    {
        public string sPolicyXMLFilePath { get; private set; }
        public string sSmartSelectionsFilePath { get; private set; }

        public XmlProfileDataSource(string sPolicyXMLPath, string sSmartSelectionsPath)
        {
            sPolicyXMLFilePath = sPolicyXMLPath;
            sSmartSelectionsFilePath = sSmartSelectionsPath;
        }
    }
}
