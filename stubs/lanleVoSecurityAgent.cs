// Stand-in for lanleVoSecurityAgent, the product's native filtering engine (the traffic-intercepting
// driver, the VPN dialer, the connectivity check and the cloud-registration client), which cannot be
// had here. It keeps what the service tells it and prints one line for each change to standard output;
// registerWithCloud posts to the gateway (stubs/gateway.py stands in for it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace elviNo
{
    public class lanleVoSecurityAgent : IDisposable
    {
        private bool started = false;
        private string gatewayHost = "";
        private string securityKey = "";
        private string hardwareId = "";
        private int cloudRegistrationUseSsl = 0;
        private int cloudRegistrationPort = 0;
        private int cloudRegistrationSslPort = 0;

        private string username = "";
        private string groups = "";
        private int mobileStatus = -1;
        private int bypassFilteringActive = 0;
        private Dictionary<string, string> proxyAuthorizationTokens = new Dictionary<string, string>();
        private Dictionary<string, bool> vpnEntries = new Dictionary<string, bool>();
        private object agentLock = new object();

        private static void print(string message)
        {
            Console.WriteLine("lanleVoSecurityAgent: " + message);
        }

        public bool start(string version, string outsideNetworkIp, int blockOnCommFailure, int validateSsl,
            string sslCertDirectory, string sslCaFile, string blockPageUrl, string computerName, string hardwareId,
            string username, string groups, string gatewayHost, int gatewayPort, int gatewaySslPort, string securityKey,
            int enforceLocalSafeSearch, int bypassPrivateSubnets, int urlCacheSize, int cacheExpirationMinutes,
            int enableCleanImageSearch, int useHttpTunneling, int sslCompatability, int outlook365Bypass, int webExBypass,
            int alwaysLocal, int localSslAgent, string localGatewayHost, int localGatewayPort, int localGatewaySslPort,
            string localGatewaySecurityKey, int useSsl, int componentsToDisable, string runtimeMode,
            int computerOverridesUser, int debugLevel, string additionalGatewaySubnets, string proxyOverride,
            int encryptionRegistration, string ipBypassList, string ipBlockList, string appBypassList, string appBlockList,
            string sha256BlockList, string transparentTunnelPortRangesList, string transparentTunnelAppExclusionList,
            string cachedMacAddress, bool terminalServerMode, string uuid, string osName, int redirectAllPorts,
            int blockUdp, int displayDiagInfo, int cloudRegistrationUseSsl, int cloudRegistrationPort,
            int cloudRegistrationSslPort)
        {
            lock (agentLock)
            {
                this.gatewayHost = gatewayHost;
                this.securityKey = securityKey;
                this.hardwareId = hardwareId;
                this.cloudRegistrationUseSsl = cloudRegistrationUseSsl;
                this.cloudRegistrationPort = cloudRegistrationPort;
                this.cloudRegistrationSslPort = cloudRegistrationSslPort;
                this.username = username;
                this.groups = groups;
                started = true;
                print("started (version " + version + ", runtime mode " + runtimeMode + ", gateway " + gatewayHost + ":" +
                    gatewayPort + ", computer " + computerName + ", username '" + username + "', groups '" + groups + "')");
                return true;
            }
        }

        public void stop()
        {
            lock (agentLock)
            {
                started = false;
                print("stopped");
            }
        }

        public void Dispose()
        {
            print("disposed");
        }

        public void setUsername(string username)
        {
            lock (agentLock)
            {
                this.username = username;
                print("username '" + username + "'");
            }
        }

        public void setGroups(string groups)
        {
            lock (agentLock)
            {
                this.groups = groups;
                print("groups '" + groups + "'");
            }
        }

        public void userSessionChanged(string username, string groups)
        {
            print("user session changed: username '" + username + "', groups '" + groups + "'");
        }

        public void updateMobileStatus(int mobileStatus)
        {
            lock (agentLock)
            {
                this.mobileStatus = mobileStatus;
                print("mobile status " + mobileStatus + (mobileStatus == 0 ? " (local)" : " (mobile)"));
            }
        }

        public void setBypassFilteringActive(int bypassFilteringActive)
        {
            lock (agentLock)
            {
                this.bypassFilteringActive = bypassFilteringActive;
                print("bypass filtering " + (bypassFilteringActive != 0 ? "active" : "inactive"));
            }
        }

        public void setProxyAuthorizationToken(string username, string token)
        {
            lock (agentLock)
            {
                proxyAuthorizationTokens[username] = token;
                print("proxy authorization token set for '" + username + "'");
            }
        }

        public string getProxyAuthorizationToken(string username)
        {
            lock (agentLock)
            {
                string token;
                return proxyAuthorizationTokens.TryGetValue(username ?? "", out token) ? token : "";
            }
        }

        public int registerWithCloud(bool force, string username, string groups, string computerName)
        {
            string url;
            string body;
            lock (agentLock)
            {
                if (!started)
                {
                    print("registration of '" + username + "' refused: not started");
                    return 0;
                }

                url = (cloudRegistrationUseSsl == 1 ? "https://" + gatewayHost + ":" + cloudRegistrationSslPort
                                                     : "http://" + gatewayHost + ":" + cloudRegistrationPort) + "/register";
                body = "{\"securityKey\": " + quote(securityKey) + ", \"username\": " + quote(username) +
                       ", \"groups\": " + quote(groups) + ", \"computerName\": " + quote(computerName) +
                       ", \"hardwareId\": " + quote(hardwareId) + "}";
            }

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Proxy = null;
                request.ContentType = "application/json";
                request.Timeout = 5000;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string token = reader.ReadToEnd().Trim();
                    if (response.StatusCode != HttpStatusCode.OK || token.Length == 0)
                    {
                        print("registration of '" + username + "' failed: " + (int)response.StatusCode);
                        return 0;
                    }

                    lock (agentLock)
                    {
                        proxyAuthorizationTokens[username ?? ""] = token;
                    }
                    print("registered '" + username + "' (groups '" + groups + "') with " + url);
                    return 1;
                }
            }
            catch (Exception e)
            {
                print("registration of '" + username + "' failed: " + e.Message);
                return 0;
            }
        }

        public string getRegistrationMacAddress()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    byte[] address = networkInterface.GetPhysicalAddress().GetAddressBytes();
                    return BitConverter.ToString(address);
                }
            }
            return "";
        }

        public void importMitmRootCertificateToOtherStores(string pemPath)
        {
            X509Certificate2 certificate = new X509Certificate2(File.ReadAllBytes(pemPath));
            print("MITM root certificate imported: " + certificate.Subject + " (" + certificate.Thumbprint + ")");
        }

        public void createVpnEntry(string name, string server, string username, string password, int vpnType)
        {
            lock (agentLock)
            {
                vpnEntries[name] = false;
                print("VPN entry '" + name + "' created (server " + server + ", username " + username + ", type " + vpnType + ")");
            }
        }

        public int isVpnEntryActive(string name)
        {
            lock (agentLock)
            {
                bool connected;
                return vpnEntries.TryGetValue(name, out connected) && connected ? 1 : 0;
            }
        }

        public void dialVpnEntry(string name, int connect)
        {
            lock (agentLock)
            {
                if (!vpnEntries.ContainsKey(name))
                {
                    print("VPN entry '" + name + "' does not exist");
                    return;
                }
                vpnEntries[name] = connect != 0;
                print("VPN entry '" + name + "' " + (connect != 0 ? "connected" : "disconnected"));
            }
        }

        public int isIpv4InternetConnectivityPresent()
        {
            return isInternetConnectivityPresent();
        }

        public int isIpv6InternetConnectivityPresent()
        {
            return isInternetConnectivityPresent();
        }

        public int isInternetConnectivityPresent()
        {
            string host;
            int port;
            lock (agentLock)
            {
                if (!started)
                {
                    return NetworkInterface.GetIsNetworkAvailable() ? 1 : 0;
                }
                host = gatewayHost;
                port = cloudRegistrationPort;
            }

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync(host, port).Wait(2000) && client.Connected ? 1 : 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        private static string quote(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            foreach (char c in value ?? "")
            {
                if (c == '"' || c == '\\')
                {
                    builder.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    builder.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.Append('"').ToString();
        }
    }
}
