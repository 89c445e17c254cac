namespace DalvoniaSharedLib
{
    /// <summary>
    /// The editions AppConfig:EditionMode names.
    /// </summary>
    public static class EditionMode
    {
        public const int EditionMode_Standard = 0;
        public const int EditionMode_Plus = 1;
    }
}
