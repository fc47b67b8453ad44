using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The in-process forms share the build folder and the tests start servers on it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvolix.Tests
{
    /// <summary>
    /// Runs the built programs as their users run them: with mono, the Windows stand-ins on
    /// LD_LIBRARY_PATH, on the display that the test run has.
    /// </summary>
    static class Host
    {
        public static readonly string Build = Path.GetDirectoryName(typeof(Host).Assembly.Location);

        /// <summary>A fresh folder inside the build tree.</summary>
        public static string Folder(string name)
        {
            string path = Path.Combine(Build, "t", name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A fresh folder with a copy of the built updater.</summary>
        public static string Client(string name)
        {
            string path = Folder(name);
            File.Copy(Path.Combine(Build, "Updater.exe"), Path.Combine(path, "Updater.exe"));
            return path;
        }

        /// <summary>A copy of the sample release that the build lays out.</summary>
        public static string Release(string name)
        {
            string path = Folder(name);
            foreach (string file in Directory.GetFiles(Path.Combine(Build, "release"), "*", SearchOption.AllDirectories))
            {
                string copy = path + file.Substring(Path.Combine(Build, "release").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return path;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static ProcessStartInfo Mono(string folder, string file, params string[] args)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + file + "\" " + string.Join(" ", args));
            si.WorkingDirectory = folder;
            si.UseShellExecute = false;
            si.EnvironmentVariables["LD_LIBRARY_PATH"] = Build;
            return si;
        }

        /// <summary>Starts a server and waits until its port takes connections.</summary>
        public static Server Serve(int port, ProcessStartInfo si)
        {
            Server server = new Server(Process.Start(si));
            for (int i = 0; i < 100; i++)
                try { using (new TcpClient("127.0.0.1", port)) return server; }
                catch (SocketException) { Thread.Sleep(100); }
            server.Dispose();
            throw new Exception("the server did not start");
        }

        /// <summary>The update server stand-in on the release folder, its request log on its
        /// standard output; returns the site.</summary>
        public static Server UpdateServer(string release, out string site)
        {
            int port = FreePort();
            site = "http://127.0.0.1:" + port;
            ProcessStartInfo si = Mono(Build, "UpdateServer.exe", release, port.ToString(), "7.1");
            si.RedirectStandardOutput = true;
            return Serve(port, si);
        }

        /// <summary>Runs the client's updater until it closes by itself; returns its log.</summary>
        public static string Updater(string client, params string[] args)
        {
            using (Process p = Process.Start(Mono(client, "Updater.exe", args)))
                Assert.True(p.WaitForExit(90000), "the updater did not close");
            return Log(client);
        }

        /// <summary>Runs the client's updater until its log has the text while its window
        /// stays open, then ends it.</summary>
        public static void UpdaterUntil(string client, string text, params string[] args)
        {
            using (Process p = Process.Start(Mono(client, "Updater.exe", args)))
            {
                try
                {
                    Until(() => Log(client).Contains(text) || p.HasExited);
                    Assert.Contains(text, Log(client));
                    Assert.False(p.HasExited, "the updater closed");
                }
                finally { if (!p.HasExited) p.Kill(); }
            }
        }

        public static string Log(string client)
        {
            string log = Path.Combine(client, "updater.log");
            return File.Exists(log) ? File.ReadAllText(log, Encoding.UTF8) : "";
        }

        public static void Until(Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++) Thread.Sleep(100);
        }
    }

    /// <summary>A server process, ended when disposed.</summary>
    sealed class Server : IDisposable
    {
        public readonly Process Process;

        public Server(Process process) { Process = process; }

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Process.Dispose();
        }
    }
}
