/*
 * Holds the agent's process-wide configuration as static fields and fills them from registry
 * values in loadSettings. That method reads each value with a default, clamps or normalizes some
 * of them, and derives paths, lists and the proxy bypass string. It writes a few values back to
 * the registry and logs a dump of the result. During the load it resolves the logged-on user
 * through updateLoggedOnUsernameAndGroups, which pushes username and groups to the security agent
 * and notifies it when either changes. Registry writes for auth tokens and MAC addresses share
 * settingsLock, and an in-memory dictionary caches group strings per username.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace elviNo
{
    /// <summary>
    /// Every member is static, so the values are shared by the whole process and are refreshed only
    /// when loadSettings runs again; comments below note that values stored back to the registry
    /// take effect only after the service restarts.
    /// </summary>
    class Settings
    {
        /// <summary>
        /// Serializes updateLoggedOnUsernameAndGroups, so the before/after comparison of username
        /// and groups cannot interleave with another update.
        /// </summary>
        public static object m_usernameAndGroupsLock = new Object();
        public static object m_serviceStoppingLock = new Object();
        public static object eventInitLock = new System.Object();
        /// <summary>
        /// Taken by storeProxyAuthToken and storeMacAddress around their registry writes.
        /// </summary>
        public static object settingsLock = new System.Object();
        public static bool eventsInitialized = false;
    
       
        /// <summary>
        /// Filled by loadSettings from the comma-separated m_outsideNetworkIp, one trimmed entry
        /// per piece; loadSettings appends to it and does not clear it first.
        /// </summary>
        public static ArrayList m_outsideNetworkIpList = new ArrayList();
        /// <summary>
        /// True only when the OverwriteSettings registry value is exactly 1; it is passed to
        /// prepareRegKeys before any other setting is read.
        /// </summary>
        public static bool m_overwriteSettings = false;

        // non-default config
        public static int m_restartAfterUpgrade = 0; // nondefault config
        /// <summary>
        /// Read from LogLevel with default 1; the parameter dump in loadSettings is written when
        /// this is 1 or higher.
        /// </summary>
        public static int m_debugLevel = 1;  // no
        public static int m_validateSsl = 0;    // no
        public static int m_blockOnCommFailure = 0; // no
        /// <summary>
        /// Capped at 300 by loadSettings; for example, a stored 450 becomes 300 with a log entry.
        /// </summary>
        public static int m_delayStartSeconds = 0; // no
        /// <summary>
        /// After loading this always ends with a backslash; when unset it defaults to the
        /// application's base directory.
        /// </summary>
        public static string m_baseContentDirectory = ""; // no -- potentially could be
        /// <summary>
        /// Defaults to 8025 when the GatewayPort value is absent.
        /// </summary>
        public static int m_gatewayPort; // no
        public static string m_hardwareId = ""; // no
        public static string m_username = ""; // no
        public static string m_fullUsername = ""; // no
        public static string m_groups = ""; // no
        public static string m_gatewayHost = ""; // no
        public static string m_ipLocatorUrl = ""; // no
        /// <summary>
        /// Defaults to 8026 when the GatewaySslPort value is absent.
        /// </summary>
        public static int m_gatewaySslPort = 0; // no
        public static int m_heartbeatIntervalSeconds = 0; // no
        /// <summary>
        /// A negative stored value is replaced by 2000; zero is reported in the dump as the system
        /// default.
        /// </summary>
        public static int m_communicationTimeoutMillis = 2000; // no
        public static int m_resolutionDelaySeconds = 2; // no
        /// <summary>
        /// Raw comma-separated text as stored; the split form lives in m_outsideNetworkIpList.
        /// </summary>
        public static string m_outsideNetworkIp;

        /// <summary>
        /// Read with getBoolSetting and defaults to true when DefaultLocal is absent.
        /// </summary>
        public static bool m_defaultLocal = true; // no
        public static int m_urlCacheSize = 0; // no
        public static int m_cacheExpirationMinutes = 0; // no
        public static int m_enforceLocalSafeSearch = 0; // non-default config
        public static int m_enableCleanImageSearch = 0; // non-default config
        public static int m_useHttpTunneling = 0; // non-default config
        public static int m_useMachineNameForUsername = 0; // no
        public static int m_encryption_registration = 0; // no
        public static int m_registrationInterval = 0; // no
        public static int m_displayDiagInfo = 0; // no

        /// <summary>
        /// Derived from m_baseContentDirectory; for example, "C:\agent\" gives "C:\agent\cert".
        /// </summary>
        public static string m_sslCertDirectory = ""; // folder dependency issue here
        /// <summary>
        /// Derived the same way; for example, "C:\agent\" gives "C:\agent\ca-bundle.crt".
        /// </summary>
        public static string m_sslCaFile = ""; // folder dependency issue here

        public static string m_blockPageUrl = ""; // no
        public static string m_securityKey; // no
        /// <summary>
        /// loadSettings replaces this initial value, using RUNTIME_MODE_NORMAL when RuntimeMode is
        /// absent and mapping a stored GEN4_SAML to GEN4_AUTO.
        /// </summary>
        public static string m_runtimeMode = Constants.RUNTIME_MODE_GEN4_AUTO; 

        public static string m_vpnProbeUrl = ""; // no
        public static int m_sslCompatability = 0; // non-default header
        public static int m_outlook365Bypass = 0; // non-default header
        public static int m_webExBypass = 0; // non-default header
        public static int m_bypassPrivateSubnets = 0; // no
        /// <summary>
        /// Defaults to -1 both here and when DisabledComponents is absent.
        /// </summary>
        public static int m_disabledComponents = -1;
        /// <summary>
        /// Read from the USSL value, defaulting to Constants.USSL_SSL_ENCRYPTION.
        /// </summary>
        public static int m_useSsl = 0; // non-default config
        public static int m_cloudRegistrationUseSsl = 0; // non-default config
        /// <summary>
        /// The default 8015 here matches the default used when CloudRegistrationPort is absent.
        /// </summary>
        public static int m_cloudRegistrationPort = 8015; // non-default config
        /// <summary>
        /// The default 8016 here matches the default used when CloudRegistrationSslPort is absent.
        /// </summary>
        public static int m_cloudRegistrationSslPort = 8016; // non-default config

        public static int m_alwaysLocal = 0; // non-default config
        public static int m_localSslAgent = 0; // non-default config
        public static int m_redirectAllPorts = 0; // non-default config
        public static int m_blockUdp = 0; // non-default config
        public static string m_localGatewayHost = ""; // non-default config
        public static int m_localGatewayPort; // non-default config
        public static int m_localGatewaySslPort; // non-default config
        public static string m_localGatewaySecurityKey = ""; // non-default config

        /// <summary>
        /// Comma-free raw text as read; these list values are read with the third getter argument
        /// set to true, unlike most settings.
        /// </summary>
        public static string m_ipBypassList = ""; // use by ipbypasslib IP component
        public static string m_ipBlockList = ""; // use by ipbypasslib IP component

        public static string m_appBypassList = ""; // used by ipbypasslib App component
        public static string m_appBlockList = ""; // used by ipbypasslib App component
        public static string m_sha256BlockList = ""; // used by ipbypasslib App component

        /// <summary>
        /// Port ranges in "low-high" form, comma separated; the default "1-79,81-442,444-65535"
        /// covers every port except 80 and 443.
        /// </summary>
        public static string m_transparentTunnelPortRangesList = ""; // used by for building up transparent tunnel port range lists
        /// <summary>
        /// Comma-separated executable names; the default lists several browser and VPN client
        /// executables.
        /// </summary>
        public static string m_transparentTunnelAppExclusionList = ""; // used by for building up transparent tunnel port range lists

        /// <summary>
        /// True only when CaptivePortalDetection equals 1, and that value defaults to 1.
        /// </summary>
        public static bool m_captivePortalDetection = true; // non-default config

        public static bool captivePortalMode = false;
        public static object captivePortalLock = new System.Object();

        // Terminal server settings
        public static bool m_terminalServerMode = false; // non-default config
        /// <summary>
        /// When blank after loading, this is replaced by the computer name, which is also stored
        /// back to the registry.
        /// </summary>
        public static string m_terminalServerDefaultUsername = "";
        public static string m_terminalServerDefaultGroup = "";
        public static string m_terminalServerIgnoredUsernames = ""; // non-default config
        /// <summary>
        /// Starts as the built-in system user names so isIgnoredTerminalServerUsername works before
        /// any load; loadSettings replaces it with the split of the comma string.
        /// </summary>
        public static string[] m_terminalServerIgnoredUsernamesList = Constants.SYSTEM_USER_NAMES;

        /// <summary>
        /// Floor of 1000; loadSettings raises any smaller stored value to 1000.
        /// </summary>
        public static int m_proxyMonitorInterval = 1000;
        /// <summary>
        /// Semicolon-delimited after loading; commas in the stored value are converted, and
        /// private-subnet patterns may be appended.
        /// </summary>
        public static string m_proxyOverride = "";
        public static string m_proxyAutoConfigScript = "";
        public static string m_mitmCaCert = "";
        /// <summary>
        /// Full path of the PEM file written from m_mitmCaCert; it stays empty when no certificate
        /// text is configured.
        /// </summary>
        public static string m_mitmPemFilePath = "";
        /// <summary>
        /// Read from ProxyAuthMacAddress, the same key storeMacAddress writes, so a stored address
        /// appears here only after the next load.
        /// </summary>
        public static string m_cachedMacAddress = "";

        public static string m_uuid = "";
        public static string m_osName = "";
        /// <summary>
        /// Fixed text for a browser configuration file whose first line must be a comment, as its
        /// own first line says.
        /// </summary>
        public static string m_lanlevoFirefoxConfig = "// For some inexplicable reason this file requires a comment at the top of it\r\n" +
                                                    "// lockPref(\"security.enterprise_roots.enabled\", true);\r\n" +
                                                    "lockPref(\"network.proxy.type\", 5);\r\n";
        /// <summary>
        /// Companion preference text that names lanlevo.cfg as the configuration file, tying it to
        /// the text above.
        /// </summary>
        public static string m_lanlevoFirefoxJS = "// For some inexplicable reason this file requires a comment at the top of it\r\n" +
                                                "pref(\"general.config.filename\", \"lanlevo.cfg\");\r\n" +
                                                "pref(\"general.config.obscure_value\", 0);\r\n";

        /// <summary>
        /// Read from ComputerOverridesUser with default 0.
        /// </summary>
        public static int m_computerOverridesUser = 0; // non-default config

        // comma delimited list of subnets; VELDEZO will try and reach a register with one of these
        // subnets, if gateway host fq does not resolve
        public static string m_additionalGatewaySubnets = "";

        /// <summary>
        /// Reset to false at each load, so a reload drops any earlier success flag.
        /// </summary>
        public static bool m_successfullyRegisteredWithCloud = false;
        

        /// <summary>
        /// Keyed by the exact username string with the default ordinal comparer; entries are
        /// overwritten by cacheUserGroups and never removed in this class.
        /// </summary>
        private static IDictionary<string, string> usernameToGroupCache = new Dictionary<string, string>();

        /// <summary>
        /// Loads VELDEZO settings stored in the registry
        /// </summary>
        /// <returns></returns>
        public static Boolean loadSettings(lanleVoSecurityAgent securityAgent)
        {
            // Everything runs inside this try, so any exception logs and returns false, leaving
            // the fields already assigned in place and the rest unchanged.
            try
            {
                // version to drive upgrade, and restart after upgrade logic
                String currVer = RegistryUtils.getStringSetting("Version", "", false).Trim();

                // always store version so it's visible even when no settings loaded
                RegistryUtils.storeStringSetting("Version", Constants.version);

                // An upgrade is detected only when a previous version was stored; for example,
                // stored "" gives false, while stored "1.2" with current "1.3" gives true.
                Boolean upgradeDetected = false;
                if (!String.IsNullOrEmpty(currVer))
                {
                    // Compares against the value read before the store call above, which is why
                    // the read must come first.
                    upgradeDetected = !Constants.version.Trim().Equals(currVer.Trim());
                }

                // must happen first

                // also this used to be TRUE -- now FALSE due to A4.4.60 upgrade concerns
                m_overwriteSettings = (RegistryUtils.getIntSetting("OverwriteSettings", 0, false) == 1);
                // Runs before every other read, so later reads see the key layout prepareRegKeys
                // sets up.
                RegistryUtils.prepareRegKeys(m_overwriteSettings);

                // debug mode replaced log level (1 = default)
                m_debugLevel = RegistryUtils.getIntSetting("LogLevel", 1, false);

                // Absent values yield RUNTIME_MODE_NORMAL, unlike the field's initial GEN4_AUTO.
                m_runtimeMode = RegistryUtils.getStringSetting("RuntimeMode", Constants.RUNTIME_MODE_NORMAL, false);

                // A stored SAML mode is treated as the auto mode, so after loading m_runtimeMode
                // never holds GEN4_SAML.
                if (m_runtimeMode == Constants.RUNTIME_MODE_GEN4_SAML)
                {
                    m_runtimeMode = Constants.RUNTIME_MODE_GEN4_AUTO;
                }

                m_validateSsl = RegistryUtils.getIntSetting("ValidateSsl", 0, false);
                m_blockOnCommFailure = RegistryUtils.getIntSetting("BlockOnCommFail", 0, false);

                m_delayStartSeconds = RegistryUtils.getIntSetting("DSS", 0, false);

                // Only the upper bound is enforced here.
                if (m_delayStartSeconds > 300)
                {
                    Logger.log(1, "Max delay start seconds exceeded at " + m_delayStartSeconds + " seconds, will adjust to 300 seconds.");
                    m_delayStartSeconds = 300;
                }
                
                // An empty host is allowed and only triggers the warning logged further down.
                m_gatewayHost = RegistryUtils.getStringSetting("GatewayHost", "", false).Trim(); // missing gateway
                m_gatewayPort = RegistryUtils.getIntSetting("GatewayPort", 8025, false);

                // The default locator URL is used when IpLocatorUrl is absent; the value is
                // trimmed.
                m_ipLocatorUrl = RegistryUtils.getStringSetting("IpLocatorUrl", "http://203.0.113.2/media/action/myip", false).Trim();

                m_gatewaySslPort = RegistryUtils.getIntSetting("GatewaySslPort", 8026, false);

                m_heartbeatIntervalSeconds = RegistryUtils.getIntSetting("HeartbeatIntervalSeconds", 20, false);

                m_communicationTimeoutMillis = RegistryUtils.getIntSetting("CommunicationTimeoutMillis", 2000, false);

                m_resolutionDelaySeconds = RegistryUtils.getIntSetting("ResolutionDelaySeconds", 2, false);

                m_outsideNetworkIp = RegistryUtils.getStringSetting("OutsideNetworkIp", "", false).Trim(); // missing outside ip
                m_blockPageUrl = RegistryUtils.getStringSetting("BlockPageUrl", "203.0.113.33", false).Trim();

                // Defaults to 1, and a nonzero value later appends the private subnet patterns to
                // m_proxyOverride.
                m_bypassPrivateSubnets = RegistryUtils.getIntSetting("BypassPrivateSubnets", 1, false);
                m_enforceLocalSafeSearch = RegistryUtils.getIntSetting("EnforceLocalSafeSearch", 1, false);
                m_enableCleanImageSearch = RegistryUtils.getIntSetting("EnableCleanImageSearch", 1, false);
                m_useHttpTunneling = RegistryUtils.getIntSetting("UseHttpTunneling", 1, false);
                // Default cache size is 65535 entries and the default expiration is 10 minutes.
                m_urlCacheSize = RegistryUtils.getIntSetting("UrlCacheSize", 65535, false);
                m_cacheExpirationMinutes = RegistryUtils.getIntSetting("UrlCacheTimeoutMinutes", 10, false);
                m_useMachineNameForUsername = RegistryUtils.getIntSetting("UseMachineNameForUsername", 0, false);
                // Falls back to the directory the process loaded from when BaseContentDirectory is
                // absent.
                m_baseContentDirectory = RegistryUtils.getStringSetting("BaseContentDirectory", AppDomain.CurrentDomain.BaseDirectory, false).Trim();
                m_encryption_registration = RegistryUtils.getIntSetting("EncryptionRegistration", 0, false);
                m_registrationInterval = RegistryUtils.getIntSetting("RegistrationInterval", 0, false);
                m_ipBypassList = RegistryUtils.getStringSetting("IPBypassList", "", true).Trim();
                m_ipBlockList = RegistryUtils.getStringSetting("IPBlockList", "", true).Trim();
                m_appBypassList = RegistryUtils.getStringSetting("AppBypassList", "", true).Trim();
                m_appBlockList = RegistryUtils.getStringSetting("AppBlockList", "", true).Trim();
                m_sha256BlockList = RegistryUtils.getStringSetting("SHA256BlockList", "", true).Trim();
                // Trimmed but not validated here; the port range text is parsed elsewhere.
                m_transparentTunnelPortRangesList = RegistryUtils.getStringSetting("TransparentTunnelPortRangeList", "1-79,81-442,444-65535", true).Trim();
                m_transparentTunnelAppExclusionList = RegistryUtils.getStringSetting("TransparentTunnelAppExList", "chrome.exe,firefox.exe,iexplore.exe,vpnui.exe,vpnagent.exe,vpndownloader.exe", true).Trim();

                // Ensures the paths built below concatenate correctly; for example, "C:\agent"
                // becomes "C:\agent\" and then "C:\agent\cert".
                if (!m_baseContentDirectory.EndsWith(@"\"))
                {
                    m_baseContentDirectory += @"\";
                }

                m_sslCertDirectory = m_baseContentDirectory + @"cert";
                m_sslCaFile = m_baseContentDirectory + @"ca-bundle.crt";                

                if (String.IsNullOrEmpty(m_gatewayHost))
                {
                    Logger.log(1, "Warning: Gateway Host is missing.");
                }

                if (!String.IsNullOrEmpty(m_outsideNetworkIp))
                {
                    String[] netSplit = m_outsideNetworkIp.Split(',');

                    foreach (String outside in netSplit)
                    {
                        m_outsideNetworkIpList.Add(outside.Trim());
                    }
                }
                else
                {
                    Logger.log(1, "Outside network IP(s) not specified, will remain in mobile client mode.");
                }

                m_defaultLocal = RegistryUtils.getBoolSetting("DefaultLocal", true, false);
                m_securityKey = RegistryUtils.getStringSetting("SecurityKey", Constants.DEFAULT_SECURITY_KEY, false);

                // hardware ID is using Win32_SystemEnclosure or Win32_NetworkAdapter
                // can take about 3.5 seconds reported by Counter.getAndReset
                Logger.log(1, "Getting hardware ID");
                // Hardware ID, UUID and OS name are fetched here, before the user lookup below.
                m_hardwareId = OSUtils.getHardwareId();
                m_uuid = OSUtils.getUUID();
                m_osName = OSUtils.getOSName();
                Logger.log(1, "Got hardware ID");

                // An empty hardware ID is only logged; loading continues.
                if (String.IsNullOrEmpty(m_hardwareId))
                {
                    Logger.log(1, "Failed to load hardware ID");
                }

                // Called with groupRefreshIfNoGroups false; TerminalServerMode is read later in
                // this method, so on the first load this call sees the field's initial false and
                // performs the lookup.
                updateLoggedOnUsernameAndGroups(securityAgent, false);

                // negative timeouts are out of range; fall back to the 2 second default
                if (m_communicationTimeoutMillis < 0)
                {
                    // For example, a stored -5 is logged here and replaced by 2000.
                    Logger.log(2, "Communication timeout is out of range: " + m_communicationTimeoutMillis + ". Defaulting to 2 seconds.");

                    m_communicationTimeoutMillis = 2000;
                }

                m_sslCompatability = RegistryUtils.getIntSetting("SSLCompat", 0, false);
                m_outlook365Bypass = RegistryUtils.getIntSetting("Outlook365Bypass", 1, false);
                m_webExBypass = RegistryUtils.getIntSetting("WebExBypass", 1, false);
                // The dump reports this value under the label USSL.
                m_useSsl = RegistryUtils.getIntSetting("USSL", Constants.USSL_SSL_ENCRYPTION, false);
                m_vpnProbeUrl = RegistryUtils.getStringSetting("VpnProbeUrl", "", false);

                // A missing DisabledComponents value leaves -1.
                m_disabledComponents = RegistryUtils.getIntSetting("DisabledComponents", -1, false);

                m_redirectAllPorts = RegistryUtils.getIntSetting("RedirectAllPorts", 0, false);

                m_blockUdp = RegistryUtils.getIntSetting("BlockUdp", 0, false);

                // These cloud-registration and diagnostics values are read with the third getter
                // argument true, like the bypass lists.
                m_displayDiagInfo = RegistryUtils.getIntSetting("DisplayDiagInfo", 0, true);

                m_cloudRegistrationUseSsl = RegistryUtils.getIntSetting("CloudRegistrationUseSsl", 0, true);
                m_cloudRegistrationPort = RegistryUtils.getIntSetting("CloudRegistrationPort", 8015, true);
                m_cloudRegistrationSslPort = RegistryUtils.getIntSetting("CloudRegistrationSslPort", 8016, true);

                m_alwaysLocal = RegistryUtils.getIntSetting("AlwaysLocal", 0, false);
                m_localSslAgent = RegistryUtils.getIntSetting("LocalSslAgent", 0, false);
                m_localGatewayHost = RegistryUtils.getStringSetting("LocalGatewayHost", "", false).Trim();

                // The local gateway ports default to the same 8025 and 8026 as the main gateway
                // ports.
                m_localGatewayPort = RegistryUtils.getIntSetting("LocalGatewayPort", 8025, false);
                m_localGatewaySslPort = RegistryUtils.getIntSetting("LocalGatewaySslPort", 8026, false);
                m_localGatewaySecurityKey = RegistryUtils.getStringSetting("LocalGatewaySecurityKey", "", false);

                m_restartAfterUpgrade = RegistryUtils.getIntSetting("RestartAfterUpgrade", 0, false);
                // Any stored value other than 1, including 0 or 2, disables detection.
                m_captivePortalDetection = (RegistryUtils.getIntSetting("CaptivePortalDetection", 1, false) == 1);

                // Only the exact value 1 turns terminal server mode on.
                m_terminalServerMode = RegistryUtils.getIntSetting("TerminalServerMode", 0, false) == 1;
                m_terminalServerDefaultUsername = RegistryUtils.getStringSetting("TerminalServerDefaultUsername", "", false);
                m_terminalServerDefaultGroup = RegistryUtils.getStringSetting("TerminalServerDefaultGroup", "", false);
                // When the value is absent, the default is the built-in system user names joined
                // with commas.
                m_terminalServerIgnoredUsernames = RegistryUtils.getStringSetting("TerminalServerIgnoredUsernames", String.Join(",", Constants.SYSTEM_USER_NAMES), false);

                // terminal server default username may not be defined, which
                // looks a lot better with the actual name showing up.
                // RDS windows server 2012 with user profiles and no default set, it shows as Default User
                // therefore this logic to try and use the computer name
                if (String.IsNullOrWhiteSpace(m_terminalServerDefaultUsername))
                {
                    // Fills a blank default username with the computer name; it is stored back to
                    // the registry only if the name itself is not blank.
                    m_terminalServerDefaultUsername = OSUtils.getComputerName();

                    // stored value won't take effect until the service is restarted, registry settings are static for the life of this process
                    if (!String.IsNullOrWhiteSpace(m_terminalServerDefaultUsername)) 
                    {
                        RegistryUtils.storeStringSetting("TerminalServerDefaultUsername", m_terminalServerDefaultUsername);
                    }
                }

                // Splits the comma list into the array used by isIgnoredTerminalServerUsername;
                // entries keep their surrounding spaces, which the matcher trims.
                try
                {
                    if (!String.IsNullOrEmpty(m_terminalServerIgnoredUsernames))
                    {
                        m_terminalServerIgnoredUsernamesList = m_terminalServerIgnoredUsernames.Split(',');
                    }
                }
                catch
                {
                    m_terminalServerIgnoredUsernames = ""; // parse error, exception on split means first blank was null
                }
                
                // this will update registry, but it will not take affect without agent restart as not available until next
                // load settings, registry settings are static
                if (String.IsNullOrWhiteSpace(m_terminalServerIgnoredUsernames))
                {
                    m_terminalServerIgnoredUsernames = String.Join(",", Constants.SYSTEM_USER_NAMES);

                    // this will update registry, but it will not take affect without agent restart as not available until next
                    // load settings, registry settings are static
                    RegistryUtils.storeStringSetting("TerminalServerIgnoredUsernames", m_terminalServerIgnoredUsernames);

                    // attempt to load variable for good measure in case this is a first time TS client running post install
                    try
                    {
                        m_terminalServerIgnoredUsernamesList = m_terminalServerIgnoredUsernames.Split(',');
                    }
                    catch
                    {
                        // something is wrong here, not sure how this could happen, but regardless we don't want to throw an exception an exit early
                        // its a best effort situation only
                    }
                }


                // Proxy Monitor settings
                m_proxyMonitorInterval = RegistryUtils.getIntSetting("ProxyMonitorInterval", 1000, false);
                // For example, a stored 250 becomes 1000; larger values pass through unchanged.
                if (m_proxyMonitorInterval < 1000)
                {
                    m_proxyMonitorInterval = 1000;
                }

                // replace bogus comma delimiter with correct semicolon delimiter
                m_proxyOverride = RegistryUtils.getStringSetting("ProxyOverride", "", false);
                // For example, "a.example,b.example" becomes "a.example;b.example".
                m_proxyOverride = m_proxyOverride.Replace(',', ';');
                // Appends patterns for 10.x, 192.168.x and each 172.16 through 172.31 second
                // octet, plus the <local> token, each preceded by a semicolon.
                if (m_bypassPrivateSubnets != 0)
                {
                    m_proxyOverride += ";10.*.*.*";
                    m_proxyOverride += ";192.168.*.*";
                    m_proxyOverride += ";172.16.*.*;172.17.*.*;172.18.*.*;172.19.*.*;172.20.*.*;172.21.*.*;172.22.*.*;172.23.*.*;172.24.*.*;172.25.*.*;172.26.*.*;172.27.*.*;172.28.*.*;172.29.*.*;172.30.*.*;172.31.*.*";
                    m_proxyOverride += ";<local>";
                }

                m_proxyAutoConfigScript = RegistryUtils.getStringSetting("ProxyAutoConfigScript", "", false);

                m_computerOverridesUser = RegistryUtils.getIntSetting("ComputerOverridesUser", 0, false);
                m_additionalGatewaySubnets = RegistryUtils.getStringSetting("AdditionalGatewaySubnets", "", false);
                
                // load mitm cert
                m_mitmCaCert = RegistryUtils.getStringSetting("MitmCACert", "", false);
                // Writing the certificate is best effort; a failure is logged and loading
                // continues with m_mitmPemFilePath possibly already set.
                try
                {
                    // Writes only when both the certificate text and the cert directory are
                    // non-blank; the directory is created if missing and the file is overwritten.
                    if (!String.IsNullOrWhiteSpace(m_mitmCaCert) && !String.IsNullOrWhiteSpace(m_sslCertDirectory)) {
                        System.IO.Directory.CreateDirectory(m_sslCertDirectory);
                        // For example, "C:\agent\cert" gives "C:\agent\cert\" followed by the
                        // configured PEM file name.
                        m_mitmPemFilePath = m_sslCertDirectory + @"\" + Constants.GATEWAY_MITM_PEM_FILENAME;
                        System.IO.File.WriteAllText(m_mitmPemFilePath, m_mitmCaCert);
                    }                
                }
                catch (Exception e)
                {
                    Logger.log(1, "Failed to write MITM cert file: " + e.ToString());
                }

                m_successfullyRegisteredWithCloud = false;


                // load cached MAC address for ease of logging
                m_cachedMacAddress = RegistryUtils.getStringSetting("ProxyAuthMacAddress", "", false);

                // basic parameter parsing output - dump registry settings on INFO log level
                if (m_debugLevel >= 1)
                {
                    // The dump is split into three log calls, each starting with its own header.
                    String outVal = "Loaded Parameters:\r\n\r\n";
                    outVal += "Version: " + Constants.version + "\r\n";
                    outVal += "Debug Level: " + m_debugLevel + "\r\n";
                    outVal += "OverwriteSettings: " + m_overwriteSettings.ToString() + "\r\n";
                    outVal += "Outside Network IP(s): " + m_outsideNetworkIp + "\r\n";
                    outVal += "Gateway Host: " + m_gatewayHost + "\r\n";
                    outVal += "Gateway Port: " + m_gatewayPort + "\r\n";
                    outVal += "Gateway SSL Port: " + m_gatewaySslPort + "\r\n";
                    outVal += "Local Gateway Host: " + m_localGatewayHost + "\r\n";
                    outVal += "Local Gateway Port: " + m_localGatewayPort + "\r\n";
                    outVal += "Local Gateway SSL Port: " + m_localGatewaySslPort + "\r\n";
                    outVal += "USSL: " + m_useSsl + "\r\n";
                    outVal += "Always Local: " + m_alwaysLocal + "\r\n";
                    outVal += "Local SSL Agent: " + m_localSslAgent + "\r\n";
                    outVal += "Redirect All Ports: " + m_redirectAllPorts + "\r\n";
                    outVal += "Block UDP: " + m_blockUdp + "\r\n";
                    outVal += "Display Diag Info: " + m_displayDiagInfo + "\r\n";
                    outVal += "Cloud Registration Use SSL: " + m_cloudRegistrationUseSsl + "\r\n";
                    outVal += "Cloud Registration Port: " + m_cloudRegistrationPort + "\r\n";
                    outVal += "Cloud Registration SSL Port: " + m_cloudRegistrationSslPort + "\r\n";
                    outVal += "Hardware ID: " + m_hardwareId + "\r\n";
                    outVal += "OS Name: " + m_osName + "\r\n";
                    outVal += "UUID: " + m_uuid + "\r\n";
                    outVal += "SSL Compatability: " + m_sslCompatability + "\r\n";
                    outVal += "Outlook 365 Bypass: " + m_outlook365Bypass + "\r\n";
                    Logger.log(1, outVal);

                    outVal = "Loaded Parameters (Continued):\r\n\r\n";
                    outVal += "WebEx Bypass: " + m_webExBypass + "\r\n";
                    outVal += "Use Machine Name For Username: " + m_useMachineNameForUsername + "\r\n";
                    outVal += "Username: " + m_username + "\r\n";
                    outVal += "Groups: " + m_groups + "\r\n";
                    outVal += "Resolution Delay Seconds: " + m_resolutionDelaySeconds + "\r\n";
                    outVal += "Encryption Registration: " + m_encryption_registration + "\r\n";
                    outVal += "Registration Interval: " + m_registrationInterval + "\r\n";
                    outVal += "Default Local: " + m_defaultLocal.ToString() + "\r\n";
                    outVal += "IP Bypass List: " + m_ipBypassList + "\r\n";
                    outVal += "IP Block List: " + m_ipBlockList + "\r\n";
                    outVal += "App Bypass List: " + m_appBypassList + "\r\n";
                    outVal += "App Block List: " + m_appBlockList + "\r\n";
                    outVal += "SHA256 Block List: " + m_sha256BlockList + "\r\n";
                    outVal += "Transparent Tunnel Port Range List: " + m_transparentTunnelPortRangesList + "\r\n";
                    outVal += "Transparent Tunnel App Ex List: " + m_transparentTunnelAppExclusionList + "\r\n";
                    outVal += "Block on Comm Fail: " + m_blockOnCommFailure + "\r\n";
                    outVal += "Enforce Local Safe Search: " + m_enforceLocalSafeSearch + "\r\n";
                    outVal += "Enable Clean Image Search: " + m_enableCleanImageSearch + "\r\n";
                    Logger.log(1, outVal);

                    outVal = "Loaded Parameters (Continued):\r\n\r\n";
                    outVal += "Use Http Tunneling: " + m_useHttpTunneling + "\r\n";
                    outVal += "Validate SSL: " + m_validateSsl + "\r\n";
                    outVal += "IP Locator URL: " + m_ipLocatorUrl + "\r\n";
                    outVal += "Base Content Directory: " + m_baseContentDirectory + "\r\n";
                    outVal += "SSL Certificate Directory: " + m_sslCertDirectory + "\r\n";
                    outVal += "SSL CA File: " + m_sslCaFile + "\r\n";
                    outVal += "Block Page URL: " + m_blockPageUrl + "\r\n";
                    outVal += "Bypass Private Subnets: " + m_bypassPrivateSubnets + "\r\n";
                    outVal += "URL Cache Size: " + m_urlCacheSize + "\r\n";
                    outVal += "URL Cache Expiration Minutes: " + m_cacheExpirationMinutes + "\r\n";
                    outVal += "Captive Portal Detection: " + m_captivePortalDetection.ToString() + "\r\n";
                    outVal += "Terminal Server Mode: " + m_terminalServerMode.ToString() + "\r\n";
                    // Terminal server details are included only when that mode is on.
                    if (m_terminalServerMode)
                    {
                        outVal += "Terminal Server Default Username: " + m_terminalServerDefaultUsername + "\r\n";
                        outVal += "Terminal Server Default Group: " + m_terminalServerDefaultGroup + "\r\n";
                        outVal += "Terminal Server Ignored Usernames: " + m_terminalServerIgnoredUsernames + "\r\n";                        
                    }
                    outVal += "Cached Mac Address: " + m_cachedMacAddress + "\r\n";

                    if (m_communicationTimeoutMillis == 0)
                    {
                        outVal += "Communication Timeout set to system default.";
                    }
                    else
                    {
                        outVal += "Communication Timeout Millis: " + m_communicationTimeoutMillis + "\r\n";
                    }

                    outVal += "Restart After Upgrade: " + m_restartAfterUpgrade + "\r\n";
                    outVal += "Upgrade Detected: " + upgradeDetected.ToString() + "\r\n";
                    outVal += "Runtime Mode: " + m_runtimeMode + "\r\n";
                    outVal += "Proxy Override: " + m_proxyOverride + "\r\n";
                    outVal += "Proxy Auto Config Script: " + m_proxyAutoConfigScript + "\r\n";
                    outVal += "Computer Overrides User: " + m_computerOverridesUser + "\r\n";
                    outVal += "Additional Gateway Subnets: " + m_additionalGatewaySubnets + "\r\n";

                    Logger.log(1, outVal);
                }

                // Requires both a detected version change and a positive RestartAfterUpgrade; it
                // then starts an immediate system reboot and still returns true.
                if (upgradeDetected && m_restartAfterUpgrade > 0)
                {
                    Logger.log(1, "Upgrade detected and restart after upgrade is configured. Will restart system.");
                    System.Diagnostics.Process.Start("shutdown", "/r /t 0");
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.log(1, "Exception thrown while loading parameters: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Matches by case-sensitive substring after trimming each entry and skipping blank ones,
        /// so with an entry "SYSTEM" a name such as "NT AUTHORITY\SYSTEM" is ignored.
        /// </summary>
        public static Boolean isIgnoredTerminalServerUsername(string fullUsername)
        {
            if (m_terminalServerIgnoredUsernamesList != null)
            {
                foreach (string item in m_terminalServerIgnoredUsernamesList)
                {
                    if (!String.IsNullOrWhiteSpace(item) && fullUsername.Contains(item.Trim()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True for the two GEN4 modes and the GEN5 auto mode; since loadSettings maps SAML to
        /// auto, the SAML case applies only if the field is set elsewhere.
        /// </summary>
        public static Boolean isProxyBasedRuntimeMode()
        {
            return (Settings.m_runtimeMode == Constants.RUNTIME_MODE_GEN4_SAML ||
                    Settings.m_runtimeMode == Constants.RUNTIME_MODE_GEN4_AUTO ||
                    Settings.m_runtimeMode == Constants.RUNTIME_MODE_GEN5_AUTO);
        }

        /// <summary>
        /// Resolves the logged-on user, derives the short name and groups, pushes them to the
        /// agent, and calls ProxyUtils.init and userSessionChanged only when the full name or the
        /// groups differ from before.
        /// </summary>
        public static void updateLoggedOnUsernameAndGroups(lanleVoSecurityAgent securityAgent, Boolean groupRefreshIfNoGroups)
        {
            lock(m_usernameAndGroupsLock)
            {
                // terminal server mode enumerates remote users on the machine separately
                if (m_terminalServerMode)
                {
                    // Returns without touching any user fields, because terminal server mode
                    // tracks users separately.
                    return;
                }

                // determine change to logged in user
                String prevFullUserName = m_fullUsername;
                String prevGroups = m_groups;

                // Cleared so a failed lookup below leaves it empty rather than stale.
                m_fullUsername = "";

                // overrides default behavior if enabled
                if (m_useMachineNameForUsername > 0 && !String.IsNullOrWhiteSpace(OSUtils.getComputerName()))
                {
                    Logger.log(3, "Use Machine name for username: " + OSUtils.getComputerName());

                    m_fullUsername = OSUtils.getComputerName();
                }

                // applies if the above does not but also if default option is enabled; default windows machines don't have 
                // a case where theres a '\' in the username, so this getUserAccountName return the raw username, windows 
                // server does require parsing with \\, for non-terminal server mode
                if (String.IsNullOrWhiteSpace(m_fullUsername))
                {
                    // Used when the machine-name option is off or the computer name was blank.
                    m_fullUsername = OSUtils.getUserAccountFullName();
                }

                if (String.IsNullOrWhiteSpace(m_fullUsername))
                {
                    Logger.log(2, "Failed to retrieve username.");
                    // This early return leaves m_fullUsername empty while m_username and m_groups
                    // keep their old values, so the next successful lookup counts as a change.
                    return;
                }

                // parse actual username, which is after the '\' - double-checked this should be ok across the board
                m_username = OSUtils.getUserAccountName(m_fullUsername);

                // The refresh flag is passed through unchanged; loadSettings passes false.
                m_groups = OSUtils.getGroupsForUsername(m_fullUsername, m_username, groupRefreshIfNoGroups);

                Logger.log(1, "Found logged on username: " + m_username);
                // The agent receives username and groups on every successful lookup, even when
                // neither has changed.
                securityAgent.setUsername(m_username);
                securityAgent.setGroups(m_groups);

                // notify when the logged in user or groups changed
                if (prevFullUserName != m_fullUsername || prevGroups != m_groups)
                {
                    // Runs before userSessionChanged, so the proxy state is re-initialized before
                    // the agent handles the new session.
                    ProxyUtils.init();
                    securityAgent.userSessionChanged(m_username, m_groups);
                }
            }
        }


        /// <summary>
        /// Store an auth token to propagate to the ibssvc user auth check logic
        /// </summary>
        /// <param name="username"></param>
        /// <param name="token"></param>
        public static Boolean storeProxyAuthToken(String username, String token)
        {
            // Blank usernames or tokens are rejected with false before anything is logged or
            // stored; otherwise the result of the registry store is returned.
            lock (settingsLock)
            {
                if (String.IsNullOrWhiteSpace(username))
                {
                    return false;
                }
                if (String.IsNullOrWhiteSpace(token))
                {
                    return false;
                }

                Logger.log(3, "Caching auth token for user: " + username);
                return RegistryUtils.storeAuthTokenForUser(username, token);
            }
        }

        /// <summary>
        /// Blank input returns false; otherwise the address goes to ProxyAuthMacAddress, the key
        /// loadSettings reads into m_cachedMacAddress on its next run.
        /// </summary>
        public static Boolean storeMacAddress(String macAddress)
        {
            lock (settingsLock)
            {
                if (String.IsNullOrWhiteSpace(macAddress))
                {
                    return false;
                }

                Logger.log(3, "Caching mac address: " + macAddress);

                return RegistryUtils.storeStringSetting("ProxyAuthMacAddress", macAddress);
            }
        }


        #region cache operations

        /// <summary>
        /// gets cached user group
        /// </summary>
        /// <returns></returns>
        public static string getCachedUserGroups(string username)
        {
            // A null or empty username returns "" at once; an unknown username makes the
            // dictionary lookup throw, which is logged at level 3 and also yields "".
            try
            {
                if (string.IsNullOrEmpty(username))
                {
                    return "";
                }

                return usernameToGroupCache[username];
            }
            catch (Exception e)
            {
                Logger.log(3, "Unable to get Cached User Groups: " + e.ToString());

                return "";
            }
        }

        /// <summary>
        /// caches user and group
        /// </summary>
        /// <returns></returns>
        public static Boolean cacheUserGroups(string username, string groups)
        {
            // Rejects an empty username or a null groups value with false; an empty groups string
            // is accepted and replaces any earlier entry for that user.
            try
            {
                if (string.IsNullOrEmpty(username))
                {
                    return false;
                }

                if (groups == null)
                {
                    return false;
                }

                usernameToGroupCache[username] = groups;
            }
            catch (Exception e)
            {
                Logger.log(3, "Unable to set Cached User Groups: " + e.ToString());

                return false;
            }

            return true;
        }

        #endregion cache operations

    }

    /// <summary>
    /// Immutable pairing of a username and its auth token; both are set once in the constructor and
    /// exposed only through getters.
    /// </summary>
    class UserAuthToken
    {
        private String username = "";
        private String authToken = "";

        public UserAuthToken(String username, String authToken)
        {
            this.username = username;
            this.authToken = authToken;
        }

        public String getUsername()
        {
            return username;
        }

        public String getAuthToken()
        {
            return authToken;
        }
    }
}
