/*
 * Holds the program's shared fixed values: log levels, event log names, the names of settings
 * keys, runtime mode strings, encryption mode numbers, VPN types and certificate file names.
 * Logger compares the levels with Settings.m_debugLevel and uses sSource and sLog for the event
 * log. Most members are const, so their values are compiled into every place that uses them, and
 * changing one needs a rebuild of the code that uses it. version, sSource, sLog and
 * DEFAULT_SECURITY_KEY are plain public static fields, so any code can reassign them at runtime.
 */
using System;

namespace elviNo
{
    class Constants
    {
        // Logging levels
        public const int DEBUG_OFF = 0;
        /// <summary>
        /// Levels rise with detail: Logger writes a message when its level is at most
        /// Settings.m_debugLevel. For example, with m_debugLevel set to 2, messages at levels 1 and
        /// 2 are written and messages at 3 and 4 are dropped.
        /// </summary>
        public const int DEBUG_LEVEL_1 = 1;
        public const int DEBUG_LEVEL_2 = 2;
        public const int DEBUG_LEVEL_3 = 3;
        public const int DEBUG_LEVEL_4 = 4;
        public const string NO_GROUPS = "__VELDEZO_NO_GROUPS__";

        public static string version = "4.4.115";
        /// <summary>
        /// Logger uses this as the source of every event log entry and registers it under the log
        /// named by sLog, the standard Windows Application log.
        /// </summary>
        public static string sSource = "veldezo";
        public static string sLog = "Application";

        /// <summary>
        /// readonly fixes only the array reference, so any code can still overwrite its three
        /// entries. The entries are the names of the built-in Windows service accounts.
        /// </summary>
        public static readonly string[] SYSTEM_USER_NAMES = new string[]
        {
            "NETWORK SERVICE",
            "LOCAL SERVICE",
            "SYSTEM"
        };

        public static string DEFAULT_SECURITY_KEY = "YOUR_DEFAULT_SECURITY_KEY";

        // Check the connection username every X seconds
        public const int USERNAME_MONITOR_INTERVAL_SECONDS = 5;

        // the encryption mode for the communication of the usernames to the gateway.  0 = none, 1 = SSL, 2 = Custom AES, 3+ = TBD
        public const int USSL_NO_ENCRYPTION = 0;
        public const int USSL_SSL_ENCRYPTION = 1;
        public const int USSL_AES_ENCRYPTION = 2;

        // Settings parameters
        public const string OVERWRITE_SETTINGS_PARAM = "OverwriteSettings";
        /// <summary>
        /// Each value below is a key name. Changing a value, rather than the constant's identifier,
        /// changes the key everywhere the constant is used, so settings saved under the old key
        /// would no longer match. Several keys without the _PARAM suffix, such as AUTO_UPDATE_URL
        /// and BLOCK_PAGE_URL, belong to the same set.
        /// </summary>
        public const string VERSION_PARAM = "Version";
        public const string LOG_LEVEL_PARAM = "LogLevel";
        public const string AUTO_UPDATE_URL = "AutoUpdateUrl";
        public const string AUTO_UPDATE_CHECK_INTERVAL_MINUTES = "AutoUpdateCheckIntervalMinutes";
        public const string VALIDATE_SSL_PARAM = "ValidateSsl";
        public const string BLOCK_ON_COMM_FAIL_PARAM = "BlockOnCommFail";
        public const string GATEWAY_HOST_PARAM = "GatewayHost";
        public const string GATEWAY_PORT_PARAM = "GatewayPort";
        public const string GATEWAY_SSL_PORT_PARAM = "GatewaySslPort";
        public const string SECURITY_KEY_PARAM = "SecurityKey";
        public const string COMMUNICATION_TIMEOUT_MILLIS_PARAM = "CommunicationTimeoutMillis";
        public const string RESOLUTION_DELAY_SECONDS_PARAM = "ResolutionDelaySeconds";
        public const string OUTSIDE_NETWORK_IP_PARAM = "OutsideNetworkIp";
        public const string DEFAULT_LOCAL = "DefaultLocal";
        public const string IP_LOCATOR_URL_PARAM = "IpLocatorUrl";
        public const string BASE_CONTENT_DIR_PARAM = "BaseContentDirectory";
        public const string BLOCK_PAGE_URL = "BlockPageUrl";
        public const string BYPASS_PRIVATE_SUBNETS = "BypassPrivateSubnets";
        public const string URL_CACHE_SIZE = "UrlCacheSize";
        public const string URL_CACHE_TIMEOUT_MINUTES = "UrlCacheTimeoutMinutes";
        public const string HEARTBEAT_INTERVAL_SECONDS_PARAM = "HeartbeatIntervalSeconds";
        public const string ENFORCE_LOCAL_SAFE_SEARCH_PARAM = "EnforceLocalSafeSearch";
        public const string ENABLE_CLEAN_IMAGE_SEARCH_PARAM = "EnableCleanImageSearch";
        public const string USE_HTTP_TUNNELING_PARAM = "UseHttpTunneling";
        public const string USE_MACHINE_NAME_FOR_USERNAME_PARAM = "UseMachineNameForUsername";
        /// <summary>
        /// The key string is short and does not resemble the constant's identifier, so search for
        /// the constant rather than the string to find its uses.
        /// </summary>
        public const string DELAY_START_SECONDS_PARAM = "DSS";
        public const string ENCRYPTION_REGISTRATION_PARAM = "EncryptionRegistration";
        public const string REGISTRATION_INTERVAL_PARAM = "RegistrationInterval";
        public const string IP_BYPASS_LIST_PARAM = "IPBypassList";
        public const string IP_BLOCK_LIST_PARAM = "IPBlockList";
        public const string APP_BYPASS_LIST_PARAM = "AppBypassList";
        public const string APP_BLOCK_LIST_PARAM = "AppBlockList";
        public const string SHA256_BLOCK_LIST_PARAM = "SHA256BlockList";
        public const string TRANSPARENT_TUNNEL_PORT_RANGE_LIST_PARAM = "TransparentTunnelPortRangeList";
        public const string TRANSPARENT_TUNNEL_APP_EXCLUSION_LIST_PARAM = "TransparentTunnelAppExList";
        public const string SSL_COMPAT_PARAM = "SSLCompat";
        public const string OUTLOOK_365_BYPASS_PARAM = "Outlook365Bypass";
        public const string WEB_EX_BYPASS_PARAM = "WebExBypass";
        public const string USSL_PARAM = "USSL";
        /// <summary>
        /// The RUNTIME_MODE_* strings further down are the mode values named for this key.
        /// </summary>
        public const string RUNTIME_MODE_PARAM = "RuntimeMode";
        public const string RESTART_AFTER_UPGRADE_PARAM = "RestartAfterUpgrade";
        public const string REDIRECT_ALL_PORTS_PARAM = "RedirectAllPorts";
        public const string BLOCK_UDP_PARAM = "BlockUdp";
        public const string DISPLAY_DIAG_INFO_PARAM = "DisplayDiagInfo";
        public const string CLOUD_REGISTRATION_USE_SSL = "CloudRegistrationUseSsl";
        public const string CLOUD_REGISTRATION_PORT = "CloudRegistrationPort";
        public const string CLOUD_REGISTRATION_SSL_PORT = "CloudRegistrationSslPort";
        public const string ALWAYS_LOCAL_PARAM = "AlwaysLocal";
        public const string LOCAL_SSL_AGENT_PARAM = "LocalSslAgent";
        public const string LOCAL_GATEWAY_HOST_PARAM = "LocalGatewayHost";
        public const string LOCAL_GATEWAY_PORT_PARAM = "LocalGatewayPort";
        public const string LOCAL_GATEWAY_SSL_PORT_PARAM = "LocalGatewaySslPort";
        public const string LOCAL_GATEWAY_SECURITY_KEY_PARAM = "LocalGatewaySecurityKey";
        public const string VPN_PROBE_URL_PARAM = "VpnProbeUrl";

