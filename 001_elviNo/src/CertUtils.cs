/*
 * Prepares the SSL files the program needs and installs certificates into the local machine's
 * certificate stores. init runs two steps in order and stops at the first one that fails: first it
 * creates an SSL subfolder under Settings.m_sslCertDirectory, then it rewrites
 * Settings.m_sslCaFile from a bundle embedded in the assembly. Both steps skip their work and
 * report success when Settings says the runtime mode is proxy based. Separately, addGatewayCert
 * loads a certificate file into the TrustedPeople store, and addCACert downloads JSON, takes its
 * caCert value and adds that certificate to the trusted Root store. The two install methods return
 * nothing, so callers cannot tell success from a logged failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.XPath;

namespace elviNo
{
    class CertUtils
    {

        /// <summary>
        /// Returns true only if both steps succeed; a failed directory step means the CA file is
        /// never written, and only the log says which step failed.
        /// </summary>
        public static bool init()
        {

            if (!initializeCertDirectory())
            {
                return false;
            }

            if (!initializeSslCaFile())
            {
                return false;
            }

            return true;
        }

        public static bool initializeCertDirectory()
        {
            // Proxy-based runtime mode creates no folder and still counts as success.
            if (Settings.isProxyBasedRuntimeMode())
            {
                return true;
            }

            try
            {
                // CreateDirectory also builds any missing parent folders, so a missing
                // m_sslCertDirectory is created together with SSL.
                if (!Directory.Exists(Settings.m_sslCertDirectory + @"\SSL"))
                {
                    Logger.log(Constants.DEBUG_LEVEL_2, "Certificates do not exists, will recreate certificates. Creating SSL cert directory: " + Settings.m_sslCertDirectory);
                    Directory.CreateDirectory(Settings.m_sslCertDirectory + @"\SSL");
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as denied access, becomes false so that init stops before
                // touching the CA file.
                Logger.log(Constants.DEBUG_LEVEL_1, "Exception thrown while initializing SSL cert directory: " + ex);
                return false;
            }
        }

        public static void addGatewayCert(string certName)
        {
            // FileInfo resolves certName against the current working directory, so a relative name
            // depends on where the process was started.
            FileInfo fileInfo = new FileInfo(certName);
            string certPath = fileInfo.FullName;
            X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            FileStream fs = null;
            try
            {
                if(!File.Exists(certPath))
                {
                    Logger.log(Constants.DEBUG_LEVEL_1, "Certificate does not exit: " + certPath);
                    return;
                }
                fs = new FileStream(certPath, FileMode.Open, FileAccess.Read);
                // MaxAllowed opens the store with the highest access the caller has; without write
                // access the later Add throws CryptographicException, which is logged below.
                store.Open(OpenFlags.MaxAllowed);
                // The whole file is read into one buffer sized from its length, and Import works
                // out the encoding from the bytes themselves.
                int size = (int) fs.Length;
                
                
                byte[] certData = new byte[size];

                fs.Read(certData, 0, size);

                X509Certificate2 cert = new X509Certificate2();
                cert.Import(certData);
                store.Add(cert);

                Logger.log(Constants.DEBUG_LEVEL_1, "Certificate is successfully added: " + certPath);
                return;
            }
            catch (CryptographicException e)
            {
                // Only CryptographicException is caught; an IO or access exception from opening
                // the file reaches the caller after the finally block has run.
                Logger.log(Constants.DEBUG_LEVEL_1, "Certificate adding error: " + e.ToString());
                return;
            }
            finally
            {
                // Runs on every path, including the early return for a missing file, where the
                // store was never opened.
                store.Close();
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Deletes any existing CA file and writes it again from the embedded resource, so on each
        /// non-proxy run the shipped bundle replaces whatever is on disk.
        /// </summary>
        public static bool initializeSslCaFile()
        {
            if (Settings.isProxyBasedRuntimeMode())
            {
                return true;
            }

            try
            {
                Logger.log(Constants.DEBUG_LEVEL_2, "Initializing SSL CA file: " + Settings.m_sslCaFile);
                if (File.Exists(Settings.m_sslCaFile))
                {
                    File.Delete(Settings.m_sslCaFile);
                }

                // The resource name must match the embedded file's manifest name exactly;
                // otherwise the stream is null and the StreamReader constructor throws, and the
                // old file is already gone by then.
                using (Stream stream = Assembly.GetExecutingAssembly().
                GetManifestResourceStream("elviNo.Resources.ca-bundle.crt"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    String result = reader.ReadToEnd();
                    // WriteAllText writes the text as UTF-8 without a byte order mark.
                    File.WriteAllText(Settings.m_sslCaFile, result);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.log(Constants.DEBUG_LEVEL_1, "Exception thrown while initializing SSL CA file: " + ex);
                return false;
            }
        }
        /// <summary>
        /// Expects url to return JSON. JsonReaderWriterFactory exposes it as XML, so the caCert
        /// property can be found by XPath. Its text is then parsed as a certificate and added to
        /// the machine's trusted Root store.
        /// </summary>
        public static void addCACert(string url)
        {
            Logger.log(Constants.DEBUG_LEVEL_1, "Installing new CA cert to " + Settings.m_gatewayHost);
            WebClient newWebClient = new WebClient();
            X509Store store = null;

            try
            {
                string content = newWebClient.DownloadString(url);
                XElement xml = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(content),
                                             new System.Xml.XmlDictionaryReaderQuotas()));
                Console.WriteLine(xml.XPathSelectElement("//caCert").Value);
                // //caCert matches the first caCert element at any depth; if there is none,
                // XPathSelectElement returns null and .Value throws, which lands in the catch.
                X509Certificate2 cert = new X509Certificate2(Encoding.UTF8.GetBytes(xml.XPathSelectElement("//caCert").Value));
                // The store is created only after the certificate has parsed, so download or parse
                // failures leave store null and finally skips Close.
                store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);

            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed here, so the caller gets no signal.
                Logger.log(Constants.DEBUG_LEVEL_1, "Exception thrown while downloading and installing certificate: " + ex);
            }
            finally
            {
                if (store != null)
                {
                    store.Close();
                }
            }
        }
    }
}
