using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using elviNo;
using Xunit;
using static Security.Tests.TestEnv;

namespace Security.Tests
{
    // One test a job of the elviNo service (../shared/JOBS.md), through the service's own code.
    public class ServiceJobTests
    {
        const string Cache = @"Software\LanleVo\VELDEZO\Cache";
        const string CacheToken = @"Software\LanleVo\VELDEZO\CacheToken";
        const string Tcpip6 = @"System\CurrentControlSet\Services\TCPIP6\Parameters";

        static string contentDirectory()
        {
            return Path.Combine(temp, Guid.NewGuid().ToString("N")) + "/";
        }

        // settings of a service started by a test: no heartbeats, no resolution delay, a known user
        static void resetForService(string runtimeMode, int registrationPort, params object[] more)
        {
            object[] common = { "RuntimeMode", runtimeMode, "GatewayHost", "localhost", "CloudRegistrationPort", registrationPort,
                "BaseContentDirectory", contentDirectory(), "ResolutionDelaySeconds", 0, "HeartbeatIntervalSeconds", 0,
                "CachedUsername", "root", "LogLevel", 4 };
            reset(with(common, more));
        }

        // a local HTTP listener answering every request with the status and the text of the moment
        public static HttpListener serve(Func<int> status, Func<string> body, out string url)
        {
            url = "http://127.0.0.1:" + freePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] data = Encoding.UTF8.GetBytes(body());
                        context.Response.StatusCode = status();
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void startLoadsTheSettingsAndStartsTheEngine()
        {
            resetForService("normal", freePort(), "InstGatewayPort", 8031, "InstDisabledComponents", 255, "CaptivePortalDetection", 0);
            Service1 service = startService();
            try
            {
                Assert.Equal(Constants.version, value(Parameters, "Version"));
                Assert.Equal(8031, value(Parameters, "GatewayPort"));
                Assert.Null(value(Parameters, "InstGatewayPort"));
                Assert.NotNull(logged("Loaded Parameters"));
                Assert.Contains("lanleVoSecurityAgent: started (version " + Constants.version + ", runtime mode normal, gateway localhost:8031", printed());
                Assert.Equal(255, value(Tcpip6, "DisabledComponents"));
                Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(Settings.m_sslCaFile));
                Assert.True(Directory.Exists(Settings.m_sslCertDirectory + @"\SSL"));
            }
            finally
            {
                stopService(service);
            }
        }

        [Fact]
        public void theOutsideAddressDecidesWhetherTheClientIsLocal()
        {
            string answer = "198.51.100.5";
            string url;
            using (serve(() => 200, () => answer, out url))
            {
                reset("RuntimeMode", "normal", "IpLocatorUrl", url, "OutsideNetworkIp", "192.0.2.4, 198.51.100.1-198.51.100.9", "ResolutionDelaySeconds", 0);
                lanleVoSecurityAgent agent = new lanleVoSecurityAgent();
                Assert.True(Settings.loadSettings(agent));

                NetUtils.checkIfMobile(agent, new System.Timers.Timer());
                Assert.Equal(0, field(agent, "mobileStatus"));

                answer = "203.0.113.5";
                NetUtils.checkIfMobile(agent, new System.Timers.Timer());
                Assert.Equal(1, field(agent, "mobileStatus"));
            }
        }

