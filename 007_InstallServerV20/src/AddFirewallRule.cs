/*
 * Opens a TCP port in the Windows Firewall through its COM API. On failure it returns false and
 * keeps the exception message in a shared static field instead of throwing.
 */
using NetFwTypeLib;
using System;

namespace InstallServerV20
{
    public class AddFirewallRule
    { 
        /// <summary>
        /// Holds the message of the last failure. A successful call does not clear it, so read it
        /// only after a false return.
        /// </summary>
        public static string AddrRuleError = string.Empty;
        public static bool AddFireWallRule(int port_ , string RuleName_)
        {
            INetFwMgr Firewall;

            try
            {
                // If the firewall manager cannot be created, the call stops here and no port
                // object is built.
                Firewall = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
            }
            catch (Exception ex)
            {
                AddrRuleError = ex.Message;
                return false;
            }

            try
            {
                INetFwOpenPort NetFwPort = (INetFwOpenPort)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWOpenPort"));
                INetFwProfile Profile = Firewall.LocalPolicy.CurrentProfile;

                // The port is opened for all remote addresses. It is added to whichever profile is
                // current when the call runs, not to every profile.
                NetFwPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
                NetFwPort.Enabled = true;
                NetFwPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                NetFwPort.Name = RuleName_;
                NetFwPort.Port = port_;

                Profile.GloballyOpenPorts.Add(NetFwPort);
                return true;
            }
            catch (Exception ex)
            {
                AddrRuleError = ex.Message;
                return false;
            }
        }
    }
}
