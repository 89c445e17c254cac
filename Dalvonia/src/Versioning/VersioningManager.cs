using System.Collections.Generic;

namespace Dalvonia.Versioning
{
    /// <summary>
    /// The versioning rules of the client: the extensions (as the rules file writes them, e.g.
    /// ".doc") whose files get versions at their own interval.
    /// </summary>
    public class VersioningManager
    {
        public Dictionary<string, BackupInterval> DicSpecialRulesExetinsions { get; private set; }

        public VersioningManager()
        {
            DicSpecialRulesExetinsions = new Dictionary<string, BackupInterval>();
        }
    }
}
