/*
 * Test helper that makes a fresh temp folder for each test and calls Program.Main directly,
 * capturing what it prints. nRun puts the data-path option first, and nRunRequest writes a request
 * XML before it calls nRun.
 */
using System;
using System.IO;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Runs the client's start in-process with a data folder of the test's own.
    /// </summary>
    static class TestRun
    {
        public static string sNewFolder()
        {
            string sFolder = Path.Combine(Path.GetTempPath(), "dalvonia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sFolder);
            return sFolder;
        }

        /// <summary>
        /// Absolute paths start with "/", which the parser reads as an option: they are quoted.
        /// </summary>
        public static string Q(string sValue)
        {
            return "'" + sValue + "'";
        }

        public static int nRun(string sDataDir, out string sOutput, params string[] arrArgs)
        {
            // The two extra slots hold -datapath and its quoted folder, and the caller's arguments
            // follow from index 2.
            string[] arrAll = new string[arrArgs.Length + 2];
            arrAll[0] = "-datapath";
            arrAll[1] = Q(sDataDir);
            arrArgs.CopyTo(arrAll, 2);
            TextWriter oOld = Console.Out;
            StringWriter oWriter = new StringWriter();
            Console.SetOut(oWriter);
            try
            {
                return Program.Main(arrAll);
            }
            finally
            {
                // The finally block restores the console and fills sOutput even when Main throws,
                // so later tests do not print into a stale writer.
                Console.SetOut(oOld);
                sOutput = oWriter.ToString();
            }
        }

        public static int nRunRequest(string sDataDir, string sCommand, string sXml, out string sOutput)
        {
            // The request file goes in the data folder's parent, named "<folder>-<command>.xml",
            // so it lies outside the data folder.
            string sFile = Path.Combine(sDataDir, "..", Path.GetFileName(sDataDir) + "-" + sCommand + ".xml");
            File.WriteAllText(sFile, sXml);
            return nRun(sDataDir, out sOutput, "-" + sCommand, Q(Path.GetFullPath(sFile)));
        }
    }
}
