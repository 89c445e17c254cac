/*
 * Holds one shared instance each of the logger, the core settings, the versioning manager, the
 * common settings and CSHandler; each is created when the class is first used and is then shared
 * by every caller.
 */
namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// Process-wide objects of the client's core.
    /// </summary>
    public static class CoreStaticMembers
    {
        public static Logger ologger = new Logger();
        public static CoreSettings oSettings = new CoreSettings();
        public static Dalvonia.Versioning.VersioningManager oVersioningManager = new Dalvonia.Versioning.VersioningManager();
        public static CommonSettings oCommonSettings = new CommonSettings();
        public static CSHandler oCSHandler = new CSHandler();
    }
}
