using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvoniaSharedLib.OCR
{
    /// <summary>
    /// Counts the pages OCR will read in a file: the page objects of a PDF, 1 for any other file
    /// (an image is one page).
    /// </summary>
    public class PageCounter
    {
        private static readonly object oInstanceLock = new object();
        private static PageCounter oInstance;
        private static readonly Regex rxPdfPage = new Regex(@"/Type\s*/Page(?![A-Za-z])", RegexOptions.Compiled);

        public static PageCounter GetInstance()
        {
            lock (oInstanceLock)
            {
                if (oInstance == null)
                {
                    oInstance = new PageCounter();
                }
                return oInstance;
            }
        }

        public int GetPageCount(string sPath)
        {
            if (!String.Equals(Path.GetExtension(sPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            // Latin-1 keeps every byte as one character, so the PDF's keywords can be matched in
            // its binary text.
            string sText = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(sPath));
            int nPages = rxPdfPage.Matches(sText).Count;
            return nPages > 0 ? nPages : 1;
        }
    }
}
