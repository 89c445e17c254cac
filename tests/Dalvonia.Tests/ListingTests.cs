/*
 * Tests that run listfiles and listversions requests against an in-process OnlineTestService
 * loaded with a catalog of three files. The output is checked by counting "<items path=" entries,
 * by the shape of the versions XML, and by the error text and exit code. Two of the tests pass the
 * directory path once with a trailing slash and once without. One test also calls
 * InvisibleListVersions directly to show that one handler can serve several requests.
 */
using System.Text.RegularExpressions;
using Dalvonia.InvisibleConfig;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    [Collection("Settings")]
    public class ListingTests
    {
        /// <summary>
        /// Modification date shared by every catalog version; c.txt's second and third versions add
        /// 10 and 20 to it.
        /// </summary>
        const long nDate = 133000000000000000;

        /// <summary>
        /// a.txt and b.txt have one version each, and b.txt carries flags 256, the entry that
        /// show_deleted hides in the test below. sub/c.txt has three versions, sized 10, 11 and 12
        /// by OnlineTestService.sFile.
        /// </summary>
        static string sCatalog()
        {
            return OnlineTestService.sFile("/home/me/docs/a.txt", "0", nDate) + OnlineTestService.sFile("/home/me/docs/b.txt", "256", nDate)
                + OnlineTestService.sFile("/home/me/docs/sub/c.txt", "0", nDate, nDate + 10, nDate + 20);
        }

        static int nItems(string sOutput)
        {
            // Counts listed entries by their opening text, which is enough to tell two results
            // from three.
            return Regex.Matches(sOutput, "<items path=").Count;
        }

        [Fact]
        public void ListFilesDropsDeletedEntriesUnlessAskedFor()
        {
            using (OnlineTestService oService = new OnlineTestService(sCatalog(), true))
            {
                string sOut;
                Assert.Equal(0, TestRun.nRunRequest(oService.sDir, "listfiles", "<root><list><path>/home/me/docs/</path><show_deleted>0</show_deleted></list></root>", out sOut));
                // With show_deleted 0 only two entries come back, so b.txt is left out.
                Assert.Equal(2, nItems(sOut));
                // Size 10 is the size that sFile gives to the first version.
                Assert.Contains("<items path=\"/home/me/docs/a.txt\" size=\"10\" flags=\"0\" date=\"" + nDate + "\" />", sOut);
                Assert.Equal(0, TestRun.nRunRequest(oService.sDir, "listfiles", "<root><list><path>/home/me/docs</path><show_deleted>1</show_deleted></list></root>", out sOut));
                // With show_deleted 1 the hidden entry is counted too, giving three.
                Assert.Equal(3, nItems(sOut));
            }
        }

        [Fact]
        public void ListVersionsGivesTheArrayShapeForOneVersionAndTheRootShapeForMore()
        {
            using (OnlineTestService oService = new OnlineTestService(sCatalog(), true))
            {
                string sOut;
                Assert.Equal(0, TestRun.nRunRequest(oService.sDir, "listversions", "<root><list><path>/home/me/docs/a.txt</path></list></root>", out sOut));
                // A single version comes back as child elements marked json:Array="true", so it
                // still converts to a JSON array.
                Assert.Contains("json:Array=\"true\"", sOut);
                Assert.Contains("<version_number>1</version_number><size>10</size>", sOut);
                Assert.Equal(0, TestRun.nRunRequest(oService.sDir, "listversions", "<root><list><path>/home/me/docs/sub/c.txt</path></list></root>", out sOut));
                // Several versions come back as attributes under root, newest first: version 3 has
                // size 10+2=12.
                Assert.Contains("<root><versions version_number=\"3\" size=\"12\"", sOut);
                Assert.Equal(3, Regex.Matches(sOut, "<versions version_number=").Count);
            }
        }

        [Fact]
        public void UnknownPathGivesTheServiceErrorWithNoItems()
        {
            using (OnlineTestService oService = new OnlineTestService(sCatalog(), true))
            {
                string sOut;
                Assert.Equal(1, TestRun.nRunRequest(oService.sDir, "listfiles", "<root><list><path>/home/me/none</path></list></root>", out sOut));
                // The service's error name, its code in parentheses and its message are passed
                // through, with exit code 1.
                Assert.Contains("PathNotFound (120) Path not found", sOut);
                Assert.Equal(0, nItems(sOut));
                Assert.Equal(1, TestRun.nRunRequest(oService.sDir, "listversions", "<root><list><path>/home/me/docs/x.txt</path></list></root>", out sOut));
                Assert.Contains("PathNotFound (120)", sOut);
                // The same handler answers a later request with that request's outcome alone.
                InvisibleListVersions oVersions = new InvisibleListVersions();
                // x.txt is not in the catalog, so this first call fails and leaves an error
                // outcome behind.
                oVersions.ListFiles("<root><list><path>/home/me/docs/x.txt</path></list></root>");
                InvisibleListVersions.ListResponse oResponse = oVersions.ListFiles("<root><list><path>/home/me/docs/a.txt</path></list></root>");
                Assert.Equal(DalvoniaErrorCodes.NoError, oResponse.ErrorCode);
                Assert.Equal("", oResponse.ErrorMessage);
                Assert.Contains("<version_number>1</version_number>", oResponse.ItemsXML);
            }
        }

        [Fact]
        public void ListingWithoutMachineInfoFails()
        {
            // No machine info is saved when bActivated is false, so the request stops before it
            // reaches the service.
            using (OnlineTestService oService = new OnlineTestService(sCatalog(), false))
            {
                string sOut;
                Assert.Equal(1, TestRun.nRunRequest(oService.sDir, "listfiles", "<root><list><path>/home/me/docs</path></list></root>", out sOut));
                Assert.Contains("Failed Loading Device Information", sOut);
            }
        }
    }
}
