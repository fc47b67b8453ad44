/*
 * Drives InstallForm, UpdaterForm and Installer in-process, and a copy of the built updater as a
 * child process, then checks the files they leave behind. Value and Expect read key=value lines
 * from settings files, while Install and Raise reach controls and protected handlers without a
 * user. The assembly-wide CollectionBehavior setting runs these tests one at a time, as the
 * in-process forms share the build folder's settings files.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renvolix.Tests
{
    /// <summary>
    /// The graphics settings, screenshot and install jobs. In-process forms work in the folder
    /// of the running program, which is the test runner's in the build folder.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// Returns the text after the first line that starts with key and '=', or null when no line
        /// does; matching is case-sensitive.
        /// </summary>
        static string Value(string file, string key)
        {
            foreach (string line in File.ReadAllLines(file))
                if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
            return null;
        }

        static void Expect(string file, params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2) Assert.Equal(pairs[i + 1], Value(file, pairs[i]));
        }

        [Fact]
        public void SaveVideoWritesBothSettingsFiles()
        {
            // Deleting both first means the checks see only what SaveVideo writes in this run.
            string ini = Path.Combine(Host.Build, "updater.ini"), cfg = Path.Combine(Host.Build, "CONFIG.INI");
            File.Delete(ini);
            File.Delete(cfg);
            // --fake-screen gives the form a 1600x900 screen to measure windows against.
            using (UpdaterForm form = new UpdaterForm(new[] { "--fake-screen", "1600x900" }))
            {
                form.SaveVideo("windowed", 1280, 720);
                Expect(ini, "Mode", "windowed", "WinSize", "1280x720");
                // 1280x720 is smaller than that screen, so WINDOWMODE is 1; at 1600x900 below it
                // becomes 2.
                Expect(cfg, "FULLSCREEN", "FALSE", "WINDOWMODE", "1", "SIZE_X", "1280", "SIZE_Y", "720");

                // A window of the screen's size does not fit beside its frame.
                form.SaveVideo("windowed", 1600, 900);
                Expect(cfg, "WINDOWMODE", "2", "SIZE_X", "1600", "SIZE_Y", "900");

                form.SaveVideo("borderless", 1920, 1080);
                // Borderless keeps its size as LastSize instead of WinSize and sets WINDOWMODE 0,
                // even for 1920x1080.
                Expect(ini, "Mode", "borderless", "LastSize", "1920x1080");
                Expect(cfg, "FULLSCREEN", "FALSE", "WINDOWMODE", "0", "SIZE_X", "1920", "SIZE_Y", "1080");
                Assert.Contains(form.Controls.Cast<Control>(), c => c.Text == "1920 × 1080 · в окне без рамки");
            }
        }

        [Fact]
        public void ShotSavesAPictureOfTheWindow()
        {
            string client = Host.Client("shot"), png = Path.Combine(client, "done.png");
            // Both flags reach UpdaterForm, since the copy runs as Updater.exe; it has 60 seconds
            // to exit.
            using (Process p = Process.Start(Host.Mono(client, "Updater.exe", "--shot", png, "--demo", "done")))
                Assert.True(p.WaitForExit(60000));
            using (Bitmap b = new Bitmap(png))
                Assert.Equal(new Size(900, 540), b.Size);
        }

        /// <summary>
        /// Shows the form so its controls exist; Single throws if the text box or button is missing
        /// or duplicated.
        /// </summary>
        static void Install(InstallForm form, string path)
        {
            form.Show();
            form.Controls.OfType<TextBox>().Single().Text = path;
            form.Controls.OfType<GoldButton>().Single(b => b.Text == "Установить").PerformClick();
        }

        [Fact]
        public void InstallCopiesTheProgramAndStartsIt()
        {
            string chosen = Host.Folder("install"), target = Path.Combine(chosen, "Renvolix");
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Renvolix.url");
            // The running program is the test runner, so the installed copy is a runner too. It
            // is started with these arguments, which have it write a report of the game stand-in
            // (no tests) into its working folder, and finds its libraries in the build folder.
            string[] args = { Path.Combine(Host.Build, "game.exe"), "-nologo", "-xml", "started.xml" };
            // Set only around the install, so the started child inherits it and later tests do
            // not.
            Environment.SetEnvironmentVariable("MONO_PATH", Host.Build);
            using (InstallForm form = new InstallForm(args, "http://127.0.0.1", null))
                Install(form, chosen);
            Environment.SetEnvironmentVariable("MONO_PATH", null);
            string exe = Path.Combine(target, "Updater.exe");
            Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(exe));
            Assert.Contains("URL=" + new Uri(exe).AbsoluteUri + "\r\n", File.ReadAllText(shortcut));
            File.Delete(shortcut);
            // The child runs on its own, so the check polls up to 600 times at 100 ms.
            Host.Until(() => File.Exists(Path.Combine(target, "started.xml")));
            Assert.True(File.Exists(Path.Combine(target, "started.xml")), "the installed program was not started");
        }

        [Fact]
        public void InstallRefusesAnEmptyOrRelativePath()
        {
            foreach (string path in new[] { "", "Games" })
            {
                int dialogs = 0;
                // A Windows Forms timer: its Tick runs on this thread, from whichever message loop
                // is pumping.
                using (InstallForm form = new InstallForm(new string[0], "http://127.0.0.1", null))
                using (Timer t = new Timer { Interval = 300 })
                {
                    // The message box is closed as it is found.
                    t.Tick += delegate
                    {
                        // ToList copies the list first, since Close changes Application.OpenForms.
                        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                        { dialogs++; f.Close(); }
                    };
                    t.Start();
                    Install(form, path);
                    Assert.True(form.Visible);
                }
                // Exactly one dialog per path, and the form stays visible: the path is refused,
                // not half-installed.
                Assert.Equal(1, dialogs);
                Assert.False(Directory.Exists(Path.Combine(path, "Renvolix")));
            }
        }

        /// <summary>
        /// Invokes a protected On... method of Control by reflection; virtual dispatch still
        /// reaches the form's override.
        /// </summary>
        static void Raise(Control c, string handler, EventArgs e)
        {
            typeof(Control).GetMethod(handler, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        [Fact]
        public void WindowChromeDragsAndCloses()
        {
            using (InstallForm form = new InstallForm(new string[0], "http://127.0.0.1", null))
            {
                form.Show();
                Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 200, 0));
                Raise(form.Controls.OfType<Label>().Single(l => l.Text == "✕"), "OnClick", EventArgs.Empty);
                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void TargetAndFreeSpaceRules()
        {
            // TargetFor returns a path ending in Renvolix as given, case and all; /games gains a
            // Renvolix child.
            Assert.Equal("/games/RENVOLIX", Installer.TargetFor("/games/RENVOLIX"));
            Assert.Equal(Path.Combine("/games", "Renvolix"), Installer.TargetFor("/games"));
            // A relative path has no root to ask DriveInfo about, so the result is -1.
            Assert.Equal(-1, Installer.FreeSpace("games"));
        }
    }
}
