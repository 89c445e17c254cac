/*
 * Pairs a path and a name with the smart-selection kind they belong to.
 */
namespace DalvoniaDataManager
{
    public class ColdStorageDataObject
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public DalvoniaData dataType { get; set; }
    }
}
