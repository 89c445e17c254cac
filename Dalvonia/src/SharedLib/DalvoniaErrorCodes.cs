namespace DalvoniaSharedLib
{
    /// <summary>
    /// Error codes shared by the client, its plug-ins and the online service. NoError, Success and
    /// ERR_SUCCESS are the same value 0, because the service's "0" means success to every caller.
    /// </summary>
    public enum DalvoniaErrorCodes
    {
        NoError = 0,
        Success = 0,
        ERR_SUCCESS = 0,
        GeneralError = 1,
        ExceptionOccurred = 2,
        FileNotFound = 3,
        FileSystemError = 4,
        ERR_GENERAL_Argument = 5,
        ServerConnectionFailed = 6,
        AccountIsDeactivated = 100,
        ActivationNeedsEmailConfirmation = 101,
        BackupItemDeleted = 102,
        BackupPaused = 103,
        CacheFormatInvalid = 104,
        ComputerAddedToOfflineEmptyBackup = 105,
        ComputerAddedToOnlineEmptyBackup = 106,
        ComputerRemovedNotifiedServer = 107,
        DalvoniaCPUCapacityReached = 108,
        DalvoniaServerCapacityReached = 109,
        FailedLinkCompAddOnlineEmptyBackup = 110,
        GUIDIsOutOfValidRange = 111,
        ImportProcCreateActivationFolders = 112,
        InfoInImportProcIsNull = 113,
        InvalidMachineGUID = 114,
        InvisibleLinkDataConfigNotFound = 115,
        LimitedDeviceCapacityReached = 116,
        MachineIsNotActivated = 117,
        VerifyActivationFailed = 118,
        WrongEmailOrPassword = 119,
        PathNotFound = 120,
        FileAlreadyRestored = 121
    }
}
