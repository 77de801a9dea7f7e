using System;
using RemoveCertsCustomAction;

namespace example
{
    // Does the part of Windows Installer at uninstall: calls both custom actions and prints each result.
    // The actions never read their Session, so none is passed.
    class Program
    {
        static void Main()
        {
            Console.WriteLine("removeLocalInspectionCerts: " + CustomActions.removeLocalInspectionCerts(null));
            Console.WriteLine("removeSSLDecryptionCerts: " + CustomActions.removeSSLDecryptionCerts(null));
        }
    }
}
