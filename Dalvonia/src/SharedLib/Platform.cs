namespace DalvoniaSharedLib
{
    public static class Platform
    {
        /// <summary>
        /// A 64-bit hash of a path, the same for every casing of it: the first eight bytes of the
        /// MD5 of its lower-case UTF-8 text.
        /// </summary>
        public static ulong ComputeHash(string sText)
        {
            return HashGenerator.sComputeHashForString(sText, false);
        }

        /// <summary>
        /// The hash the online service indexes a backed-up path by: the path with forward slashes
        /// and no drive colon, as the caller gives it, without a trailing slash.
        /// </summary>
        public static ulong ComputeHashEx(string sPath)
        {
            return ComputeHash((sPath ?? "").TrimEnd('/'));
        }
    }
}