        [Fact]
        public void vpnModeFetchesItsConfigurationAndDialsOffTheLocalNetwork()
        {
            string pem = makeCert("/CN=localhost");
            X509Certificate2 gatewayCert = new X509Certificate2(pem);
            int port = freePort();
            Process gateway = startGateway(port, "--ssl-port 443 --cert " + pem + " --keyfile " + pem + ".key");
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert != null && cert.GetCertHashString() == gatewayCert.Thumbprint;
            try
            {
                Assert.True(waitFor(() => connects(443)));
                reset("RuntimeMode", "vpn", "GatewayHost", "localhost", "GatewaySslPort", 443, "OutsideNetworkIp", "192.0.2.4",
                    "IpLocatorUrl", "http://127.0.0.1:" + port + "/media/action/myip", "ResolutionDelaySeconds", 0);
                lanleVoSecurityAgent agent = new lanleVoSecurityAgent();
                Assert.True(Settings.loadSettings(agent));

                NetUtils.checkIfMobile(agent, new System.Timers.Timer());

                Assert.Equal("http://localhost:" + port + "/vpnprobe", value(Parameters, "VpnProbeUrl"));
                Assert.True(inRootStore(gatewayCert.Thumbprint));
                Assert.Contains("VPN entry 'lanlevo VPN Entry' created (server localhost", printed());
                Assert.Equal(1, agent.isVpnEntryActive("lanlevo VPN Entry"));

                string missing = Path.Combine(temp, "no-such-gateway.crt");
                CertUtils.addGatewayCert(missing);
                Assert.NotNull(logged("Certificate does not exit: " + missing));
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                end(gateway);
                changeRootStore(gatewayCert, false);
            }
        }

        [Fact]
        public void proxyModeRegistersInstallsTheMitmCaAndSwitchesTheSystemProxyOn()
        {
            int port = freePort();
            Process gateway = startGateway(port);
            string mitm = makeCert("/CN=elviNo Test MITM CA");
            X509Certificate2 mitmCert = new X509Certificate2(mitm);
            resetForService("gen4_auto", port, "MitmCACert", File.ReadAllText(mitm), "CaptivePortalDetection", 0);
            Service1 service = startService();
            try
            {
                Assert.True(waitFor(() => value(CacheToken, "root") != null));
                Assert.Matches("^([0-9A-F]{2}-){5}[0-9A-F]{2}$", (string)value(Parameters, "ProxyAuthMacAddress"));
                Assert.Equal(1, value(InternetSettings, "ProxyEnable"));
                Assert.Equal("localhost:8025", value(InternetSettings, "ProxyServer"));
                Assert.True(waitFor(() => printed().Contains("MITM root certificate imported: CN=elviNo Test MITM CA")));
                Assert.True(inRootStore(mitmCert.Thumbprint));
            }
            finally
            {
                stopService(service);
                end(gateway);
                changeRootStore(mitmCert, false);
            }
        }

        [Fact]
        public void terminalServerModeHandsOnCachedTokensAndRegistersTheDefaultUser()
        {
            int port = freePort();
            Process gateway = startGateway(port);
            resetForService("gen4_auto", port, "TerminalServerMode", 1, "TerminalServerDefaultGroup", "Staff", "CaptivePortalDetection", 0);
            RegistryUtils.storeAuthTokenForUser(@"CORP\alice", "token-alice");
            RegistryUtils.storeAuthTokenForUser(@"CORP\bob", "token-bob");
            string computer = OSUtils.getComputerName();
            Service1 service = startService();
            try
            {
                Assert.Contains(@"proxy authorization token set for 'CORP\alice'", printed());
                Assert.Contains(@"proxy authorization token set for 'CORP\bob'", printed());
                Assert.Equal(computer, value(Parameters, "TerminalServerDefaultUsername"));
                Assert.True(waitFor(() => value(CacheToken, computer) != null));
                Assert.True(waitFor(() => printed().Contains("groups 'Staff'")));
                Assert.Contains("registered '" + computer + "' (groups 'Staff')", printed());
            }
            finally
            {
                stopService(service);
                end(gateway);
            }
        }

