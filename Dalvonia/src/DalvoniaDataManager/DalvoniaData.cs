/*
 * A flags enum of smart selections, so several can be combined with | and tested with &; None is
 * the empty set.
 */
using System;

namespace DalvoniaDataManager
{
    /// <summary>
    /// The smart selections, one bit each.
    /// </summary>
    [Flags]
    public enum DalvoniaData
    {
        None = 0,
        Desktop = 1,
        EmailMessages = 2,
        OfficeDocuments = 4,
        Pictures = 8,
        Music = 16,
        Videos = 32,
        Office = 64,
        FavoritesBookmarks = 128,
        Financial = 256,
        Miscellaneous = 512,
        Books = 1024,
        ColdStorage = 2048
    }
}
