using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace Renvolix.Tests
{
    /// <summary>
    /// The update over HTTPS from openssl's file server on 127.0.0.1, whose certificate comes
    /// from a root made here: trusted with that root as trust.cer beside the updater, refused
    /// without it or with another root.
    /// </summary>
    public class TrustTests
    {
        /// <summary>
        /// Fails the test on a nonzero exit; stderr is drained before WaitForExit so a full pipe
        /// cannot stall openssl.
        /// </summary>
        static void OpenSsl(string folder, string args)
        {
            ProcessStartInfo si = new ProcessStartInfo("openssl", args);
            si.WorkingDirectory = folder;
            si.UseShellExecute = false;
            si.RedirectStandardError = true;
            using (Process p = Process.Start(si))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void UpdateOverHttpsTrustsOnlyTheGivenRoot()
        {
            string certs = Host.Folder("certs");
            OpenSsl(certs, "req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.pem -days 2 -subj /CN=Root");
            // Same /CN=Root as the first, so only the key tells the two roots apart.
            OpenSsl(certs, "req -x509 -newkey rsa:2048 -nodes -keyout other.key -out other.pem -days 2 -subj /CN=Root");
            OpenSsl(certs, "req -newkey rsa:2048 -nodes -keyout site.key -out site.csr -subj /CN=127.0.0.1");
            File.WriteAllText(Path.Combine(certs, "san"), "subjectAltName=IP:127.0.0.1\n");
            OpenSsl(certs, "x509 -req -in site.csr -CA root.pem -CAkey root.key -CAcreateserial -out site.pem -days 2 -extfile san");

            // openssl -WWW serves the files below its working folder.
            string www = Host.Folder("www"), files = Path.Combine(www, "updater", "files");
            Directory.CreateDirectory(files);
            byte[] game = File.ReadAllBytes(Path.Combine(Host.Build, "game.exe"));
            File.WriteAllBytes(Path.Combine(files, "game.exe"), game);
            string sha;
            using (SHA256 h = SHA256.Create())
                sha = System.BitConverter.ToString(h.ComputeHash(game)).Replace("-", "").ToLowerInvariant();
            // A manifest of the same shape UpdateServer builds, with version 3, which the success
            // line must report.
            File.WriteAllText(Path.Combine(www, "updater", "manifest.json"), "{\"version\": \"3\", \"files\": [{\"path\": \"game.exe\", \"size\": "
                + game.Length + ", \"sha256\": \"" + sha + "\"}]}");

            int port = Host.FreePort();
            string site = "https://127.0.0.1:" + port;
            ProcessStartInfo si = new ProcessStartInfo("openssl", "s_server -quiet -WWW -accept 127.0.0.1:" + port
                + " -cert " + Path.Combine(certs, "site.pem") + " -key " + Path.Combine(certs, "site.key"));
            si.WorkingDirectory = www;
            si.UseShellExecute = false;
            si.RedirectStandardInput = true;
            // Serve returns once the port accepts connections; disposing it kills s_server.
            using (Host.Serve(port, si))
            {
                string trusted = Host.Client("trusted");
                File.Copy(Path.Combine(certs, "root.pem"), Path.Combine(trusted, "trust.cer"));
                // --no-launch leaves the game unstarted, so the updater closes by itself, as
                // Host.Updater waits for.
                Assert.Contains("Клиент обновлён (версия 3)", Host.Updater(trusted, "--site", site, "--auto", "--no-launch"));

                string plain = Host.Client("plain");
                // No trust.cer leaves only the system's trust, which does not know this root.
                Host.UpdaterUntil(plain, "Не удалось связаться с сервером", "--site", site, "--auto");

                // Another root of the same name is not the one that signed the site.
                string other = Host.Client("other");
                File.Copy(Path.Combine(certs, "other.pem"), Path.Combine(other, "trust.cer"));
                Host.UpdaterUntil(other, "Не удалось связаться с сервером", "--site", site, "--auto");
            }
        }
    }
}
