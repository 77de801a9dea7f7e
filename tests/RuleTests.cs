using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using elviNo;
using Microsoft.Win32;
using Xunit;
using static Security.Tests.ServiceJobTests;
using static Security.Tests.TestEnv;

namespace Security.Tests
{
    // The rules, branches and error paths that the service's jobs rest on.
    public class RuleTests
    {
        const string VpnEntry = "lanlevo VPN Entry";

        [Fact]
        public void isInRangeIncludesItsBoundsAndAlwaysTheLoopback()
        {
            IPAddress start = IPAddress.Parse("198.51.100.10");
            IPAddress end = IPAddress.Parse("198.51.100.20");

            Assert.True(NetUtils.IsInRange(IPAddress.Parse("198.51.100.10"), start, end));
            Assert.True(NetUtils.IsInRange(IPAddress.Parse("198.51.100.20"), start, end));
            Assert.False(NetUtils.IsInRange(IPAddress.Parse("198.51.100.21"), start, end));
            Assert.False(NetUtils.IsInRange(IPAddress.Parse("198.51.99.15"), start, end));
            Assert.True(NetUtils.IsInRange(IPAddress.Loopback, start, end));
        }

        static int mobileStatus(out bool retryArmed, string ipLocatorUrl, string outsideNetworkIp, params object[] more)
        {
            object[] settings = { "RuntimeMode", "normal", "IpLocatorUrl", ipLocatorUrl, "OutsideNetworkIp", outsideNetworkIp, "ResolutionDelaySeconds", 0, "LogLevel", 2 };
            reset(with(settings, more));
            lanleVoSecurityAgent agent = new lanleVoSecurityAgent();
            Assert.True(Settings.loadSettings(agent));
            using (System.Timers.Timer retry = new System.Timers.Timer(60000))
            {
                NetUtils.checkIfMobile(agent, retry);
                retryArmed = retry.Enabled;
            }
            return (int)field(agent, "mobileStatus");
        }

        [Fact]
        public void theMobileCheckSkipsBadRangesAndFallsBackWhenTheLocatorFails()
        {
            string url;
            bool retryArmed;
            using (serve(() => 200, () => "198.51.100.5", out url))
            {
                Assert.Equal(0, mobileStatus(out retryArmed, url, "198.51.100.1-198.51.100.2-198.51.100.9, 198.51.100.5"));
                Assert.NotNull(logged("Invalid Ip Range detected, skipping: 198.51.100.1-198.51.100.2-198.51.100.9"));
            }

            string closed = "http://127.0.0.1:" + freePort() + "/";
            Assert.Equal(0, mobileStatus(out retryArmed, closed, "198.51.100.5", "DefaultLocal", 1));
            Assert.True(retryArmed);
            Assert.Equal(1, mobileStatus(out retryArmed, closed, "198.51.100.5", "DefaultLocal", 0));
            Assert.Equal(0, mobileStatus(out retryArmed, closed, "198.51.100.5", "DefaultLocal", 0, "AlwaysLocal", 1));
            Assert.False(retryArmed);
        }

        [Fact]
        public void everyRepeatedMobileCheckReachesTheLocator()
        {
            int port = freePort();
            Process gateway = startGateway(port);
            try
            {
                // the gateway stand-in answers 127.0.0.1, not the local network's address: mobile (a failed check would be local by DefaultLocal)
                reset("RuntimeMode", "normal", "IpLocatorUrl", "http://127.0.0.1:" + port + "/media/action/myip", "OutsideNetworkIp", "192.0.2.4", "ResolutionDelaySeconds", 0);
                lanleVoSecurityAgent agent = new lanleVoSecurityAgent();
                Assert.True(Settings.loadSettings(agent));
                for (int i = 1; i <= 4; i++)
                {
                    clearOutput();
                    Thread check = new Thread(() => NetUtils.checkIfMobile(agent, new System.Timers.Timer())) { IsBackground = true };
                    check.Start();
                    Assert.True(check.Join(10000), "mobile check " + i + " did not return");
                    Assert.Contains("mobile status 1 (mobile)", printed());
                }
            }
            finally
            {
                end(gateway);
            }
        }

