using Core.OCR;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Checks the data selection's scan applies to a file; OCRValidator decides which files go to
    /// OCR.
    /// </summary>
    public class DataSelectionScaner
    {
        /// <summary>
        /// A file is read by OCR when the account backs up with OCR and its extension is in the
        /// account's OCR list; the language is the configured OCR language.
        /// </summary>
        public class OCRValidator
        {
            public bool ISOCRFile(string sPath, out Languages.LanguagesEnum eLanguage)
            {
                eLanguage = Languages.eConfiguredLanguage();
                return Settings.GetInstance()._OnlineSettings.IsOCRFile(sPath);
            }
        }
    }
}
