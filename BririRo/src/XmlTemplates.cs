/*
 * Holds composite format strings for XML response messages of several types. The full messages
 * wrap a Response element in OnlineApi, with {0} filling the GUID and {1} the Response id. Two
 * fragments describe single File elements and have no wrapper, so they fit the raw {2} slot of a
 * header template. Element values sit in CDATA sections, so characters such as < and & pass
 * through unescaped.
 */
using System;

namespace BririRo
{
    class XmlTemplates
    {
        /// <summary>
        /// Placeholders {2} to {4} go into single-quoted attributes rather than CDATA, while {5} to
        /// {8} describe one File.
        /// </summary>
        public static string UploadProgress = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='UploadProgress' id='{1}' Speed='{2}' Count='{3}' isVerify='{4}'>" +
         "<File><Path><![CDATA[{5}]]></Path><CompletedSize><![CDATA[{6}]]></CompletedSize>" +
         "<TotalSize><![CDATA[{7}]]></TotalSize><SystemFile><![CDATA[{8}]]></SystemFile></File></Response></OnlineApi>";

        public static string StartupInfo = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='StartupInfo' id='{1}'><ProcessId><![CDATA[{2}]]></ProcessId></Response></OnlineApi>";

        /// <summary>
        /// {2} is raw markup, not CDATA, so several File fragments can be concatenated into it.
        /// </summary>
        public static string CompleteHeader = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='UploadComplete' id='{1}'>{2}</Response></OnlineApi>";

        /// <summary>
        /// {2} sits between FileGUID and Success without CDATA, so it can add whole elements or
        /// stay empty.
        /// </summary>
        public static string UploadFileComplete = "<File><Path><![CDATA[{0}]]></Path><FileGUID><![CDATA[{1}]]></FileGUID>"+
        "{2}<Success><![CDATA[{3}]]></Success><ErrorCode><![CDATA[{4}]]></ErrorCode><Flags><![CDATA[{5}]]></Flags>"+
        "<SystemFile><![CDATA[{6}]]></SystemFile><FileSize><![CDATA[{7}]]></FileSize>"+
        "<MDate><![CDATA[{8}]]></MDate><CachePath><![CDATA[{9}]]></CachePath></File>";

        public static string SpeedInfo = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='SpeedInfo' id='{1}'>"+
        "<DownloadSpeed><![CDATA[{2}]]></DownloadSpeed><UploadSpeed><![CDATA[{3}]]></UploadSpeed>"+
        "</Response></OnlineApi>";

        public static string QueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='QueueComplete' id='{1}'></Response></OnlineApi>";

        public static string CheckDeDuplicationFailed = "<File><Path><![CDATA[{0}]]></Path><FileGUID><![CDATA[{1}]]></FileGUID>"+
        " <SourceFolder><![CDATA[{2}]]></SourceFolder> <ErrorCode><![CDATA[{3}]]></ErrorCode><FileID><![CDATA[{4}]]></FileID></File>";

        public static string CheckDeDuplicationFailedHeader = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='CheckDeDuplicationFailed' id='{1}'>{2}</Response></OnlineApi>";

        public static string CheckDeDupQueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='DedupQueueComplete' id='{1}'></Response></OnlineApi>";

        public static string NewFolderQueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='NewFolderQueueComplete' id='{1}'></Response></OnlineApi>";

        public static string RemoteSyncComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='RemoteSyncComplete' id='{1}'>"+
        "<Success><![CDATA[{2}]]></Success>"+
        "<FromStart><![CDATA[{3}]]></FromStart>"+
        "<UpdateRun><![CDATA[{4}]]></UpdateRun>"+
        "</Response></OnlineApi>";
    }
}