        [Fact]
        public void aVpnProbeAnsweringUnauthorizedHangsUpTheVpn()
        {
            string url;
            using (serve(() => 401, () => "", out url))
            {
                reset();
                Settings.m_runtimeMode = "vpn";
                Settings.m_alwaysLocal = 0;
                Settings.m_vpnProbeUrl = url;
                lanleVoSecurityAgent agent = new lanleVoSecurityAgent();
                agent.createVpnEntry(VpnEntry, "localhost", "user", "password", 4);
                agent.dialVpnEntry(VpnEntry, 1);

                NetUtils.checkVpn(agent, false);

                Assert.Equal(0, agent.isVpnEntryActive(VpnEntry));
            }
        }

        [Fact]
        public void loadSettingsAppliesItsLimitsAndRewrites()
        {
            string pem = "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----";
            reset("DSS", 500, "ProxyMonitorInterval", 10, "RuntimeMode", "gen4_saml", "ProxyOverride", "a.example,b.example",
                "CommunicationTimeoutMillis", -5, "TerminalServerIgnoredUsernames", "SYSTEM,svc-backup", "MitmCACert", pem,
                "BaseContentDirectory", Path.Combine(temp, "rules") + "/");

            Assert.True(Settings.loadSettings(new lanleVoSecurityAgent()));

            Assert.Equal(300, Settings.m_delayStartSeconds);
            Assert.Equal(1000, Settings.m_proxyMonitorInterval);
            Assert.Equal("gen4_auto", Settings.m_runtimeMode);
            Assert.StartsWith("a.example;b.example;10.*.*.*;192.168.*.*;172.16.*.*;", Settings.m_proxyOverride);
            Assert.EndsWith(";172.31.*.*;<local>", Settings.m_proxyOverride);
            Assert.Equal(2000, Settings.m_communicationTimeoutMillis);
            Assert.Equal(new[] { "SYSTEM", "svc-backup" }, Settings.m_terminalServerIgnoredUsernamesList);
            Assert.Equal(Settings.m_sslCertDirectory + @"\ibsacert.pem", Settings.m_mitmPemFilePath);
            Assert.Equal(pem, File.ReadAllText(Settings.m_mitmPemFilePath));
        }

        [Fact]
        public void migrateRegParamMovesTheInstallerValueOnlyWhereAllowed()
        {
            reset("InstGatewayPort", 9001, "GatewayPort", 8025, "InstLogLevel", 3);

            Assert.True(RegistryUtils.migrateRegParam(Parameters, "GatewayPort", false));
            Assert.True(RegistryUtils.migrateRegParam(Parameters, "LogLevel", false));
            Assert.Equal(8025, value(Parameters, "GatewayPort"));
            Assert.Equal(3, value(Parameters, "LogLevel"));
            Assert.Null(value(Parameters, "InstGatewayPort"));
            Assert.Null(value(Parameters, "InstLogLevel"));

            reset("InstGatewayPort", 9001, "GatewayPort", "8025");
            Assert.True(RegistryUtils.migrateRegParam(Parameters, "GatewayPort", true));
            Assert.Equal(9001, value(Parameters, "GatewayPort"));
            Assert.Null(value(Parameters, "InstGatewayPort"));
        }

