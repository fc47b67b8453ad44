using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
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

        static int Downloads(string log) { return Regex.Matches(log, "Загрузка \\d").Count; }

        [Fact]
        public void UpdateFromAnEmptyFolder()
        {
            string release = Host.Release("release"), client = Host.Client("client"), site;
            using (Host.UpdateServer(release, out site))
            {
                // The site comes from updater.ini here, its trailing slash trimmed.
                File.WriteAllText(Path.Combine(client, "updater.ini"), "Site=" + site + "/\r\n");
                string log = Host.Updater(client, "--auto", "--no-launch");
                Assert.Contains("Клиент обновлён (версия 7.1)", log);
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
                Assert.Equal(0, Downloads(second.Substring(first.Length)));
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
            File.WriteAllBytes(Path.Combine(client, "game.exe.part"), head);
            string log, requests;
            using (Server server = Host.UpdateServer(release, out site))
            {
                log = Host.Updater(client, "--site", site, "--auto", "--no-launch");
                server.Process.Kill();
                requests = server.Process.StandardOutput.ReadToEnd();
            }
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
            File.Copy(Path.Combine(release, "game.exe"), Path.Combine(release, "Updater.exe"));
            using (Host.UpdateServer(release, out site))
            {
                Host.Updater(client, "--site", site, "--auto", "--no-launch");
                string started = Path.Combine(client, "game.log");
                Host.Until(() => File.Exists(started));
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
                Assert.Equal("Kq7mX2vR9d", File.ReadAllText(log));
                Assert.True(File.Exists(Path.Combine(client, "CONFIG.INI")));
            }
        }

        [Fact]
        public void UpdateErrorsAreLoggedAndTheWindowStays()
        {
            string client = Host.Client("client");
            Host.UpdaterUntil(client, "ОШИБКА: Не удалось связаться с сервером",
                "--site", "http://127.0.0.1:" + Host.FreePort(), "--auto");

            string release = Host.Release("release"), site;
            File.Delete(Path.Combine(release, "game.exe"));
            using (Host.UpdateServer(release, out site))
            {
                Host.UpdaterUntil(client, "ОШИБКА: Не найден game.exe", "--site", site, "--auto");
            }
        }
    }
}