        /// <summary>
        /// Members take implicit values from 0 upward in declaration order, pptp being 0 and
        /// ikev2_cert 5. Inserting or reordering members would change the number behind any value
        /// stored or compared as an int.
        /// </summary>
        public enum vpn_type
        {
            pptp,
            l2tp_psk,
            l2tp_cert,
            ikev2_eap,
            ikev2_mschap,
            ikev2_cert
        }
        public const string DISABLED_COMPONENTS_PARAM = "DisabledComponents";
        public const string PROXY_MONITOR_INTERVAL_PARAM = "ProxyMonitorInterval";
        public const string PROXY_OVERRIDE_PARAM = "ProxyOverride";
        public const string CAPTIVE_PORTAL_DETECTION_PARAM = "CaptivePortalDetection";
        public const string PROXY_AUTO_CONFIG_SCRIPT_PARAM = "ProxyAutoConfigScript";
        public const string CACHED_USERNAME_PARAM = "CachedUsername";
        public const string GROUPS_PARAM = "Groups";
        public const string SAML_SESSION_PARAM = "SAMLSessionCookie";
        public const string COMPUTER_OVERRIDES_USER_PARAM = "ComputerOverridesUser";
        public const string ADDITIONAL_GATEWAY_SUBNETS_PARAM = "AdditionalGatewaySubnets";
        public const string MITM_CA_CERT_PARAM = "MitmCACert";
        public const string TERMINAL_SERVER_MODE_PARAM = "TerminalServerMode";
        public const string TERMINAL_SERVER_DEFAULT_USERNAME = "TerminalServerDefaultUsername";
        public const string TERMINAL_SERVER_DEFAULT_GROUP = "TerminalServerDefaultGroup";
        public const string TERMINAL_SERVER_IGNORED_USERNAMES = "TerminalServerIgnoredUsernames";
        public const string CACHED_MAC_ADDRESS_PARAM = "ProxyAuthMacAddress";

        /// <summary>
        /// All mode strings are lower case, so a comparison that does not ignore case must match
        /// them exactly.
        /// </summary>
        public const string RUNTIME_MODE_NORMAL = "normal";
        public const string RUNTIME_MODE_VPN = "vpn";
        public const string RUNTIME_MODE_GEN4_SAML = "gen4_saml";
        public const string RUNTIME_MODE_GEN4_AUTO = "gen4_auto";
        public const string RUNTIME_MODE_GEN5_AUTO = "gen5_auto";

        /// <summary>
        /// Two file names for gateway certificate data, one for the PEM text encoding and one for
        /// the binary DER encoding, as the constant names show.
        /// </summary>
        public const string GATEWAY_MITM_PEM_FILENAME = "ibsacert.pem";
        public const string GATEWAY_MITM_DER_FILENAME = "ibsacert.cer";

        public const string RAS_VPN_ENTRY_NAME = "lanlevo VPN Entry";

    }
}
