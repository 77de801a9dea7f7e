using System;
using Microsoft.Win32;

namespace elviNo
{
    class ProxyUtils
    {
        private const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string InternetSettingsPolicyPath = @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";

        private static object m_proxyUtilsLock = new object();

        // machine-wide proxy settings apply to every user
        public static void init()
        {
            lock (m_proxyUtilsLock)
            {
                try
                {
                    using (RegistryKey localKey = RegistryUtils.getRegistryKey())
                    using (RegistryKey reg = localKey.CreateSubKey(InternetSettingsPolicyPath))
                    {
                        reg.SetValue("ProxySettingsPerUser", 0, RegistryValueKind.DWord);
                    }
                }
                catch (Exception e)
                {
                    Logger.log(1, "Exception thrown while initializing proxy settings: " + e.ToString());
                }
            }
        }

        public static void enableSystemProxy(lanleVoSecurityAgent securityAgent)
        {
            lock (m_proxyUtilsLock)
            {
                try
                {
                    Logger.log(2, "Enabling system proxy: " + getProxyServer());

                    using (RegistryKey localKey = RegistryUtils.getRegistryKey())
                    using (RegistryKey reg = localKey.CreateSubKey(InternetSettingsPath))
                    {
                        reg.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                        reg.SetValue("ProxyServer", getProxyServer());
                        reg.SetValue("ProxyOverride", Settings.m_proxyOverride);

                        if (!String.IsNullOrWhiteSpace(Settings.m_proxyAutoConfigScript))
                        {
                            reg.SetValue("AutoConfigURL", Settings.m_proxyAutoConfigScript);
                        }
                        else
                        {
                            reg.DeleteValue("AutoConfigURL", false);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.log(1, "Exception thrown while enabling system proxy: " + e.ToString());
                }
            }
        }

        public static void disableSystemProxy(lanleVoSecurityAgent securityAgent)
        {
            lock (m_proxyUtilsLock)
            {
                try
                {
                    Logger.log(2, "Disabling system proxy.");

                    using (RegistryKey localKey = RegistryUtils.getRegistryKey())
                    using (RegistryKey reg = localKey.CreateSubKey(InternetSettingsPath))
                    {
                        reg.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                        reg.DeleteValue("AutoConfigURL", false);
                    }
                }
                catch (Exception e)
                {
                    Logger.log(1, "Exception thrown while disabling system proxy: " + e.ToString());
                }
            }
        }

        public static bool isSystemProxyProperlyConfigured()
        {
            lock (m_proxyUtilsLock)
            {
                try
                {
                    using (RegistryKey localKey = RegistryUtils.getRegistryKey())
                    using (RegistryKey reg = localKey.CreateSubKey(InternetSettingsPath))
                    {
                        object proxyEnable = reg.GetValue("ProxyEnable");
                        string autoConfigUrl = (string)reg.GetValue("AutoConfigURL", "");

                        return proxyEnable is int && (int)proxyEnable == 1 &&
                            getProxyServer().Equals(reg.GetValue("ProxyServer")) &&
                            Settings.m_proxyOverride.Equals(reg.GetValue("ProxyOverride")) &&
                            autoConfigUrl == (String.IsNullOrWhiteSpace(Settings.m_proxyAutoConfigScript) ? "" : Settings.m_proxyAutoConfigScript);
                    }
                }
                catch (Exception e)
                {
                    Logger.log(1, "Exception thrown while checking system proxy: " + e.ToString());
                }

                return false;
            }
        }

        private static string getProxyServer()
        {
            return Settings.m_gatewayHost + ":" + Settings.m_gatewayPort;
        }
    }
}
