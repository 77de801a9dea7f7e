/*
 * Gathers identity facts about the Windows machine and its interactive user: machine name,
 * hardware and product IDs, OS name, the logged-on user, and group membership. It also makes a few
 * system changes: the IPv6 DisabledComponents value and adding a root CA certificate. User and
 * group lookups try several sources in turn. The user name falls back from WMI to query.exe to a
 * registry cache. Groups fall back from the domain to a registry cache, then gpresult, then local
 * machine groups, and results are cached through RegistryUtils. Most methods catch exceptions, log
 * them and return "" or false.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace elviNo
{
    class OSUtils
    {
        /// <summary>
        /// Shared by configureDisabledComponents, getUserAccountFullName and getGroupsForUsername,
        /// so their registry reads and writes and their multi-source lookups don't interleave
        /// across threads.
        /// </summary>
        private static object m_osUtilsLock = new object();

        /// <summary>
        /// ANSI variant of the WTS session query. Every returned buffer must be released with
        /// WTSFreeMemory, which getUsernameBySessionId does on each path.
        /// </summary>
        [DllImport("Wtsapi32.dll", CharSet = CharSet.Ansi)]
        private static extern bool WTSQuerySessionInformation(
           IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass,
                    out IntPtr ppBuffer, out int pBytesReturned);
        [DllImport("Wtsapi32.dll", CharSet = CharSet.Ansi)]
        private static extern void WTSFreeMemory(IntPtr pointer);
        
        /// <summary>
        /// Returns the joined domain or workgroup name in a buffer the caller must release with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int NetGetJoinInformation(
            string server,
            out IntPtr domain,
            out NetJoinStatus status);
        
        [DllImport("Netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("netapi32.dll")]
        private static extern int NetWkstaUserEnum(
                [MarshalAs(UnmanagedType.LPWStr)] string host,
                int level,
                out IntPtr pBuffer,
                int prefMaxLength,
                out int entriesRead,
                out int totalEntries,
                ref int resumeHandle);

        /// <summary>
        /// Values follow the Win32 NETSETUP_JOIN_STATUS order. Only NetSetupDomainName means the
        /// machine is joined to a domain, which getGroupsFromDomain requires.
        /// </summary>
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }
        /// <summary>
        /// Members are numbered implicitly from 0 and must keep the Win32 WTS_INFO_CLASS order.
        /// Inserting or reordering a member would make WTSQuerySessionInformation return a
        /// different field.
        /// </summary>
        public enum WtsInfoClass
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }
        
        public static String getComputerName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// Takes the UUID of the first Win32_ComputerSystemProduct instance. Returns "" when there
        /// is none or the query throws, a null property included.
        /// </summary>
        public static String getUUID()
        {
            String uuid = "";
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_ComputerSystemProduct");
                foreach (ManagementObject mo in managementClass.GetInstances())
                {
                    uuid = mo.Properties["UUID"].Value.ToString();
                    break;
                }
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while loading uuid: " + e.ToString());
            }

            return uuid;
        }

        /// <summary>
        /// Takes the caption of the first Win32_OperatingSystem instance, or "" on failure.
        /// </summary>
        public static String getOSName()
        {
            String osName = "";

            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_OperatingSystem");
                foreach (ManagementObject mo in managementClass.GetInstances())
                {
                    osName = mo.Properties["caption"].Value.ToString();
                    break;
                }
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while loading OS name: " + e.ToString());
            }

            return osName;
        }

        /// <summary>
        /// Returns the processorID of the first processor only, so a multi-CPU machine yields one
        /// value. Returns "" when there are no instances or the query throws.
        /// </summary>
        public static String getHardwareId()
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("win32_processor");
                foreach (ManagementObject mo in managementClass.GetInstances())
                {
                    return mo.Properties["processorID"].Value.ToString();
                }
                return "";
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while loading hardware ID: " + e.ToString());
            }

            return "";
        }

        /// <summary>
        /// A setting of -1 means "leave the IPv6 DisabledComponents value alone". Any other value
        /// is written under HKLM, which needs a writable key and so admin rights. Returns false
        /// only when opening or writing throws, and true when the write is skipped or succeeds.
        /// </summary>
        public static bool configureDisabledComponents()
        {
            lock (m_osUtilsLock)
            {
                if (Settings.m_disabledComponents != -1)
                {
                    try
                    {
                        using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\TCPIP6\Parameters", true))
                        {
                            reg.SetValue("DisabledComponents", Settings.m_disabledComponents);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.log(1, "Exception thrown while storing registry argument DisabledComponents: " + e.ToString());
                        return false;
                    }
                }
                return true;
            }

            
        }

        public static String getUserAccountName(String fullUserName)
        {
            if (String.IsNullOrEmpty(fullUserName))
            {
                return "";
            }

            String username = "";
            int index = fullUserName.IndexOf('\\');

            if (index <= 0)
            {
                index = fullUserName.IndexOf('/');
            }

            if (index > 0)
            {
                username = fullUserName.Substring(index+1);
            }
            else
            {
                username = fullUserName;
            }

            return username;
        }

        /// <summary>
        /// Tries WMI first, then query.exe, then the last name cached in the registry, each only
        /// when the previous result is blank. A found name is written back to the cache except in
        /// terminal server mode, where the cache is still read but never updated. May return "" or
        /// null when all three sources come up empty.
        /// </summary>
        public static String getUserAccountFullName()
        {
            lock (m_osUtilsLock)
            {
                String fullUserName = getUsernameFromManagementQuery();

                if (String.IsNullOrWhiteSpace(fullUserName))
                {
                    fullUserName = getUsernameFromQuery();
                }

                if (String.IsNullOrWhiteSpace(fullUserName))
                {
                    fullUserName = RegistryUtils.getStringSetting("CachedUsername", "", true);
                }

                if (!String.IsNullOrWhiteSpace(fullUserName))
                {
                    Logger.log(2, "Found username: " + fullUserName);

                    if (!Settings.m_terminalServerMode)
                    {
                        RegistryUtils.storeStringSetting("CachedUsername", fullUserName);
                    }
                }

                return fullUserName;
            }
        }

        private static String getUsernameFromManagementQuery()
        {
            String username = "";
            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystem");
                ManagementObjectCollection moc = query.Get();
                foreach (ManagementObject o in moc)
                {
                    username = (String)o["UserName"];

                    if (!String.IsNullOrWhiteSpace(username))
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while getting logged on username: " + e.ToString());
            }
            return username;
        }

        /// <summary>
        /// Runs query.exe, reads all of its output before waiting for exit, and parses it with
        /// getActiveUserName. Any failure is logged and yields "", and the finally block releases
        /// the process and reader on every path.
        /// </summary>
        private static String getUsernameFromQuery()
        {
            Process p = null;
            StreamReader stdOut = null;
            String username = "";

            try
            {
                p = getQueryUserProcess();
                p.Start();

                stdOut = p.StandardOutput;

                String output = stdOut.ReadToEnd();
                p.WaitForExit();

                username = getActiveUserName(output);
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while getting logged on username from query: " + e.ToString());
            }
            finally
            {
                if (p != null)
                {
                    p.Close();
                }
                if (stdOut != null)
                {
                    stdOut.Close();
                }
            }

            return username;
        }

        /// <summary>
        /// The SysNative path lets a 32-bit process reach the 64-bit System32 copy of query.exe
        /// past file-system redirection. Output is redirected so it can be parsed, which requires
        /// UseShellExecute false.
        /// </summary>
        private static Process getQueryUserProcess()
        {
            /*
            USERNAME              SESSIONNAME        ID  STATE   IDLE TIME  LOGON TIME
            >username               console             1  Active          none   8/14/2018 1:31 PM
            */

            return new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = false,
                    FileName = Environment.ExpandEnvironmentVariables(@"%windir%\SysNative\query.exe"),
                    Arguments = "USER",
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    Verb = "runas"
                }
            };
        }

        /// <summary>
        /// Skips the header (index 0) and splits each line on single spaces, so runs of spaces
        /// become empty columns. The first line with a column exactly "Active" supplies the user:
        /// its first non-empty column with any '&gt;' current-session marker removed. For the
        /// sample output, "&gt;username" splits on '&gt;' into "" and "username", giving
        /// "username". Returns "" when no line is Active.
        /// </summary>
        private static String getActiveUserName(String output)
        {
            String username = "";
            String[] lines = output.Split('\n');
            Boolean activeUser = false;
            String userInfo = "";

            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i] == "")
                {
                    continue;
                }

                String[] columns = lines[i].Split(' ');

                for (int j = 0; j < columns.Length; j++)
                {
                    if (columns[j] == "Active")
                    {
                        activeUser = true;

                        for (int k = 0; k < columns.Length; k++)
                        {
                            if (columns[k] != "" && columns[k] != " ")
                            {
                                userInfo = columns[k];
                                break;
                            }
                        }

                        break;
                    }
                }

                if (activeUser)
                {
                    String[] usernameArray = userInfo.Split('>');

                    if (usernameArray.Length >= 2)
                    {
                        username = usernameArray[1];
                    }
                    else
                    {
                        username = usernameArray[0];
                    }

                    break;
                }
            }

            return username;
        }

        /// <summary>
        /// Tries domain groups first, then the registry cache, then gpresult, then local machine
        /// groups, each only when the previous gave nothing. The result is a comma-separated group
        /// list. Found groups are cached unless gpresult asked otherwise. An empty result is cached
        /// as the NO_GROUPS marker, so later calls with groupRefreshIfNoGroups false return ""
        /// without querying anything. Exceptions from starting gpresult are not caught here.
        /// </summary>
        public static String getGroupsForUsername(String fullUserName, String username, Boolean groupRefreshIfNoGroups)
        {
            lock (m_osUtilsLock)
            {
                String groupString = getGroupsFromDomain(fullUserName);

                if (String.IsNullOrWhiteSpace(groupString))
                {
                    // A cached non-empty list is returned and re-stored without consulting
                    // gpresult or local groups. Only the NO_GROUPS marker triggers the choice
                    // below.
                    groupString = RegistryUtils.getGroupsForUser(fullUserName, "", false).Trim();

                    if (groupString == Constants.NO_GROUPS)
                    {
                        if (groupRefreshIfNoGroups)
                        {
                            groupString = "";
                        }
                        else
                        {
                            Logger.log(2, "Returning no groups (from cache) for user " + fullUserName);
                            return "";
                        }
                    }
                }

                // Starts true; only getGroupStringFromGroupPolicy can clear it through the ref
                // parameter.
                Boolean storeGroupToRegistry = true;

                if (String.IsNullOrWhiteSpace(groupString))
                {
                    groupString = getGroupStringFromGroupPolicy(fullUserName, username, ref storeGroupToRegistry);
                }

                if (String.IsNullOrWhiteSpace(groupString))
                {
                    groupString = getGroupsFromLocalSystem(fullUserName);
                }

                if (!String.IsNullOrWhiteSpace(groupString))
                {
                    Logger.log(2, "Found groups for user " + fullUserName + ". Groups: " + groupString);

                    if (storeGroupToRegistry)
                    {
                        RegistryUtils.storeGroupsForUser(fullUserName, groupString);
                    }
                }
                else
                {
                    Logger.log(2, "No groups for user " + fullUserName);
                    RegistryUtils.storeGroupsForUser(fullUserName, Constants.NO_GROUPS);
                }

                return groupString;
            }
        }

        /// <summary>
        /// Looks the full name up as a SAM account on the local machine and joins each group's
        /// string form with commas, dropping the trailing comma. Returns "" when the user is not
        /// found, has no groups, or the lookup throws.
        /// </summary>
        private static String getGroupsFromLocalSystem(String fullUserName)
        {
            String groupString = "";
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, fullUserName))
                {
                    if (user == null)
                    {
                        return "";
                    }

                    if (user.GetGroups() == null)
                    {
                        return "";
                    }

                    foreach (GroupPrincipal grp in user.GetGroups())
                    {
                        groupString += grp + ",";
                    }

                    if (!String.IsNullOrWhiteSpace(groupString) && groupString[groupString.Length - 1] == ',')
                    {
                        groupString = groupString.Substring(0, groupString.Length - 1);
                    }

                    return groupString;
                }
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while getting local groups for username: " + fullUserName + " " + e.ToString());
            }

            return groupString;
        }

        private static String getGroupsFromDomain(String fullUserName)
        {
            String groupString = "";
            try
            {
                NetJoinStatus status = NetJoinStatus.NetSetupUnknownStatus;
                IntPtr pDomain = IntPtr.Zero;
                // Only the buffer and status are inspected. Without a buffer the domain stays
                // empty and the domain lookup is skipped.
                NetGetJoinInformation(null, out pDomain, out status);
                string domain = "";
                if (pDomain != IntPtr.Zero)
                {
                    domain = Marshal.PtrToStringUni(pDomain);
                    NetApiBufferFree(pDomain);
                }

                string username = getUserAccountName(fullUserName);

                int indexOfSlash = fullUserName.IndexOf('\\');

                if (status == NetJoinStatus.NetSetupDomainName &&
                    !String.IsNullOrWhiteSpace(domain) &&
                    indexOfSlash > -1 &&
                    domain == fullUserName.Substring(0, indexOfSlash))
                {
                    // The context uses the domain of the account running this process, not the one
                    // parsed from fullUserName.
                    using (PrincipalContext context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName))
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username))
                    {
                        foreach (GroupPrincipal grp in user.GetGroups())
                        {
                            groupString += grp + ",";
                        }

                        if (groupString.Length > 0 && groupString[groupString.Length - 1] == ',')
                        {
                            groupString = groupString.Substring(0, groupString.Length - 1);
                        }
                    }
                }

                return groupString;
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while getting domain groups for username: " + fullUserName + " " + e.ToString());
            }

            return groupString;
        }

        /// <summary>
        /// Runs gpresult for the user's user scope and parses its text report. Double quotes are
        /// removed from the name so it stays one quoted argument. Every non-blank line after the
        /// security-groups heading, up to the end of the output, is trimmed and joined with commas.
        /// The heading match relies on the English report text. Nothing here catches exceptions, so
        /// a failure to start gpresult reaches the caller.
        /// </summary>
        private static String getGroupStringFromGroupPolicy(String fullUsername, String userName, ref Boolean storeGroupToRegistry)
        {
            Logger.log(3, "Will try retrieving groups from group policy for user " + userName);

            String groupString = "";
            Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "gpresult.exe",
                    Arguments = "/scope:user /user \"" + (userName ?? "").Replace("\"", "") + "\" /R",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            process.Start();

            String output = process.StandardOutput.ReadToEnd();

            Logger.log(2, "GPRESULT:  " + output);

            process.WaitForExit();
            process.Close();

            String[] lines = output.Split('\n');

            Boolean done = false;

            for (int i = 0; i < lines.Length; i++)
            {
                if (!done && lines[i].Contains(@"The user is a part of the following security groups"))
                {
                    done = true;
                    // Skips the line right after the heading, such as an underline, before
                    // collecting group lines.
                    i++;
                }
                else if (lines[i].Contains(@"USER SETTINGS"))
                {
                    // Skips the line under "USER SETTINGS" and looks at the one after it. If the
                    // output ends there, the result is "". If that line is blank, the groups found
                    // are returned but marked not to be cached.
                    i++;

                    if ((i+1) >= lines.Length)
                    {
                        return "";
                    }
                    else if (String.IsNullOrWhiteSpace(lines[i+1]))
                    {
                        storeGroupToRegistry = false;
                    }
                }
                else if (done)
                {
                    if (!String.IsNullOrWhiteSpace(lines[i].Trim()))
                    {
                        groupString += lines[i].Trim() + ",";
                    }
                }
            }

            if (!String.IsNullOrWhiteSpace(groupString) && groupString[groupString.Length - 1] == ',')
            {
                groupString = groupString.Substring(0, groupString.Length - 1);
            }

            return groupString;
        }

        /// <summary>
        /// Lists accounts for loaded user profiles by translating each profile SID into a
        /// DOMAIN\name account. A SID that fails to translate is skipped silently, and a failed WMI
        /// query gives an empty list. With filterSystemUsers, names the Settings ignore list
        /// matches are left out.
        /// </summary>
        public static ArrayList getLoggedOnUsers(Boolean filterSystemUsers)
        {
            ArrayList loggedOnUsers = new ArrayList();

            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_UserProfile WHERE Loaded = True");
                ManagementObjectCollection moc = query.Get();

                foreach (ManagementObject o in moc)
                {
                    try
                    {
                        Boolean userOk = true;
                        SecurityIdentifier secID = new SecurityIdentifier(o["SID"].ToString());
                        String username = secID.Translate(typeof(NTAccount)).ToString();

                        if (!String.IsNullOrWhiteSpace(username))
                        {
                            if (filterSystemUsers && Settings.isIgnoredTerminalServerUsername(username))
                            {
                                userOk = false;
                            }

                            if (userOk)
                            {
                                loggedOnUsers.Add(username);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Logger.log(2, "Exception thrown while getting logged on usernames: " + e.ToString());
            }

            return loggedOnUsers;
        }

        public static string getUsernameBySessionId(int sessionId, Boolean prependDomain)
        {
            IntPtr user = System.IntPtr.Zero;
            int bytes = 0;
            string username = "SYSTEM";

            if (WTSQuerySessionInformation(System.IntPtr.Zero, sessionId, WtsInfoClass.WTSUserName, out user, out bytes) && bytes > 1)
            {
                username = Marshal.PtrToStringAnsi(user);
                WTSFreeMemory(user);
                user = System.IntPtr.Zero;

                if (prependDomain)
                {
                    if (WTSQuerySessionInformation(System.IntPtr.Zero, sessionId, WtsInfoClass.WTSDomainName, out user, out bytes) && bytes > 1)
                    {
                        username = Marshal.PtrToStringAnsi(user) + "\\" + username;
                        WTSFreeMemory(user);
                        user = System.IntPtr.Zero;
                    }
                }
            }

            // Frees a buffer from a call that succeeded but returned too few bytes, which the
            // branches above did not release.
            if (user != System.IntPtr.Zero)
            {
                WTSFreeMemory(user);
            }

            return username;
        }

        /// <summary>
        /// Adds the certificate to the LocalMachine trusted Root store, which needs admin rights.
        /// The text is passed as ASCII bytes, since X509Certificate2 accepts Base64-encoded as well
        /// as DER data. Returns false for blank input or when parsing, opening or adding throws.
        /// </summary>
        public static bool installBase64EncodedRootCertificate(String base64Cert)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(base64Cert))
                {
                    return false;
                }

                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(Encoding.ASCII.GetBytes(base64Cert), String.Empty, X509KeyStorageFlags.MachineKeySet));
                store.Close();
                return true;
            }
            catch (Exception e)
            {
                Logger.log(1, "Exception thrown while installing root CA cert: " + e.ToString());
            }

            return false;
        }
    }
}
