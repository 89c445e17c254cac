// Stand-in for the online service's account actions (see ServiceHost.cs): GetServerURL and
// Activate, answered from the accounts in the data file.
using System;
using System.Collections.Generic;
using System.Xml;
using DalvoniaSharedLib;

namespace DalvoniaServer
{
    /// <summary>
    /// GetServerURL and Activate. Activate with the device token answers a backup waiting to be
    /// linked (a machine with an archive, linked="0") or, for a new computer,
    /// ComputerAddedToOfflineEmptyBackup and remembers the computer as pending; the confirming
    /// Activate with an empty device code from that computer adds it with a new GUID.
    /// </summary>
    public static class AccountActions
    {
        public static void vRegister(Dictionary<string, ActionHandler> dicActions)
        {
            dicActions["GetServerURL"] = GetServerURL;
            dicActions["Activate"] = Activate;
        }

        static DalvoniaErrorCodes GetServerURL(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage)
        {
            if (xeAccount(oHost, xeSettings) == null)
            {
                xeMessage.InnerText = "Unknown account or wrong password";
                return DalvoniaErrorCodes.WrongEmailOrPassword;
            }
            ServiceHost.vAddValue(xeMessage, "ServerURL", oHost.BaseUrl);
            return DalvoniaErrorCodes.NoError;
        }

        static DalvoniaErrorCodes Activate(ServiceHost oHost, XmlElement xeSettings, XmlElement xeMessage)
        {
            XmlElement xeAcc = xeAccount(oHost, xeSettings);
            if (xeAcc == null)
            {
                xeMessage.InnerText = "Unknown account or wrong password";
                return DalvoniaErrorCodes.WrongEmailOrPassword;
            }
            if (xeAcc.GetAttribute("state") == "deactivated")
            {
                xeMessage.InnerText = "Account is deactivated";
                return DalvoniaErrorCodes.AccountIsDeactivated;
            }
            string sActCode = ServiceHost.sSetting(xeSettings, "ActCode");
            string sComputerName = ServiceHost.sSetting(xeSettings, "ComputerName");
            XmlNodeList lstMachines = xeAcc.SelectNodes("Machine");
            long nCapacity = nAttribute(xeAcc, "computersCapacity");
            bool bFull = nCapacity > 0 && lstMachines.Count >= nCapacity;

            if (String.IsNullOrEmpty(sActCode))
            {
                // The confirming call: only from the computer the last device-token call named.
                if (!xeAcc.HasAttribute("pending") || xeAcc.GetAttribute("pending") != sComputerName)
                {
                    xeMessage.InnerText = "No device token and no computer waiting to be added";
                    return DalvoniaErrorCodes.VerifyActivationFailed;
                }
                xeAcc.RemoveAttribute("pending");
                if (bFull)
                {
                    oHost.vSave();
                    xeMessage.InnerText = "Computer capacity reached";
                    return DalvoniaErrorCodes.LimitedDeviceCapacityReached;
                }
                XmlElement xeMachine = xeAcc.OwnerDocument.CreateElement("Machine");
                xeMachine.SetAttribute("guid", Guid.NewGuid().ToString().ToUpperInvariant());
                xeMachine.SetAttribute("name", sComputerName);
                xeMachine.SetAttribute("flags", "0");
                xeMachine.SetAttribute("backupSize", "0");
                xeMachine.SetAttribute("backupSizeCold", "0");
                xeMachine.SetAttribute("lastActivity", DateTime.Now.ToFileTime().ToString());
                xeAcc.AppendChild(xeMachine);
                oHost.vSave();
                ServiceHost.vAddValue(xeMessage, "GUID", xeMachine.GetAttribute("guid"));
                ServiceHost.vAddValue(xeMessage, "ComputerName", sComputerName);
                vAddPlanValues(xeAcc, xeMessage);
                return DalvoniaErrorCodes.NoError;
            }
            if (sActCode != xeAcc.GetAttribute("deviceToken"))
            {
                xeMessage.InnerText = "Wrong device token";
                return DalvoniaErrorCodes.VerifyActivationFailed;
            }
            foreach (XmlElement xeMachine in lstMachines)
            {
                if (!String.IsNullOrEmpty(xeMachine.GetAttribute("archive")) && xeMachine.GetAttribute("linked") != "1")
                {
                    string sGUID = xeMachine.GetAttribute("guid");
                    ServiceHost.vAddValue(xeMessage, "DataURL", oHost.BaseUrl + "archive/" + Uri.EscapeDataString(sGUID));
                    ServiceHost.vAddValue(xeMessage, "GUID", sGUID);
                    vAddPlanValues(xeAcc, xeMessage);
                    ServiceHost.vAddValue(xeMessage, "ComputerName", xeMachine.GetAttribute("name"));
                    ServiceHost.vAddValue(xeMessage, "BackupSize", xeMachine.GetAttribute("backupSize"));
                    ServiceHost.vAddValue(xeMessage, "BackupSizeCold", xeMachine.GetAttribute("backupSizeCold"));
                    ServiceHost.vAddValue(xeMessage, "LastActivity", xeMachine.GetAttribute("lastActivity"));
                    return DalvoniaErrorCodes.ComputerAddedToOnlineEmptyBackup;
                }
            }
            if (bFull)
            {
                xeMessage.InnerText = "Computer capacity reached";
                return DalvoniaErrorCodes.LimitedDeviceCapacityReached;
            }
            xeAcc.SetAttribute("pending", sComputerName);
            oHost.vSave();
            vAddPlanValues(xeAcc, xeMessage);
            return DalvoniaErrorCodes.ComputerAddedToOfflineEmptyBackup;
        }

        /// <summary>
        /// The account the request's AccountEmail and AccountPassWord name, or null.
        /// </summary>
        public static XmlElement xeAccount(ServiceHost oHost, XmlElement xeSettings)
        {
            return oHost.xeFindAccount(ServiceHost.sSetting(xeSettings, "AccountEmail"), ServiceHost.sSetting(xeSettings, "AccountPassWord"));
        }

        static void vAddPlanValues(XmlElement xeAcc, XmlElement xeMessage)
        {
            ServiceHost.vAddValue(xeMessage, "PlanType", nAttribute(xeAcc, "planType"));
            ServiceHost.vAddValue(xeMessage, "ColdCap", nAttribute(xeAcc, "coldCap"));
            ServiceHost.vAddValue(xeMessage, "UsedComputers", xeAcc.SelectNodes("Machine").Count);
            ServiceHost.vAddValue(xeMessage, "ComputersCapacity", nAttribute(xeAcc, "computersCapacity"));
        }

        static long nAttribute(XmlElement xeElement, string sName)
        {
            long nValue;
            return Int64.TryParse(xeElement.GetAttribute(sName), out nValue) ? nValue : 0;
        }
    }
}
