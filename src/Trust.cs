using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Renvolix
{
    /// <summary>
    /// The trust that the updater's HTTPS requests rest on: the system's, and a root certificate
    /// trust.cer (DER or PEM) beside the program when there is one.
    /// </summary>
    static class Trust
    {
        public static void Install()
        {
            string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "trust.cer");
            if (!File.Exists(path)) return;
            X509Certificate2 root;
            // Install runs in the form's constructor: a file that can't be read leaves the
            // system's trust as it is.
            try { root = new X509Certificate2(File.ReadAllBytes(path)); }
            catch { return; }
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
            {
                if (errors == SslPolicyErrors.None) return true;
                // Only an unknown chain may be mended, and only by a chain that ends in this root.
                if (errors != SslPolicyErrors.RemoteCertificateChainErrors) return false;
                using (X509Chain own = new X509Chain())
                {
                    own.ChainPolicy.ExtraStore.Add(root);
                    own.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (!own.Build(new X509Certificate2(cert))) return false;
                    X509Certificate2 top = own.ChainElements[own.ChainElements.Count - 1].Certificate;
                    return top.Thumbprint == root.Thumbprint;
                }
            };
        }
    }
}
