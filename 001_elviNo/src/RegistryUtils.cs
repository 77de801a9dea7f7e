/*
 * Reads and writes service settings and per-user caches stored under three subkeys of
 * HKEY_LOCAL_MACHINE, always opened through the view that matches the operating system's bitness.
 * Typed getters share one raw lookup, getRegParam, and replace a missing key, missing value or
 * blank string with the caller's default, logging to the event log when asked. Per-user group
 * lists and auth tokens live as values named after the username, and the token cache can be listed
 * in full. At setup, prepareRegKeys moves each "Inst"-prefixed value left by installation onto its
 * plain setting name, optionally overwriting what the service already holds.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Diagnostics;

namespace elviNo
{
    /// <summary>
    /// All members are static and keep no state between calls; every operation opens and disposes
    /// its own registry handles.
    /// </summary>
    public class RegistryUtils
    {
        /// <summary>
        /// Service settings subkey, read by the get*Setting methods and the target of the
        /// installation-value migration.
        /// </summary>
        private const string RegistryKeyParametersPath = @"Software\LanleVo\VELDEZO\Parameters";
        /// <summary>
        /// Each value here is named after a username and holds that user's group string.
        /// </summary>
        private const string RegistryKeyPerUserSettingsGroupCachePath = @"Software\LanleVo\VELDEZO\Cache";
        /// <summary>
        /// Each value here is named after a username and holds that user's auth token;
        /// getAllUserAuthTokens enumerates it.
        /// </summary>
        private const string RegistryKeyPerUserSettingsTokenCachePath = @"Software\LanleVo\VELDEZO\CacheToken";

        /// <summary>
        /// Installation writes a setting as this prefix plus the setting name, for example
        /// "InstLogLevel", and migrateRegParam later moves it to "LogLevel".
        /// </summary>
        private const string INST_PREFIX = "Inst";

        /// <summary>
        /// On a 64-bit OS the 64-bit view is chosen explicitly, so a 32-bit process reads the same
        /// keys as a 64-bit one instead of the redirected ones. The caller owns the returned handle
        /// and must dispose it.
        /// </summary>
        public static RegistryKey getRegistryKey()
        {            
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64: RegistryView.Registry32);
        }

        public static string getStringSetting(string paramName, string defaultValue, bool logIfMissing) {
            return getStringParam(RegistryKeyParametersPath, paramName, defaultValue, logIfMissing);
        }

        /// <summary>
        /// Any exception thrown by the write itself reaches the caller; only a missing Parameters
        /// subkey is turned into a false result.
        /// </summary>
        public static bool storeStringSetting(string paramName, string value) {
            return storeStringRegParam(RegistryKeyParametersPath, paramName, value);
        }

        /// <summary>
        /// A null or empty group string is not written and still counts as success, so the cached
        /// entry keeps its earlier value. Exceptions are logged and reported as false.
        /// </summary>
        public static bool storeGroupsForUser(string username, string groups) {
            try
            {
                if (!String.IsNullOrEmpty(groups))
                {
                    return storeStringRegParam(RegistryKeyPerUserSettingsGroupCachePath, username, groups);
                }
            } catch (Exception e)
            {
                EventLog.WriteEntry(Constants.sSource, "Unable to cache groups for user: " + username + ", Exception: " + e.ToString());
                return false;
            }
            return true;
        }

        public static string getGroupsForUser(string username, string defaultValue, bool logIfMissing) {
            return getStringParam(RegistryKeyPerUserSettingsGroupCachePath, username, defaultValue, logIfMissing);
        }

        /// <summary>
        /// Follows the same rules as storeGroupsForUser: an empty token leaves the cached value
        /// untouched and returns true.
        /// </summary>
        public static bool storeAuthTokenForUser(string username, string authToken)
        {
            try
            {
                if (!String.IsNullOrEmpty(authToken))
                {
                    return storeStringRegParam(RegistryKeyPerUserSettingsTokenCachePath, username, authToken);
                }
            } catch (Exception e)
            {
                EventLog.WriteEntry(Constants.sSource, "Unable to cache auth token for user: " + username + ", Exception: " + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one UserAuthToken for each value in the token cache, taking the value name as the
        /// username. Values that are blank or whitespace are skipped, and a missing subkey is
        /// logged and gives an empty list rather than null.
        /// </summary>
        public static ArrayList getAllUserAuthTokens()
        {
            ArrayList userAuthTokens = new ArrayList();
            using (RegistryKey localKey = getRegistryKey())
            using (RegistryKey reg = localKey.OpenSubKey(RegistryKeyPerUserSettingsTokenCachePath, false))
            {
                if (null != reg)
                {
                    foreach (string username in reg.GetValueNames())
                    {
                        // Each value is expected to be a string; the cast does not convert other
                        // registry kinds.
                        string authToken = (string)reg.GetValue(username);
                        if (!String.IsNullOrWhiteSpace(authToken))
                        {
                            UserAuthToken uat = new UserAuthToken(username, authToken);
                            userAuthTokens.Add(uat);
                        }
                    }
                }
                else
                {
                    EventLog.WriteEntry(Constants.sSource, "Exception thrown while reading registry key " + RegistryKeyPerUserSettingsTokenCachePath);
                }
            }

            return userAuthTokens;
        }

        public static string getAuthTokenForUser(string username, string defaultValue, bool logIfMissing)
        {
            return getStringParam(RegistryKeyPerUserSettingsTokenCachePath, username, defaultValue, logIfMissing);
        }

        public static int getIntSetting(string paramName, int defaultValue, bool logIfMissing) {
            return getIntParam(RegistryKeyParametersPath, paramName, defaultValue, logIfMissing);
        }

        public static bool getBoolSetting(string paramName, bool defaultValue, bool logIfMissing) {
            return getBoolParam(RegistryKeyParametersPath, paramName, defaultValue, logIfMissing);
        }

        /// <summary>
        /// A missing subkey, a missing value and a whitespace-only value all produce defaultValue,
        /// because getRegParam returns null in the first two cases. Other values are trimmed before
        /// use.
        /// </summary>
        public static string getStringParam(string directoryPath, string paramName, string defaultValue, bool logIfMissing) {
            string paramVal = (string)getRegParam(directoryPath, paramName);

            if (String.IsNullOrWhiteSpace(paramVal)) {
                if (logIfMissing) {
                    EventLog.WriteEntry(Constants.sSource, "Failed to load " + paramName + " value from registry. Defaulting to: " + defaultValue);
                }
                return defaultValue;
            }

            //these values may be stored with escaped backslashes, so they are unescaped before use
            if (paramName == "GatewayHost" || paramName == "ProxyAutoConfigScript")
            {
                // Trimming happens before unescaping, so whitespace written as an escape sequence
                // survives. For example, stored text with a doubled backslash such as C:\\pac.js
                // is returned as C:\pac.js.
                return System.Text.RegularExpressions.Regex.Unescape(paramVal.Trim());
            }
            
            return paramVal.Trim();
        }

        /// <summary>
        /// keyName must be a full path that begins with a root name such as HKEY_LOCAL_MACHINE. The
        /// view is not chosen here, so unlike getRegistryKey the process's default view applies.
        /// Any exception, including an invalid root, gives defaultValue.
        /// </summary>
        public static string getRegistryValueAsString(string keyName, string valueName, string defaultValue)
        {
            try
            {                
                // Passing null as the fallback means a missing value and a missing key both come
                // back as null, and both map to defaultValue.
                Object val = Registry.GetValue(keyName, valueName, null);
                string returnStr = "";

                if (val != null)
                {
                    returnStr = Convert.ToString(val);                    
                }
                else
                {
                    return defaultValue;
                }

                return returnStr;
            }
            catch
            {
                return defaultValue;
            }
        }

        
        /// <summary>
        /// Converts the value with Convert.ToInt32, so a DWORD 7 gives 7 and a string "42" gives
        /// 42. Any exception gives defaultValue.
        /// </summary>
        public static int getRegistryValueAsInt32(string keyName, string valueName, int defaultValue)
        {
            try
            {
                // The fallback here is "", not null. A missing value therefore returns "",
                // Convert.ToInt32 throws a FormatException, and the catch returns defaultValue. A
                // missing key returns null and takes the explicit default branch.
                Object val = Registry.GetValue(keyName, valueName, "");
                int returnInt = 0;

                if (val != null)
                {
                    returnInt = Convert.ToInt32(val);
                }
                else
                {
                    return defaultValue;
                }

                return returnInt;
            }
            catch
            {
                return defaultValue;
            }
        }
        

        /// <summary>
        /// Only a null lookup falls back to the default. Any value that is present must be a
        /// REG_DWORD, because the unboxing cast accepts only a boxed int, not a string or a 64-bit
        /// value.
        /// </summary>
        public static int getIntParam(string directoryPath, string paramName, int defaultValue, bool logIfMissing) {
            Object val = getRegParam(directoryPath, paramName);

            if (val == null) {
                if (logIfMissing) {
                    EventLog.WriteEntry(Constants.sSource, "Failed to load " + paramName + " value from registry. Defaulting to: " + defaultValue);
                }
                return defaultValue;
            }

            return (int)val;
        }

        /// <summary>
        /// Settings are stored as DWORDs: 0 means false and any other number means true. For
        /// example, a stored 2 reads as true. A missing key or value gives defaultValue.
        /// </summary>
        public static bool getBoolParam(string directoryPath, string paramName, bool defaultValue, bool logIfMissing) {
            Object val = getRegParam(directoryPath, paramName);

            if (val == null) {
                if (logIfMissing) {
                    EventLog.WriteEntry(Constants.sSource, "Failed to load " + paramName + " value from registry. Defaulting to: " + defaultValue.ToString());
                }
                return defaultValue;
            }

            if ((int)val == 0) {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Opens the subkey read-only and returns the raw boxed value, or null when the subkey or
        /// value is missing. Only a missing subkey is logged here, so callers decide whether a
        /// missing value is worth reporting.
        /// </summary>
        public static object getRegParam(string directoryPath, string paramName) {
            object paramVal = null;

            using (RegistryKey localKey = getRegistryKey())
            using (RegistryKey reg = localKey.OpenSubKey(directoryPath, false))
            {
                if (null != reg)
                {
                    paramVal = reg.GetValue(paramName);
                }
                else
                {
                    EventLog.WriteEntry(Constants.sSource, "Exception thrown while reading registry argument " + paramName);
                }
            }

            return paramVal;
        }

        /// <summary>
        /// Opens the subkey for writing but does not create it, so the subkey must already exist.
        /// Because a string is passed, the value is written as REG_SZ and replaces any earlier
        /// value of that name.
        /// </summary>
        public static bool storeStringRegParam(string directoryPath, string paramName, string value) {
            using (RegistryKey localKey = getRegistryKey())
            using (RegistryKey reg = localKey.OpenSubKey(directoryPath, true))
            {
                if (null != reg)
                {
                    reg.SetValue(paramName, value);
                }
                else
                {
                    EventLog.WriteEntry(Constants.sSource, "Exception thrown while storing registry argument " + paramName);
                    return false;
                }
            }

            return true;
        }

        //this function is called from prepareRegKeys to migrate installation registry values into the service settings
        public static bool migrateRegParam(string directoryPath, string paramName, bool overwriteIfExists)
        {
            // Every exception, including one from a delete or a write, is logged and reported as
            // false. A missing subkey is only logged and still returns true.
            try
            {
                object paramValInst = null;
                object paramVal = null;

                using (RegistryKey localKey = getRegistryKey())
                using (RegistryKey reg = localKey.OpenSubKey(directoryPath, true))
                {
                    if (null != reg)
                    {
                        paramValInst = reg.GetValue(INST_PREFIX + paramName); //installation registry key value
                        paramVal = reg.GetValue(paramName);

                        // Nothing happens unless an installation value exists. When one exists, it
                        // is always removed afterwards, whether or not it was copied.
                        if (paramValInst != null) //if installation reg key has a value
                        {
                            // Worked case: InstLogLevel=3 and LogLevel=1. With overwriteIfExists
                            // false, LogLevel stays 1. With true, LogLevel becomes 3. In both
                            // cases InstLogLevel is then deleted.
                            if (overwriteIfExists || paramVal == null) //override value was passed in or there was no value in service
                            {
                                if (paramVal != null)
                                {
                                    reg.DeleteValue(paramName); //delete original it if exists (can't change value type without deleting it)
                                }

                                // The kind is read from the installation value so the copy keeps
                                // its type. For example, a DWORD stays a DWORD, which getIntParam
                                // and getBoolParam need for their casts.
                                RegistryValueKind regVK = reg.GetValueKind(INST_PREFIX + paramName);
                                reg.SetValue(paramName, paramValInst, regVK);
                            }
                            // This delete runs last so the value is still present for GetValueKind
                            // above. If the copy throws first, the installation value stays and a
                            // later run can retry the move.
                            reg.DeleteValue(INST_PREFIX + paramName); //delete installation key
                        }
                    }
                    else
                    {
                        EventLog.WriteEntry(Constants.sSource, "Exception thrown while reading registry argument " + paramName);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Constants.sSource, "Exception thrown while preparing reg param " + paramName + ": " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Migrates every known setting name in turn under the Parameters subkey. Each name is
        /// handled on its own. migrateRegParam logs its own failures and returns false without
        /// throwing, and that result is not checked here, so one failed name does not stop the
        /// names after it. overwriteSettings decides whether installation values replace settings
        /// the service already holds.
        /// </summary>
        public static bool prepareRegKeys(bool overwriteSettings)
        {
            try
            {
                migrateRegParam(RegistryKeyParametersPath, "LogLevel", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "AutoUpdateUrl", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "AutoUpdateCheckIntervalMinutes", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "ValidateSsl", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "BlockOnCommFail", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "GatewayHost", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "GatewayPort", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "GatewaySslPort", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "SecurityKey", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "CommunicationTimeoutMillis", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "ResolutionDelaySeconds", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "OutsideNetworkIp", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "DefaultLocal", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "IpLocatorUrl", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "BaseContentDirectory", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "BlockPageUrl", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "BypassPrivateSubnets", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "UrlCacheSize", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "UrlCacheTimeoutMinutes", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "HeartbeatIntervalSeconds", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "EnforceLocalSafeSearch", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "EnableCleanImageSearch", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "UseHttpTunneling", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "UseMachineNameForUsername", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "DSS", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "SSLCompat", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "Outlook365Bypass", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "WebExBypass", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "USSL", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "RestartAfterUpgrade", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "EncryptionRegistration", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "RegistrationInterval", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "IPBypassList", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "IPBlockList", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "AppBypassList", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "AppBlockList", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "SHA256BlockList", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "ProxyAuthMacAddress", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "AlwaysLocal", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "LocalSslAgent", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "LocalGatewayHost", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "LocalGatewayPort", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "LocalGatewaySslPort", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "LocalGatewaySecurityKey", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "DisabledComponents", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "ProxyAutoConfigScript", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "ProxyMonitorInterval", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "ProxyOverride", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "CaptivePortalDetection", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "TransparentTunnelPortRangeList", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "TransparentTunnelAppExList", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "RedirectAllPorts", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "BlockUdp", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "DisplayDiagInfo", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "CloudRegistrationUseSsl", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "CloudRegistrationPort", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "CloudRegistrationSslPort", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "MitmCACert", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "TerminalServerMode", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "TerminalServerDefaultUsername", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "TerminalServerDefaultGroup", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "TerminalServerIgnoredUsernames", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "RuntimeMode", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "SAMLSessionCookie", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "VpnProbeUrl", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "ComputerOverridesUser", overwriteSettings);
                migrateRegParam(RegistryKeyParametersPath, "AdditionalGatewaySubnets", overwriteSettings);

                return true;
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Constants.sSource, "Exception thrown while preparing registry: " + e.ToString());
                return false;
            }
        }
    }
}