        [Fact]
        public void getStringParamUnescapesTheGatewayHostAndDefaultsBlankValues()
        {
            reset("GatewayHost", @" gate\\way ", "BlockPageUrl", @"gate\\way", "SecurityKey", "   ");

            Assert.Equal(@"gate\way", RegistryUtils.getStringParam(Parameters, "GatewayHost", "", false));
            Assert.Equal(@"gate\\way", RegistryUtils.getStringParam(Parameters, "BlockPageUrl", "", false));
            Assert.Equal("default", RegistryUtils.getStringParam(Parameters, "SecurityKey", "default", false));
            Assert.Equal("default", RegistryUtils.getStringParam(Parameters, "Missing", "default", false));

            Assert.Equal(@" gate\\way ", RegistryUtils.getRegistryValueAsString(@"HKEY_LOCAL_MACHINE\" + Parameters, "GatewayHost", "default"));
            Assert.Equal("default", RegistryUtils.getRegistryValueAsString(@"HKEY_LOCAL_MACHINE\" + Parameters, "Missing", "default"));
        }

        [Fact]
        public void getUserAccountNameTakesThePartAfterTheDomain()
        {
            Assert.Equal("alice", OSUtils.getUserAccountName(@"CORP\alice"));
            Assert.Equal("alice", OSUtils.getUserAccountName("corp/alice"));
            Assert.Equal("alice", OSUtils.getUserAccountName("alice"));
            Assert.Equal("", OSUtils.getUserAccountName(null));
        }

        [Fact]
        public void getGroupsForUsernameUsesTheCacheThenGroupPolicy()
        {
            reset();
            RegistryUtils.storeGroupsForUser(@"CORP\carol", "Sales,Staff");
            RegistryUtils.storeGroupsForUser(@"CORP\root", Constants.NO_GROUPS);

            Assert.Equal("Sales,Staff", OSUtils.getGroupsForUsername(@"CORP\carol", "carol", true));
            Assert.Equal("", OSUtils.getGroupsForUsername(@"CORP\root", "root", false));
            Assert.Equal(rootGroups(), OSUtils.getGroupsForUsername(@"CORP\root", "root", true));
            Assert.Equal(rootGroups(), value(@"Software\LanleVo\VELDEZO\Cache", @"CORP\root"));

            Assert.Equal("", OSUtils.getGroupsForUsername(@"CORP\elvino-no-such-user", "elvino-no-such-user", true));
            Assert.Equal(Constants.NO_GROUPS, value(@"Software\LanleVo\VELDEZO\Cache", @"CORP\elvino-no-such-user"));
        }

        [Fact]
        public void ignoredTerminalServerUsernamesMatchAnywhereInTheName()
        {
            Settings.m_terminalServerIgnoredUsernamesList = Constants.SYSTEM_USER_NAMES;

            Assert.True(Settings.isIgnoredTerminalServerUsername(@"NT AUTHORITY\SYSTEM"));
            Assert.True(Settings.isIgnoredTerminalServerUsername(@"NT AUTHORITY\NETWORK SERVICE"));
            Assert.False(Settings.isIgnoredTerminalServerUsername(@"CORP\alice"));

            reset("TerminalServerIgnoredUsernames", "SYSTEM, svc-backup,");
            Assert.True(Settings.loadSettings(new lanleVoSecurityAgent()));
            Assert.True(Settings.isIgnoredTerminalServerUsername(@"CORP\svc-backup"));
            Assert.False(Settings.isIgnoredTerminalServerUsername(@"CORP\alice"));
        }

        [Fact]
        public void theSystemProxyIsProperlyConfiguredOnlyWhileItHoldsWhatEnableWrote()
        {
            reset();
            Settings.m_gatewayHost = "localhost";
            Settings.m_gatewayPort = 8025;
            Settings.m_proxyOverride = "a.example;<local>";
            Settings.m_proxyAutoConfigScript = "http://localhost/proxy.pac";

            ProxyUtils.enableSystemProxy(null);
            Assert.True(ProxyUtils.isSystemProxyProperlyConfigured());
            Assert.Equal("http://localhost/proxy.pac", value(InternetSettings, "AutoConfigURL"));

            using (RegistryKey machine = RegistryUtils.getRegistryKey())
            using (RegistryKey reg = machine.OpenSubKey(InternetSettings, true))
            {
                reg.SetValue("ProxyServer", "elsewhere:3128");
            }
            Assert.False(ProxyUtils.isSystemProxyProperlyConfigured());

            ProxyUtils.enableSystemProxy(null);
            ProxyUtils.disableSystemProxy(null);
            Assert.False(ProxyUtils.isSystemProxyProperlyConfigured());
            Assert.Equal(0, value(InternetSettings, "ProxyEnable"));
            Assert.Null(value(InternetSettings, "AutoConfigURL"));
        }
    }
}
