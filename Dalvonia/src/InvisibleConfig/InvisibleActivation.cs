/*
 * Runs a device activation with no user input. An XML request supplies an account token and a
 * device token, and ActivateMachine passes them to an ActivationManager. The manager reports back
 * through two events wired in the constructor, and both handlers write the shared
 * _lastActivationError field. ActivateMachine reads that field after each call, so a result counts
 * only if its event fires before the call returns. When the server reports the machine was added
 * to an online empty backup, the completion handler builds a BackupMahine from the returned
 * parameters and DoImportBackup restores that archive; capacity results can also save a server
 * activation lock file.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using DalvoniaSharedLib;

namespace Dalvonia.InvisibleConfig
{
    /// <summary>
    /// Provides ability to perform activation 
    /// without user input
    /// </summary>
    public class InvisibleActivation
    {
        /// <summary>
        /// Both tokens are set only by ParseRequest, and only after both elements pass their
        /// checks, so a rejected request leaves the values from the previous call in place.
        /// </summary>
        private string AccountToken { get; set; }
        private string DeviceToken { get; set; }

        /// <summary>
        /// Activation manager object to perform actual activation
        /// </summary>
        private ActivationManager _activationManager;

        /// <summary>
        /// Filled by the completion handler in the online empty backup case and read by
        /// DoImportBackup right after; null until that case has occurred on this instance.
        /// </summary>
        private BackupMahine _backedUpMachine;

        /// <summary>
        /// Subscribing here means every ActivationManager call made through this instance reports
        /// into _lastActivationError, including the nested Activate call made from inside the
        /// completion handler.
        /// </summary>
        public InvisibleActivation()
        {
            _activationManager = new ActivationManager();

            _activationManager._actionComplete += _activationManager__actionComplete;

            _activationManager._actionError += _activationManager__actionError;
        }

        /// <summary>
        /// Reads the two tokens from the request. Example:
        /// &lt;root&gt;&lt;activate&gt;&lt;account_token&gt;A&lt;/account_token&gt;&lt;device_token&gt;D&lt;/device_token&gt;&lt;/activate&gt;&lt;/root&gt;
        /// yields AccountToken "A" and DeviceToken "D". Malformed XML makes LoadXml throw an
        /// XmlException, and a missing or empty element throws a plain Exception; ActivateMachine
        /// does not catch either, so they reach its caller.
        /// </summary>
        private void ParseRequest(string xml)
        {
            const string activationTokenLoc = "/root/activate/account_token";
            const string activationCodeLoc = "/root/activate/device_token";

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            XmlNode node = doc.SelectSingleNode(activationTokenLoc);
            // The element must exist and contain text; either failure stops the whole activation
            // before any server call is made.
            if (node == null || String.IsNullOrEmpty(node.InnerText))
            {
                throw new Exception("No account token specified for activation");
            }

            XmlNode actTokenNode = doc.SelectSingleNode(activationCodeLoc);
            if (actTokenNode == null || String.IsNullOrEmpty(actTokenNode.InnerText))
            {
                throw new Exception("No device token specified for activation");
            }

            this.AccountToken = node.InnerText;
            this.DeviceToken = actTokenNode.InnerText;
        }

        /// <summary>
        /// Performs actiavtion and returns the result as an error code
        /// </summary>
        public DalvoniaErrorCodes ActivateMachine(string xml)
        {
            // Parsing comes first, so an exception from it leaves _lastActivationError as the
            // previous activation left it.
            ParseRequest(xml);
            // Cleared before each activation so a code left by an earlier call on the same
            // instance cannot be returned for this one.
            _lastActivationError = DalvoniaErrorCodes.NoError;

            // First step is the server URL lookup; an error event raised here ends the activation
            // before Activate is attempted.
            _activationManager.GetServerURL(AccountToken, AccountToken, "");
            // _lastActivationError, cleared above, only changes if an event fires during the call.
            if (_lastActivationError != DalvoniaErrorCodes.NoError)
            {
                return _lastActivationError;
            }

            // Activate receives the tokens under these keys: the account token fills both Email
            // and Password, and the device token goes in as ActCode.
            Dictionary<string, string> param = new Dictionary<string, string>();
            param["Email"] = AccountToken;
            param["Password"] = AccountToken;
            param["ActCode"] = DeviceToken;

            // There is no reset before this call, so if no event fires during it the result is
            // what the URL lookup left, which is NoError at this point.
            _activationManager.Activate(param);

            // Only this one code is translated for the caller: GUIDIsOutOfValidRange is returned
            // as InvisibleLinkDataConfigNotFound, and every other code passes through unchanged.
            if (_lastActivationError == DalvoniaErrorCodes.GUIDIsOutOfValidRange)
            {
                _lastActivationError = DalvoniaErrorCodes.InvisibleLinkDataConfigNotFound;
            }

            return _lastActivationError;
        }

        // An error has occured during activation
        void _activationManager__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // Stores the code as is; unlike the completion handler it ignores the parameters and
            // never writes the lock file.
            _lastActivationError = errorCode;
        }

        /// <summary>
        /// Shared by ActivateMachine and both event handlers; it carries the outcome of the most
        /// recent event out of the ActivationManager calls.
        /// </summary>
        private DalvoniaErrorCodes _lastActivationError;

        // Activation complete
        void _activationManager__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // Set only by the three capacity codes and checked after the switch to decide whether
            // to write the lock file.
            bool lockServerActivation = false;
            // Set when any step of the online empty backup import throws, which replaces its
            // result with a failure code.
            bool restoreFailed = false;
            // Reset first so that the cases that succeed count as success.
            _lastActivationError = DalvoniaErrorCodes.NoError;
            switch (errorCode)
            {
                // Capacity limits: the code is reported and, on a server install, a lock file is
                // saved after the switch.
                case DalvoniaErrorCodes.LimitedDeviceCapacityReached:
                case DalvoniaErrorCodes.DalvoniaCPUCapacityReached:
                case DalvoniaErrorCodes.DalvoniaServerCapacityReached:
                    lockServerActivation = true;
                    _lastActivationError = errorCode;
                    break;

                // Reported to the caller with no further action.
                case DalvoniaErrorCodes.BackupItemDeleted:
                case DalvoniaErrorCodes.AccountIsDeactivated:
                    _lastActivationError = errorCode;
                    break;

                // Success path for a machine joined to an online backup: the server parameters
                // become a BackupMahine and are imported. A key missing from param makes the
                // indexer throw KeyNotFoundException, which the outer catch turns into
                // FailedLinkCompAddOnlineEmptyBackup, while an unparsable value only falls back to
                // its own default.
                case DalvoniaErrorCodes.ComputerAddedToOnlineEmptyBackup:
                     {
                         try
                         {
                             string backupURL = param["DataURL"];
                             string machineGUID = param["GUID"];
                             string strPlanType = param["PlanType"];
                             OnlineSettings.PlanType planType = OnlineSettings.PlanType.Encrypted;
                             if (!String.IsNullOrEmpty(strPlanType))
                             {
                                 try
                                 {
                                     // Any integer string is accepted and cast, even one matching
                                     // no PlanType member; text such as "abc" throws
                                     // FormatException and falls back to Encrypted.
                                     planType = (OnlineSettings.PlanType)Convert.ToInt32(strPlanType);
                                 }
                                 catch (Exception e)
                                 {
                                     planType = OnlineSettings.PlanType.Encrypted;
                                 }
                             }

                             string strColdCap = param["ColdCap"];
                             ulong coldCap = 0;
                             if (!String.IsNullOrEmpty(strColdCap))
                             {
                                 try
                                 {
                                     // A negative value such as "-1" overflows UInt64 and falls
                                     // back to 0, as does any non-numeric text; the same holds for
                                     // the size fields below.
                                     coldCap = Convert.ToUInt64(strColdCap);
                                 }
                                 catch(Exception e)
                                 {
                                     coldCap = 0;
                                 }
                             }

                             string strComputerUsedStorage = param["UsedComputers"];
                             int usedComps = 0;
                             if (!String.IsNullOrEmpty(strComputerUsedStorage))
                             {
                                 try
                                 {
                                     usedComps = Convert.ToInt32(strComputerUsedStorage);
                                 }
                                 catch(Exception e)
                                 {
                                     usedComps = 0;
                                 }
                             }

                             string strComputersCapacity = param["ComputersCapacity"];
                             int computersCapacity = 0;
                             if (!String.IsNullOrEmpty(strComputersCapacity))
                             {
                                 try
                                 {
                                     computersCapacity = Convert.ToInt32(strComputersCapacity);
                                 }
                                 catch(Exception e)
                                 {
                                     computersCapacity = 0;
                                 }
                             }

                             string compName = param["ComputerName"];
                             string computerName = "";
                             if (!String.IsNullOrEmpty(compName))
                             {
                                 try
                                 {
                                     computerName = compName;
                                 }
                                 catch(Exception e)
                                 {
                                     computerName = "";
                                 }
                             }

                             string strInstantSize = param["BackupSize"];
                             ulong instantSize = 0;
                             if (!String.IsNullOrEmpty(strInstantSize))
                             {
                                 try
                                 {
                                     instantSize = Convert.ToUInt64(strInstantSize);
                                 }
                                 catch(Exception e)
                                 {
                                     instantSize = 0;
                                 }
                             }

                             string strColdSize = param["BackupSizeCold"];
                             ulong coldSize = 0;
                             if (!String.IsNullOrEmpty(strColdSize))
                             {
                                 try
                                 {
                                     coldSize = Convert.ToUInt64(strColdSize);
                                 }
                                 catch(Exception e)
                                 {
                                     coldSize = 0;
                                 }
                             }

                             string lastActivity = param["LastActivity"];
                             DateTime lastActivityDate = DateTime.Now;
                             if (!String.IsNullOrEmpty(lastActivity))
                             {
                                 try
                                 {
                                     // The value is read as a Windows file time and converted to
                                     // local time; an empty or invalid value uses the current time
                                     // instead.
                                     lastActivityDate = DateTime.FromFileTime(Convert.ToInt64(lastActivity));
                                 }
                                 catch(Exception e)
                                 {
                                     lastActivityDate = DateTime.Now;
                                 }
                             }

                             // Stored on the instance because DoImportBackup takes only the
                             // credentials and reads the machine data from this field.
                             this._backedUpMachine = new BackupMahine
                             {
                                 ArchiveURL = backupURL,
                                 MachineGUID = machineGUID,
                                 ColdCap = coldCap,
                                 ComputersCapacity = computersCapacity,
                                 PlanType = planType,
                                 UsedComputers = usedComps,
                                 LastActivity = lastActivityDate,
                                 UsedSpaceColde = coldSize,
                                 UsedSpaceInstant = instantSize,
                                 ComputerName = computerName
                             };

                             // The import result becomes the activation result, so a restore error
                             // code is what ActivateMachine returns.
                             _lastActivationError = DoImportBackup(AccountToken, AccountToken);
                         }
                         catch(Exception e)
                         {
                             restoreFailed = true;
                         }

                         // Returning here skips the lock file check, which could not apply anyway
                         // since lockServerActivation is still false in this case.
                         if (restoreFailed)
                         {
                             _lastActivationError = DalvoniaErrorCodes.FailedLinkCompAddOnlineEmptyBackup;
                             return;
                         }

                         break;
                     }
                
                // Machine joined to an offline backup: the plan and capacity values are parsed,
                // then the account is activated again with an empty ActCode.
                case DalvoniaErrorCodes.ComputerAddedToOfflineEmptyBackup:
                    try
                    {
                        string strPlanType = param["PlanType"];
                        OnlineSettings.PlanType planType = OnlineSettings.PlanType.Encrypted;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                planType = (OnlineSettings.PlanType)Convert.ToInt32(strPlanType);
                            }
                            catch (Exception e)
                            {
                                planType = OnlineSettings.PlanType.Encrypted;
                            }
                        }

                        string strColdCap = param["ColdCap"];
                        if (!String.IsNullOrEmpty(strColdCap))
                        {
                            try
                            {
                                ulong coldCap = Convert.ToUInt64(strColdCap);
                            }
                            catch (Exception e)
                            {
                            }
                        }

                        string strComputerUsedStorage = param["UsedComputers"];
                        int usedComps = 0;
                        if (!String.IsNullOrEmpty(strComputerUsedStorage))
                        {
                            try
                            {
                                usedComps = Convert.ToInt32(strComputerUsedStorage);
                            }
                            catch (Exception e)
                            {
                                usedComps = 0;
                            }
                        }

                        string strComputersCapacity = param["ComputersCapacity"];
                        int computersCapacity = 0;
                        if (!String.IsNullOrEmpty(strComputersCapacity))
                        {
                            try
                            {
                                computersCapacity = Convert.ToInt32(strComputersCapacity);
                            }
                            catch (Exception e)
                            {
                                computersCapacity = 0;
                            }
                        }

                        // True only for an Encrypted plan with a positive capacity that is already
                        // used up. Example: capacity 3 with 3 used gives 3 - 3 = 0, so the branch
                        // runs; a capacity of 0, including an unparsable one, skips it.
                        if ((planType == OnlineSettings.PlanType.Encrypted) && ((computersCapacity > 0) && ((computersCapacity - usedComps) <= 0)))
                        {
                            try
                            {
                                // Default info was part of request
                                string defMachineGUID = param["defGUID"];
                                // This block runs only when the server sent a non-empty defGUID; a
                                // missing key throws and is swallowed by the catch below.
                                if (!String.IsNullOrEmpty(defMachineGUID))
                                {
                                    string defComputerName = param["defCompName"];

                                    string strDefSize = param["defBackupSizeCold"];
                                    ulong defColdSize = 0;
                                    if (!String.IsNullOrEmpty(strDefSize))
                                    {
                                        try
                                        {
                                            defColdSize = Convert.ToUInt64(strDefSize);
                                        }
                                        catch (Exception e)
                                        {
                                            defColdSize = 0;
                                        }
                                    }

                                    // The Plus edition setting decides whether defBackupSize is
                                    // read in addition to defBackupSizeCold; a setting that is not
                                    // an integer throws and lands in the catch below.
                                    int editionMode = Convert.ToInt32((String)Settings.GetInstance().GetValue("AppConfig:EditionMode", Settings.SettingsType.Local));
                                    if (editionMode == EditionMode.EditionMode_Plus)
                                    {
                                        strDefSize = param["defBackupSize"];
                                        ulong defBackupSize = 0;
                                        if (!String.IsNullOrEmpty(strDefSize))
                                        {
                                            try
                                            {
                                                defBackupSize = Convert.ToUInt64(strDefSize);
                                            }
                                            catch (Exception e)
                                            {
                                                defBackupSize = 0;
                                            }
                                        }
                                    }

                                    DateTime defLastActivityDate = DateTime.Now;
                                    string defLastActivity = param["defLastActivity"];
                                    if (!String.IsNullOrEmpty(defLastActivity))
                                    {
                                        try
                                        {
                                            defLastActivityDate = DateTime.FromFileTime(Convert.ToInt64(defLastActivity));
                                        }
                                        catch(Exception e)
                                        {
                                            defLastActivityDate = DateTime.Now;
                                        }
                                    }

                                    MachineInfo machineInfo = new MachineInfo
                                                                  {
                                                                      AccountEmail = AccountToken,
                                                                      AccountPassWord = AccountToken,
                                                                      MachineGUID = defMachineGUID
                                                                  };
                                }
                            }
                            catch(Exception e)
                            {
                                // Default backup gfailed, proceed to just create empty gui account
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        // Ignore exception and report error as defined below
                    }

                    // Reached after either catch, so the reactivation happens whether or not
                    // parsing succeeded. Any event raised during this nested call re-enters these
                    // handlers and overwrites _lastActivationError, which is then what
                    // ActivateMachine returns.
                    Dictionary<string, string> reactivateParam = new Dictionary<string, string>();
                    reactivateParam["Email"] = AccountToken;
                    reactivateParam["Password"] = AccountToken;
                    reactivateParam["ActCode"] = "";
                    _activationManager.Activate(reactivateParam);
                    
                    break;

                case DalvoniaErrorCodes.VerifyActivationFailed:
                case DalvoniaErrorCodes.CacheFormatInvalid:
                case DalvoniaErrorCodes.ActivationNeedsEmailConfirmation:
                case DalvoniaErrorCodes.MachineIsNotActivated:
                case DalvoniaErrorCodes.InvalidMachineGUID:
                case DalvoniaErrorCodes.ComputerRemovedNotifiedServer:
                case DalvoniaErrorCodes.BackupPaused:
                // Every other code, listed or not, is logged as a failure and reported unchanged.
                default:
                    CoreStaticMembers.ologger.LogError("Failed Activation: " + errorCode);
                    _lastActivationError = errorCode;
                    break;
            }

            // Both conditions are required, so capacity codes on a non-server install are only
            // reported; the lock file goes to the path from Settings with the key and string
            // passed as given.
            if (lockServerActivation && Settings.GetInstance().IsServerMode())
            {
                Settings.SaveSecureFile(Settings.GetInstance().GetServerActivationLockPath(), Settings.GetInstance()._SK,
                                        "ZXSRV655R76SS");
            }
        }

        /// <summary>
        /// Plain holder for the machine data the server returned; DoImportBackup uses MachineGUID
        /// and ArchiveURL, and the other fields are only carried along.
        /// </summary>
        public class BackupMahine
        {
            public String ArchiveURL;
            public String MachineGUID;
            public UInt64 UsedSpaceColde;
            public UInt64 UsedSpaceInstant;
            public DateTime LastActivity;
            public String ComputerName;

            public OnlineSettings.PlanType PlanType;

            public int UsedComputers;
            public int ComputersCapacity;
            public UInt64 ColdCap;
        }

        /// <summary>
        /// Import the backup
        /// </summary>
        /// <param name="email">Email of user</param>
        /// <param name="password">Pass word of user</param>
        private DalvoniaErrorCodes DoImportBackup(String email, String password)
        {
            // Switches this thread to the invariant culture before the restore; the change is not
            // undone, so it also holds for whatever runs on this thread afterwards.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);

            // Without machine data or a GUID there is nothing to restore; in the handler path the
            // field is filled just before the call, so an empty GUID from the server is what
            // reaches this return there.
            if(this._backedUpMachine == null || String.IsNullOrEmpty(this._backedUpMachine.MachineGUID))
            {
                return DalvoniaErrorCodes.InfoInImportProcIsNull;
            }

            MachineInfo machineInfo = new MachineInfo
            {
                AccountEmail = email,
                AccountPassWord = password,
                MachineGUID = this._backedUpMachine.MachineGUID
            };

            bool requiresRetry_;
            // requiresRetry_ is cleared after a successful RestoreData, so the body runs once per
            // import.
            do
            {
                BackupDataArchiveManager dataArchiveManager =
                new BackupDataArchiveManager
                {
                    BackupDataURL = this._backedUpMachine.ArchiveURL,
                    MachineInfo = machineInfo
                };
                bool result = dataArchiveManager.RestoreData();
                if (!result)
                {
                    // An aborted restore leaves the loop and reaches the NoError return just like
                    // a successful one; any other failure reports
                    // ImportProcCreateActivationFolders.
                    if(dataArchiveManager.OperationAborted())
                        break;

                    return DalvoniaErrorCodes.ImportProcCreateActivationFolders; //Couldn't create needed folders
                }

                requiresRetry_ = false;
            } while(requiresRetry_);
            return DalvoniaErrorCodes.NoError;
        }
    }
}
