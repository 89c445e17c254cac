using DalvoniaSharedLib;

namespace Core.OCR
{
    /// <summary>
    /// The languages OCR reads; the language used is AppConfig:OCRLanguage.
    /// </summary>
    public class Languages
    {
        public enum LanguagesEnum
        {
            English = 0,
            French = 1,
            German = 2,
            Spanish = 3,
            Italian = 4,
            Portuguese = 5,
            Dutch = 6
        }

        /// <summary>
        /// The configured OCR language; English when the setting is missing or unknown.
        /// </summary>
        public static LanguagesEnum eConfiguredLanguage()
        {
            return Settings.GetInstance().eGetAppConfigEnum("AppConfig:OCRLanguage", LanguagesEnum.English);
        }
    }
}
