/*
 * Decides whether the client is on the local network or mobile, and brings a VPN connection up or
 * down to match. checkIfMobile fetches the public IP from a locator URL and compares it with
 * configured outside addresses or ranges. It reports the result to the security agent, then hands
 * off to checkVpn. checkVpn combines that result with an HTTP probe whose status code tells
 * whether the gateway sees the client as local. In VPN runtime mode with no probe URL yet,
 * GetVpnInfo first requests VPN settings from the gateway and keeps the probe URL in Settings and
 * the registry.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Runtime.Serialization.Json;
using System.Timers;
using System.Threading;
using System.Xml.XPath;
using System.Net.NetworkInformation;
using System.Net.Cache;

namespace elviNo
{
    public class NetUtils
    {
        /// <summary>
        /// One shared policy that bypasses every cache level, so each IP lookup and probe reaches
        /// the network. A stale cached IP or status code would give the wrong local/mobile answer.
        /// </summary>
        static HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
        /// <summary>
        /// Serializes the main body of checkIfMobile, so two callers never compare IPs, update the
        /// mobile status or change the VPN at the same time.
        /// </summary>
        private static object mobileCheckLock = new object();

        /// <summary>
        /// Sets process-wide WebRequest defaults. They apply to requests created afterwards that
        /// don't set their own cache policy or proxy, such as those in swgReportsLocal and
        /// GetVpnInfo.
        /// </summary>
        public static void init()
        {
            WebRequest.DefaultCachePolicy = noCachePolicy;
            WebRequest.DefaultWebProxy = null; // ignore IE settings
        }

        /// <summary>
        /// Returns the trimmed plain-text body of the IP locator URL as the public IP. Returns ""
        /// when no URL is configured, when the body is empty or fails the shape check, or when any
        /// exception is thrown. Callers treat "" as "unknown".
        /// </summary>
        public static String getOutsideIp()
        {
            try
            {
                if(String.IsNullOrEmpty(Settings.m_ipLocatorUrl))
                {
                    Logger.log(1, "Ip Locator is empty. Please specifiy IP Locator IP Address in order to determine if client is mobile or not.");
                    return "";
                }
                
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(Settings.m_ipLocatorUrl);
                request.Method = "Get";
                request.Proxy = null; // ignore IE settings
                request.CachePolicy = noCachePolicy;

                var response = ((HttpWebResponse) request.GetResponse());
                String outsideIp = new StreamReader( response.GetResponseStream()).ReadToEnd();
                response.Close();

                if (outsideIp == null || outsideIp.Length == 0)
                {
                    Logger.log(2, "Failed to get external IP.");
                    return "";
                }

                outsideIp = outsideIp.Trim();

                // Only a loose sanity check. Text with a space, text without a dot (IPv6 answers
                // included) and text longer than 20 characters are rejected; an HTML error page,
                // for example, fails on its spaces.
                if (outsideIp.Contains(" ") || !outsideIp.Contains(".") || outsideIp.Length > 20)
                {
                    Logger.log(2, "Failed to get external IP. The returned IP is not valid: " + outsideIp);
                    return "";
                }

                Logger.log(3, "External IP is: " + outsideIp);
                return outsideIp;
            }
            catch (Exception ex)
            {
                Logger.log(2, "Exception thrown while attempting to get external IP. Exception: " + ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Maps the probe URL's status to a verdict. 401 and "no response at all" mean local
        /// (true), and 200 means not local. Any other status leaves the default false. Exceptions
        /// other than WebException are not caught here.
        /// </summary>
        public static bool swgReportsLocal()
        {
            bool local = false;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Settings.m_vpnProbeUrl);
            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // GetResponse throws WebException for non-success statuses such as 401. Its
                // Response property still carries that response so the status can be read. It is
                // null when no connection was made.
                response = (HttpWebResponse)e.Response;
            }

            if (response == null)
            {
                Logger.log(2, "swgReportsLocal vpn probe could not be completed, no connection");
                // An unreachable probe counts as local, so checkVpn will not dial the VPN and will
                // hang up one that is active.
                local = true;
            }
            else
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Logger.log(2, "swgReportsLocal vpn probe returned OK");
                    local = false;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logger.log(2, "swgReportsLocal vpn probe returned unauth");
                    local = true;
                }
                response.Close();
            }

            Logger.log(2, "swgReportsLocal returning " + local);
            return local;
        }

        /// <summary>
        /// Proxy-based mode does nothing. AlwaysLocal reports local and skips the IP check.
        /// Otherwise the public IP is matched against m_outsideNetworkIpList, with the first match
        /// meaning local. Then updateMobileStatus gets 0 for local or 1 for mobile, and checkVpn
        /// runs with the same verdict. A failed IP lookup arms the retry timer and falls back to
        /// DefaultLocal.
        /// </summary>
        public static void checkIfMobile(lanleVoSecurityAgent securityAgent, System.Timers.Timer mobileCheckRetryTimer)
        {
            if (Settings.isProxyBasedRuntimeMode())
            {
                return;
            }

            if (Settings.m_alwaysLocal > 0)
            {
                securityAgent.updateMobileStatus(0);
                checkVpn(securityAgent, true);
                return;
            }

            bool onLocalNetwork = false;

            // Runs outside the lock. On success GetVpnInfo fills m_vpnProbeUrl, so later calls
            // skip this step. Its return value is ignored, and a failure leaves the URL empty so
            // the next call tries again.
            if (Settings.m_runtimeMode == Constants.RUNTIME_MODE_VPN && Settings.m_vpnProbeUrl == "" && NetUtils.IsNetworkAvailable())
            {
                GetVpnInfo(securityAgent);
                CertUtils.addCACert("https://" + Settings.m_gatewayHost + "/json/ipsec/vpnPublicCerts");
            }

            lock (mobileCheckLock)
            {
                Logger.log(2, "Checking to see if client is mobile.");

                // The delay is in seconds and runs while the lock is held, so concurrent callers
                // wait as well; a setting of 5 sleeps 5000 ms.
                if (Settings.m_resolutionDelaySeconds > 0)
                {
                    Thread.Sleep(Settings.m_resolutionDelaySeconds * 1000);
                }

                // With no outside network IP configured, the mobile status is left untouched and
                // checkVpn starts from "not local", so only its probe can mark the client local.
                if (String.IsNullOrEmpty(Settings.m_outsideNetworkIp))
                {
                    Logger.log(2, "Outside network IP is not specified. Will default to mobile.");
                    checkVpn(securityAgent, false);
                    return;
                }

                var outsideIp = getOutsideIp();

                if (!String.IsNullOrEmpty(outsideIp))
                {
                    // Each entry is either a single address compared as text or a "start-end"
                    // range. Bad entries throw inside the try, are logged and skipped, and the
                    // loop stops at the first match.
                    foreach (var ip in Settings.m_outsideNetworkIpList)
                    {
                        try
                        {
                            if (ip.ToString().Contains("-"))
                            {
                                Logger.log(3, "Detected IP Range to determine if we are on local network.");

                                string[] ipRange = ip.ToString().Split('-');

                                // An entry with more than one dash, such as "a-b-c", splits into
                                // three parts and is skipped.
                                if (ipRange.Length != 2)
                                {
                                    Logger.log(2, "Invalid Ip Range detected, skipping: " + ip.ToString());
                                    continue;
                                }

                                string startIp = ipRange[0];
                                string endIp = ipRange[1];

                                Logger.log(3, "Ip Range for comparison, startIp: " + startIp + ", endIp: " + endIp + ", Outside Ip: " + outsideIp);

                                if(IsInRange(IPAddress.Parse(outsideIp.Trim()), IPAddress.Parse(startIp.Trim()), IPAddress.Parse(endIp.Trim())))
                                {
                                    Logger.log(3, "Detected that we are on the local network. Outside IP is in Ip Range. Outside Ip: " + outsideIp + ", Start Ip: " + startIp + ", End Ip: " + endIp);
                                    onLocalNetwork = true;
                                    break;
                                }
                                else
                                {
                                    Logger.log(3, "Ip is not in local Ip Range. Outside Ip: " + outsideIp + ", Start Ip: " + startIp + ", End Ip: " + endIp);
                                }
                            }
                            else
                            {
                                Logger.log(3, "Comparing external IP " + outsideIp + " to " + ip.ToString());

                                if (ip.ToString().Equals(outsideIp))
                                {
                                    Logger.log(3, "Detected that we are on the local network. Outside IP matches current IP.");

                                    onLocalNetwork = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.log(3, "Exception thrown while enumerating outside IPs. Exception: " + e.ToString());
                        }
                    }
                }
                else
                {
                    Logger.log(2, "Failed to get external IP.");

                    // Locks the timer object itself and only enables it when it is not already
                    // enabled, so repeated failed lookups arm it once. The work it triggers is
                    // wired up by the caller.
                    lock (mobileCheckRetryTimer)
                    {
                        if (!mobileCheckRetryTimer.Enabled)
                        {
                            Logger.log(2, "Triggered mobile check retry.");
                            mobileCheckRetryTimer.Enabled = true;
                        }
                    }

                    // Without DefaultLocal, a failed IP lookup leaves onLocalNetwork false and the
                    // client is reported mobile.
                    if (Settings.m_defaultLocal == true)
                    {
                        Logger.log(2, "Defaulting to local because DefaultLocal is set to true and cloud connector failed to determine outside IP.");
                        onLocalNetwork = true;
                    }
                }

                if (onLocalNetwork)
                {
                    Logger.log(3, "Client is on local network.");
                    securityAgent.updateMobileStatus(0);
                }
                else
                {
                    Logger.log(3, "Client is mobile.");
                    securityAgent.updateMobileStatus(1);
                }

                // Called inside the lock, so any VPN dial or hang-up is also serialized with other
                // checks.
                checkVpn(securityAgent, onLocalNetwork);
            }
        }

        /// <summary>
        /// Posts a hand-built JSON body with the security key and machine name to the gateway. It
        /// converts the JSON reply to XML and reads four fields, then creates the RAS VPN entry
        /// through the agent as IKEv2 with MSCHAP. Any missing field makes XPathSelectElement
        /// return null, and the resulting exception is caught, so the method returns false.
        /// m_vpnProbeUrl is assigned before the other fields are read. A later failure leaves it
        /// set in memory but not stored in the registry.
        /// </summary>
        public static bool GetVpnInfo(lanleVoSecurityAgent securityAgent)
        {
            Logger.log(1, "Creating new VPN entry to " + Settings.m_gatewayHost);

            String url = "https://" + Settings.m_gatewayHost + ":" + Settings.m_gatewaySslPort + "/json/lanlevoConnect/requestVpnConfig";

            String body = "{\n" +
               "\"securityKey\" : \"" + Settings.m_securityKey + "\",\n" +
               "\"universalDeviceId\" : \"" + OSUtils.getComputerName() + "\",\n" +
               "\"os\" : \"Windows\"\n" +
               "}";
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "text/plain;charset=UTF-8";
            try
            {
                String response = client.UploadString(url, body);
                // JsonReaderWriterFactory maps each JSON key to an XML element of the same name
                // under a root element. "//vpnProbeUrl" therefore finds that key at any depth.
                XElement xml = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(response), new XmlDictionaryReaderQuotas()));
                Settings.m_vpnProbeUrl = xml.XPathSelectElement("//vpnProbeUrl").Value;
                var vpnServer = xml.XPathSelectElement("//vpnServerHostname").Value;
                var username = xml.XPathSelectElement("//vpnServerUsername").Value;
                var password = xml.XPathSelectElement("//vpnServerPassword").Value;

                securityAgent.createVpnEntry(Constants.RAS_VPN_ENTRY_NAME, vpnServer, username, password, (int)Constants.vpn_type.ikev2_mschap);
                RegistryUtils.storeStringSetting("VpnProbeUrl", Settings.m_vpnProbeUrl);
            }
            catch (Exception e)
            {
                Logger.log(1, "Exception thrown while obtaining VPN credentials: " + e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing outside VPN mode or while no probe URL is known. The client counts as local
        /// if the caller said so, if AlwaysLocal is set, if the probe reports local, or if no
        /// usable network interface exists. Local with the VPN active hangs up (dial argument 0).
        /// Not local with it inactive connects (1). Any other combination leaves the connection as
        /// it is.
        /// </summary>
        public static void checkVpn(lanleVoSecurityAgent securityAgent, bool onLocalNetwork)
        {
            Logger.log(2, "checkVpn start. onLocalNetwork : " + onLocalNetwork);

            if (Settings.m_runtimeMode != Constants.RUNTIME_MODE_VPN || Settings.m_vpnProbeUrl == "")
            {
                return;
            }

            int isActive = 0;


            if (Settings.m_alwaysLocal > 0)
            {
                onLocalNetwork = true;
            }
            // The agent returns nonzero when the named VPN entry is connected.
            isActive = securityAgent.isVpnEntryActive(Constants.RAS_VPN_ENTRY_NAME);


            if (IsNetworkAvailable())
            {
                Logger.log(2, "Network is available for VPN probe");
                // OR-ing means the probe can only switch the verdict to local and never overrides
                // a caller's local result.
                onLocalNetwork |= swgReportsLocal();
            }
            else
            {
                // With no usable interface, the client is treated as local so no dial is attempted
                // on a dead network.
                onLocalNetwork = true;
            }

            Logger.log(2, "checkVpn middle. onLocalNetwork : " + onLocalNetwork + ", isActive : " + isActive);

            if (onLocalNetwork && isActive != 0)
            {
                Logger.log(1, "Disconnecting VPN.");
                securityAgent.dialVpnEntry(Constants.RAS_VPN_ENTRY_NAME, 0);
            }
            else if (!onLocalNetwork && isActive == 0)
            {
                Logger.log(1, "Connecting VPN.");
                securityAgent.dialVpnEntry(Constants.RAS_VPN_ENTRY_NAME, 1);
            }
        }

        public static UInt32 IpToUint(IPAddress ip)
        {
            var octets = ip.ToString().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            var builder = new StringBuilder();
            foreach (var octet in octets)
            {
                builder.Append(Convert.ToString(Convert.ToInt32(octet), 2).PadLeft(8, '0'));
            }

            return Convert.ToUInt32(builder.ToString(), 2);
        }

        public static bool IsInRange(IPAddress source, IPAddress start, IPAddress end)
        {
            if (IPAddress.IsLoopback(source))
            {
                return true;
            }
            if (!(IpToUint(source) < IpToUint(start) || IpToUint(source) > IpToUint(end)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// These three wrappers turn the agent's integer answer into a bool; only a value of
        /// exactly 1 means connectivity is present.
        /// </summary>
        public static bool isIpv4InternetAccessAvailable(lanleVoSecurityAgent securityAgent)
        {
            return securityAgent.isIpv4InternetConnectivityPresent() == 1;
        }

        public static bool isIpv6InternetAccessAvailable(lanleVoSecurityAgent securityAgent)
        {
            return securityAgent.isIpv6InternetConnectivityPresent() == 1;
        }

        public static bool isInternetAccessAvailable(lanleVoSecurityAgent securityAgent)
        {
            return securityAgent.isInternetConnectivityPresent() == 1;
        }

        /// <summary>
        /// Minimum speed 0 accepts any interface that passes the other filters.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            return IsNetworkAvailable(0);
        }

        /// <summary>
        /// True only when Windows reports a network and at least one interface is up, is not
        /// loopback or tunnel, meets the speed, has "virtual" in neither name nor description
        /// (case-insensitive), and is not the Microsoft Loopback Adapter. A host with only virtual
        /// adapters up therefore reports no network.
        /// </summary>
        public static bool IsNetworkAvailable(long minimumSpeed)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (i.OperationalStatus == OperationalStatus.Up &&
                    (i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                     i.Speed >= minimumSpeed && (i.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0) &&
                     (i.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0) && (i.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase) == false))
                    return true;
            }
            return false;
        }
    }
}
