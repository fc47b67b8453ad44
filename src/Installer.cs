using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Renvolix
{
    /// <summary>
    /// What InstallForm does with the folder the user chose: the game goes into a "Renvolix"
    /// folder, the program is copied there as the updater and started from there.
    /// </summary>
    static class Installer
    {
        const string Folder = "Renvolix";

        /// <summary>
        /// Games\Renvolix at the root of the drive that holds the user's profile, for example
        /// C:\Games\Renvolix.
        /// </summary>
        public static string DefaultFolder()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(Path.GetPathRoot(profile), "Games", Folder);
        }

        /// <summary>
        /// A folder that already is named Renvolix (any case) is the target itself; any other
        /// folder gets Renvolix inside it. A malformed path throws.
        /// </summary>
        public static string TargetFor(string path)
        {
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
            return string.Equals(name, Folder, StringComparison.OrdinalIgnoreCase)
                ? path : Path.Combine(path, Folder);
        }

        /// <summary>
        /// The free bytes on the drive that holds the path, or -1 when that can't be told.
        /// </summary>
        public static long FreeSpace(string path)
        {
            try
            {
                if (!Path.IsPathRooted(path)) return -1;
                return new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Copies the running program into the target as Updater.exe, writes the desktop
        /// shortcut when asked, and starts the installed updater with the same arguments.
        /// Failures propagate to the caller.
        /// </summary>
        public static void Perform(string target, string[] args, bool shortcut)
        {
            Directory.CreateDirectory(target);
            string exe = Path.Combine(target, UpdaterForm.SelfName);
            File.Copy(Application.ExecutablePath, exe, true);
            if (shortcut)
            {
                // An Internet shortcut is a plain file that Windows opens as a link, with no COM.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                File.WriteAllText(Path.Combine(desktop, Folder + ".url"), "[InternetShortcut]\r\nURL="
                    + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
            }
            ProcessStartInfo si = new ProcessStartInfo(exe, string.Join(" ", args));
            si.WorkingDirectory = target;
            si.UseShellExecute = false;
            Process.Start(si);
        }
    }
}
