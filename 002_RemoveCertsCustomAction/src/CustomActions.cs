/*
 * Two Windows Installer custom actions remove certificates whose subject name matches a fixed
 * string from the local machine's trusted root store. Both use one helper that opens the store
 * read-write, deletes the matches and closes the store, and both return Success even if that
 * fails.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace RemoveCertsCustomAction
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult removeLocalInspectionCerts(Session session)
        {
            deleteCertificates("LanleVoSecurity");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult removeSSLDecryptionCerts(Session session)
        {
            deleteCertificates("Network Security");
            return ActionResult.Success;
        }

        private static void deleteCertificates(String certName)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                // FindBySubjectName matches any subject that contains the string, and false
                // includes certificates that fail validation.
                var certs = store.Certificates.Find(X509FindType.FindBySubjectName, certName, false);

                foreach (X509Certificate2 cert in certs)
                {
                    store.Remove(cert);
                }
            }
            catch (Exception e)
            {
                // Errors such as denied write access are only printed, so the install continues.
                Console.WriteLine("Certificate uninstall failed: " + e.Message);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
