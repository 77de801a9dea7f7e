using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Deployment.WindowsInstaller;
using RemoveCertsCustomAction;
using Xunit;
using static Security.Tests.TestEnv;

namespace Security.Tests
{
    // The uninstall custom actions, called as Windows Installer calls them, against Mono's LocalMachine Root store.
    public class CustomActionTests
    {
        static readonly string[] subjects = { "/CN=LanleVoSecurity Test Root", "/CN=Network Security Test Root", "/CN=elviNo Other Test Root" };

        static void removesOnly(int own, System.Func<Session, ActionResult> action)
        {
            X509Certificate2[] certs = subjects.Select(subject => new X509Certificate2(makeCert(subject))).ToArray();
            try
            {
                foreach (X509Certificate2 cert in certs)
                {
                    changeRootStore(cert, true);
                }

                Assert.Equal(ActionResult.Success, action(null));

                for (int i = 0; i < certs.Length; i++)
                {
                    Assert.Equal(i != own, inRootStore(certs[i].Thumbprint));
                }
            }
            finally
            {
                foreach (X509Certificate2 cert in certs)
                {
                    changeRootStore(cert, false);
                }
            }
        }

        [Fact]
        public void removeLocalInspectionCertsRemovesTheLanleVoSecurityRoots()
        {
            removesOnly(0, CustomActions.removeLocalInspectionCerts);
        }

        [Fact]
        public void removeSSLDecryptionCertsRemovesTheNetworkSecurityRoots()
        {
            removesOnly(1, CustomActions.removeSSLDecryptionCerts);
        }
    }
}
