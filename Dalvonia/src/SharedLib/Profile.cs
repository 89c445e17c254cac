namespace DalvoniaSharedLib
{
    /// <summary>
    /// The selection profile of the process; s_DataSource names the files it is read from.
    /// </summary>
    public class Profile
    {
        public static XmlProfileDataSource s_DataSource;
    }
}
