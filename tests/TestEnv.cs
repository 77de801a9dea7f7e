using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using elviNo;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // A registry, event log and output of the tests' own, and stubs/bin first on PATH, before the first registry access.
    static class TestEnv
    {
        public static readonly string root = findRoot();
        public static readonly string temp = Path.Combine(Path.GetTempPath(), "security-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string eventLog = Path.Combine(temp, "eventlog");
        static readonly StringWriter output = new StringWriter();

        static TestEnv()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(temp, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Console.SetOut(TextWriter.Synchronized(output));
        }

        static string findRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Security.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public const string Parameters = @"Software\LanleVo\VELDEZO\Parameters";
        public const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        // The keys the installer creates, holding the given values; the settings the tests rely on reset.
        public static void reset(params object[] nameValuePairs)
        {
            using (RegistryKey machine = RegistryUtils.getRegistryKey())
            {
                machine.DeleteSubKeyTree(@"Software\LanleVo", false);
                machine.DeleteSubKeyTree(InternetSettings, false);
                machine.CreateSubKey(@"Software\LanleVo\VELDEZO\Cache").Close();
                machine.CreateSubKey(@"Software\LanleVo\VELDEZO\CacheToken").Close();
                machine.CreateSubKey(@"System\CurrentControlSet\Services\TCPIP6\Parameters").Close();
                using (RegistryKey parameters = machine.CreateSubKey(Parameters))
                {
                    for (int i = 0; i < nameValuePairs.Length; i += 2)
                    {
                        parameters.SetValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
                    }
                }
            }
            Settings.m_username = Settings.m_fullUsername = Settings.m_groups = Settings.m_cachedMacAddress = "";
            Settings.m_outsideNetworkIpList.Clear();
            Settings.m_terminalServerMode = Settings.captivePortalMode = false;
            Settings.m_vpnProbeUrl = "";
            clearOutput();
        }

        // the given settings followed by more
        public static object[] with(object[] settings, object[] more)
        {
            return settings.Concat(more).ToArray();
        }

        public static string rootGroups()
        {
            return run("id", "-Gn root").StandardOutput.ReadToEnd().Trim().Replace(' ', ',');
        }

        public static object value(string key, string name)
        {
            using (RegistryKey machine = RegistryUtils.getRegistryKey())
            using (RegistryKey reg = machine.OpenSubKey(key))
            {
                return reg == null ? null : reg.GetValue(name);
            }
        }

        public static string printed()
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        public static void clearOutput()
        {
            lock (output)
            {
                output.GetStringBuilder().Clear();
            }
        }

        // the event log entry holding the message, or null
        public static string logged(string message)
        {
            string dir = Path.Combine(eventLog, "Application");
            return !Directory.Exists(dir) ? null : Directory.GetFiles(dir, "*.log").Select(File.ReadAllText).FirstOrDefault(entry => entry.Contains(message));
        }

        public static bool waitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            return Process.Start(info);
        }

        // stubs/gateway.py on ports of its own; it ends when disposed
        public static Process startGateway(int port, string arguments = "")
        {
            Process gateway = run("python3", Path.Combine(root, "stubs", "gateway.py") + " --port " + port + " " + arguments);
            Assert.True(waitFor(() => connects(port)), "gateway stand-in did not start");
            return gateway;
        }

        public static bool connects(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void end(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
        }

        // a self-signed certificate for localhost with the given subject; returns the PEM file, the key beside it
        public static string makeCert(string subject)
        {
            string pem = Path.Combine(temp, Guid.NewGuid().ToString("N") + ".crt");
            Process openssl = run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"" + subject + "\" " +
                "-addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout " + pem + ".key -out " + pem);
            openssl.WaitForExit();
            Assert.Equal(0, openssl.ExitCode);
            return pem;
        }

        public static bool inRootStore(string thumbprint)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }

        // adds the certificate, or removes it where it is present
        public static void changeRootStore(X509Certificate2 certificate, bool add)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            if (add)
            {
                store.Add(certificate);
            }
            else if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
            {
                store.Remove(certificate);
            }
            store.Close();
        }

        // the service as mono-service runs it: appInit starts it, OnStop ends it
        public static Service1 startService()
        {
            Service1 service = new Service1();
            service.appInit(new string[0]);
            Assert.True(waitFor(() => (bool)field(service, "isAgentStarted")), "service did not start");
            return service;
        }

        public static void stopService(Service1 service)
        {
            typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
        }

        public static object field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }
    }
}