        [Fact]
        public void captivePortalBypassesFilteringUntilInternetAccessReturns()
        {
            int port = freePort();
            resetForService("gen4_auto", port);
            Service1 service = startService();
            TcpListener gateway = new TcpListener(IPAddress.Loopback, port);
            try
            {
                Assert.True(waitFor(() => printed().Contains("bypass filtering active")));
                Assert.True(waitFor(() => 0.Equals(value(InternetSettings, "ProxyEnable"))));

                gateway.Start();
                Assert.True(waitFor(() => printed().Contains("bypass filtering inactive")));
                Assert.True(waitFor(() => 1.Equals(value(InternetSettings, "ProxyEnable"))));
            }
            finally
            {
                stopService(service);
                gateway.Stop();
            }
        }

        [Fact]
        public void theLoggedOnUserAndItsGroupsAreCachedAndHandedToTheEngine()
        {
            reset("CachedUsername", @"CORP\root");
            string groups = rootGroups();
            lanleVoSecurityAgent agent = new lanleVoSecurityAgent();

            Assert.True(Settings.loadSettings(agent));

            Assert.Equal("root", Settings.m_username);
            Assert.Equal(groups, Settings.m_groups);
            Assert.Equal(groups, value(Cache, @"CORP\root"));
            Assert.Contains("username 'root'", printed());
            Assert.Contains("groups '" + groups + "'", printed());
            Assert.Equal(0, value(@"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxySettingsPerUser"));
        }

        [Fact]
        public void stopSwitchesTheProxyOffAndStopsTheEngine()
        {
            int port = freePort();
            resetForService("gen5_auto", port, "CaptivePortalDetection", 0);
            RegistryUtils.storeAuthTokenForUser("root", "token-root");
            Service1 service = startService();
            Assert.Contains("proxy authorization token set for 'root'", printed());
            Assert.Equal(1, value(InternetSettings, "ProxyEnable"));

            stopService(service);

            Assert.Equal(0, value(InternetSettings, "ProxyEnable"));
            Assert.False(Settings.eventsInitialized);
            Assert.Contains("lanleVoSecurityAgent: stopped", printed());
            Assert.Contains("lanleVoSecurityAgent: disposed", printed());
        }

        [Fact]
        public void stopEndsAStartThatIsStillRetrying()
        {
            // a number stored as a string: the settings fail to load and the start retries every second
            resetForService("normal", freePort(), "DSS", "5");
            Service1 service = new Service1();
            service.appInit(new string[0]);
            Assert.True(waitFor(() => printed().Contains("lanleVoSecurityAgent: disposed")), "a retry left the agent it replaced undisposed");

            stopService(service);

            Assert.True(((Thread)field(service, "serviceThread")).Join(5000), "the start went on retrying after stop");
            Assert.False((bool)field(service, "isAgentStarted"));
        }

        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);

        [DllImport("libc")]
        static extern int close(int fd);

        [Fact]
        public void anUpgradeWithRestartAfterUpgradeRestartsTheMachine()
        {
            reset("Version", "4.4.1", "RestartAfterUpgrade", 1);
            string file = Path.Combine(temp, "stdout-" + Guid.NewGuid().ToString("N"));
            string text = "";
            int saved = dup(1);
            using (FileStream stdout = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                dup2((int)stdout.SafeFileHandle.DangerousGetHandle(), 1);
                try
                {
                    Assert.True(Settings.loadSettings(new lanleVoSecurityAgent()));
                    waitFor(() => (text = readShared(file)).Contains("\n"));
                }
                finally
                {
                    dup2(saved, 1);
                    close(saved);
                }
            }
            Assert.Equal("shutdown stand-in: restart requested (/r /t 0)", text.Trim());
        }

        static string readShared(string file)
        {
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void messagesAtOrUnderTheLogLevelGoToTheVeldezoEventSource()
        {
            reset("LogLevel", 2);
            Assert.True(Settings.loadSettings(new lanleVoSecurityAgent()));
            string id = Guid.NewGuid().ToString("N");

            Logger.log(2, "at the log level " + id);
            Logger.log(3, "above the log level " + id);

            Assert.Contains("Source: veldezo", logged("at the log level " + id));
            Assert.Null(logged("above the log level " + id));
        }
    }
}
