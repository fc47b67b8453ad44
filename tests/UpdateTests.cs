/*
 * Runs copies of the built updater as child processes against UpdateServer on a copy of the sample
 * release, then compares the client folder, updater.log and the server's request log with what
 * each job should leave. RunInProcess and Send instead host an UpdaterForm in this process behind
 * a hand-driven HttpListener, so the window can be closed half-way through a response.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Renvolix.Tests
{
    /// <summary>
    /// The update, self-update and launch jobs: a copy of the built updater in a fresh folder,
    /// run against the update server stand-in.
    /// </summary>
    public class UpdateTests
    {
        static string Bytes(string path) { return System.Convert.ToBase64String(File.ReadAllBytes(path)); }

        /// <summary>
        /// Counts occurrences of Загрузка followed by a space and a digit, the form of each
        /// download's log line, so each fetched file counts once.
        /// </summary>
        static int Downloads(string log) { return Regex.Matches(log, "Загрузка \\d").Count; }

        [Fact]
        public void UpdateFromAnEmptyFolder()
        {
            // Host.Folder recreates these folders, so each test starts from a fresh client.
            string release = Host.Release("release"), client = Host.Client("client"), site;
            using (Host.UpdateServer(release, out site))
            {
                // The site comes from updater.ini here, its trailing slash trimmed.
                File.WriteAllText(Path.Combine(client, "updater.ini"), "Site=" + site + "/\r\n");
                // No --site argument, so updater.ini is the only source of the site.
                string log = Host.Updater(client, "--auto", "--no-launch");
                Assert.Contains("Клиент обновлён (версия 7.1)", log);
                // data.saf is fetched as data.saf.gz and unpacked, so the copies must match and no
                // .gz may remain.
                foreach (string rel in new[] { "game.exe", "data.saf", "docs/readme.txt" })
                    Assert.Equal(Bytes(Path.Combine(release, rel)), Bytes(Path.Combine(client, rel)));
                Assert.False(File.Exists(Path.Combine(client, "data.saf.gz")));
            }
        }

        [Fact]
        public void SecondRunDownloadsOnlyWhatChanged()
        {
            string release = Host.Release("release"), client = Host.Client("client"), site;
            using (Host.UpdateServer(release, out site))
            {
                string first = Host.Updater(client, "--site", site, "--auto", "--no-launch");
                string second = Host.Updater(client, "--site", site, "--auto", "--no-launch");
                // updater.log grows across runs, so each run's share is the text past the previous
                // length; an unchanged client downloads nothing.
                Assert.Equal(0, Downloads(second.Substring(first.Length)));
                // The edit makes this file's hash differ from the manifest, so it alone is fetched
                // again.
                File.WriteAllText(Path.Combine(client, "docs", "readme.txt"), "changed");
                string third = Host.Updater(client, "--site", site, "--auto", "--no-launch")
                    .Substring(second.Length);
                Assert.Equal(1, Downloads(third));
                Assert.Contains("Загрузка 1 из 1: docs/readme.txt", third);
                Assert.Equal(Bytes(Path.Combine(release, "docs", "readme.txt")),
                    Bytes(Path.Combine(client, "docs", "readme.txt")));
            }
        }

        [Fact]
        public void PartialDownloadIsResumed()
        {
            string release = Host.Release("release"), client = Host.Client("client"), site;
            byte[] whole = File.ReadAllBytes(Path.Combine(release, "game.exe"));
            byte[] head = new byte[whole.Length / 2];
            System.Array.Copy(whole, head, head.Length);
            // Half of game.exe left as game.exe.part is what the updater should resume from.
            File.WriteAllBytes(Path.Combine(client, "game.exe.part"), head);
            string log, requests;
            using (Server server = Host.UpdateServer(release, out site))
            {
                log = Host.Updater(client, "--site", site, "--auto", "--no-launch");
                // Killed first, since ReadToEnd returns only when the server's output ends.
                server.Process.Kill();
                requests = server.Process.StandardOutput.ReadToEnd();
            }
            // The server echoes the Range header, so this proves the request asked for bytes from
            // half the file's length onward.
            Assert.Contains("/updater/files/game.exe bytes=" + head.Length + "-", requests);
            // A failed attempt, such as a wrong hash after a bad resume, is logged.
            Assert.DoesNotContain("попытка", log);
            Assert.Equal(System.Convert.ToBase64String(whole), Bytes(Path.Combine(client, "game.exe")));
            Assert.False(File.Exists(Path.Combine(client, "game.exe.part")));
        }

        [Fact]
        public void SelfUpdateReplacesAndRestartsTheUpdater()
        {
            // The new "Updater.exe" of this release is the game stand-in, which logs the
            // arguments it is started with.
            string release = Host.Release("release"), client = Host.Client("client"), site;
            string old = Bytes(Path.Combine(client, "Updater.exe"));
            // A release Updater.exe that differs from the client's copy is what makes this run a
            // self-update.
            File.Copy(Path.Combine(release, "game.exe"), Path.Combine(release, "Updater.exe"));
            using (Host.UpdateServer(release, out site))
            {
                Host.Updater(client, "--site", site, "--auto", "--no-launch");
                string started = Path.Combine(client, "game.log");
                Host.Until(() => File.Exists(started));
                // The new program was started with exactly the old updater's arguments, in the
                // client folder.
                Assert.Equal("--site " + site + " --auto --no-launch", File.ReadAllText(started));
                Assert.Equal(Bytes(Path.Combine(release, "Updater.exe")), Bytes(Path.Combine(client, "Updater.exe")));
                Assert.Equal(old, Bytes(Path.Combine(client, "Updater.exe.old")));
            }
        }

        [Fact]
        public void AutoLaunchStartsTheGameWithItsToken()
        {
            string release = Host.Release("release"), client = Host.Client("client"), site;
            using (Host.UpdateServer(release, out site))
            {
                Host.Updater(client, "--site", site, "--auto");
                string log = Path.Combine(client, "game.log");
                Host.Until(() => File.Exists(log));
                // The release's game.exe writes its arguments to game.log, so this expects the
                // token as the only argument.
                Assert.Equal("Kq7mX2vR9d", File.ReadAllText(log));
                Assert.True(File.Exists(Path.Combine(client, "CONFIG.INI")));
            }
        }

        [Fact]
        public void UpdateErrorsAreLoggedAndTheWindowStays()
        {
            string client = Host.Client("client");
            // A free port with no listener refuses the connection; the window must stay open after
            // the error is logged.
            Host.UpdaterUntil(client, "ОШИБКА: Не удалось связаться с сервером",
                "--site", "http://127.0.0.1:" + Host.FreePort(), "--auto");

            string release = Host.Release("release"), site;
            // With game.exe gone from the release, the manifest no longer lists it, and the
            // updater must report that.
            File.Delete(Path.Combine(release, "game.exe"));
            using (Host.UpdateServer(release, out site))
            {
                Host.UpdaterUntil(client, "ОШИБКА: Не найден game.exe", "--site", site, "--auto");
            }
        }

        /// <summary>Runs an updater window in-process, in the build folder beside the test
        /// runner, on a release of one file; with close, the window is closed half-way through
        /// that file's download.</summary>
        static void RunInProcess(string rel, byte[] data, bool close)
        {
            // The hash is upper-case hex here, while UpdateServer sends lower-case; the test
            // expects either to be accepted.
            string site = "http://127.0.0.1:" + Host.FreePort(), sha;
            using (SHA256 hash = SHA256.Create())
                sha = System.BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
            using (HttpListener http = new HttpListener())
            using (UpdaterForm form = new UpdaterForm(new[] { "--site", site, "--no-launch" }))
            {
                http.Prefixes.Add(site + "/");
                http.Start();
                form.Show();
                // The two Send calls answer the updater's first two requests in order: the
                // manifest, then the file.
                Send(http, Encoding.UTF8.GetBytes("{\"version\":\"1\",\"files\":[{\"path\":\"" + rel
                    + "\",\"size\":" + data.Length + ",\"sha256\":\"" + sha + "\"}]}"), null);
                // The form's private worker thread is joined by reflection, so disposal waits
                // until it has stopped.
                Send(http, data, close ? form : null);
                ((Thread)typeof(UpdaterForm).GetField("worker", BindingFlags.Instance
                    | BindingFlags.NonPublic).GetValue(form)).Join();
            }
        }

        /// <summary>Answers the next request with the body, in two halves, closing the window
        /// between them when one is given.</summary>
        static void Send(HttpListener http, byte[] body, Form close)
        {
            System.IAsyncResult next = http.BeginGetContext(null, null);
            Assert.True(next.AsyncWaitHandle.WaitOne(30000), "the updater sent no request");
            HttpListenerResponse resp = http.EndGetContext(next).Response;
            // The whole length is announced before half the body goes out, so a close finds the
            // updater mid-file.
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length / 2);
            // Close runs on the test thread, which created the form, while the worker still reads
            // the response.
            if (close != null) close.Close();
            resp.OutputStream.Write(body, body.Length / 2, body.Length - body.Length / 2);
            resp.Close();
        }

        [Fact]
        public void ClosingTheWindowDuringADownloadLeavesItToTheNextRun()
        {
            byte[] data = new byte[65536];
            // A fixed seed gives the same 65536 bytes on every run.
            new System.Random(7).NextBytes(data);
            // In-process the running program is the test runner: a self-update stops before it
            // is renamed away.
            string self = Application.ExecutablePath;
            // Updater.exe is the updater's own name, so this download is a self-update; any
            // partial file is self plus .new.part.
            RunInProcess("Updater.exe", data, true);
            Assert.True(File.Exists(self), "the running program was renamed away");
            File.Delete(self + ".new.part");

            // An outdated copy is neither replaced nor taken for the new file, and the next run
            // replaces it.
            string file = Path.Combine(Host.Folder("closing"), "data.bin");
            // An all-zero file of the same length is the outdated copy.
            File.WriteAllBytes(file, new byte[data.Length]);
            // The path is relative to the build folder, where the in-process form works, and names
            // that file.
            RunInProcess("t/closing/data.bin", data, true);
            Assert.Equal(new byte[data.Length], File.ReadAllBytes(file));
            RunInProcess("t/closing/data.bin", data, false);
            Assert.Equal(data, File.ReadAllBytes(file));
        }
    }
}
