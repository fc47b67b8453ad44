using System;
using System.IO;
using System.Windows.Forms;

namespace Renvolix
{
    static class Program
    {
        /// <summary>
        /// Run under its own name the program is the updater; under any other name it is the
        /// downloaded setup, which installs it as Updater.exe.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (string.Equals(Path.GetFileName(Application.ExecutablePath), UpdaterForm.SelfName,
                StringComparison.OrdinalIgnoreCase))
                Application.Run(new UpdaterForm(args));
            else
            {
                int shot = Array.IndexOf(args, "--shot");
                Application.Run(new InstallForm(args, Defaults.Site,
                    shot >= 0 && shot + 1 < args.Length ? args[shot + 1] : null));
            }
        }
    }
}
