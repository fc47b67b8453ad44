/*
 * Keeps a game folder in step with a release published on an update site, then starts the game.
 * When the form loads, it either draws a fixed demo state into a PNG or starts a background thread
 * (Run). That thread fetches a JSON manifest and replaces the updater itself if its hash differs.
 * It then checks the remaining files by size and SHA-256, downloads what is missing or wrong, and
 * unpacks gzip files that have a ".gz.info" side file. The worker reaches the UI only through
 * BeginInvoke and stops at checkpoints once the shared volatile closing flag is set. Settings live
 * in updater.ini and are mirrored into CONFIG.INI through the Win32 profile functions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Renvolix
{
    /// <summary>
    /// The internal members (GetVideo, SaveVideo, WindowSize, WindowAuto and the screen helpers)
    /// can be reached from other classes in the assembly. The settings dialog receives this form as
    /// its constructor argument and owner.
    /// </summary>
    class UpdaterForm : LauncherForm
    {
        /// <summary>
        /// Used only when neither the "Site" key in updater.ini nor a --site argument supplies a
        /// value; a trailing slash is trimmed later in ReadSettings.
        /// </summary>
        const string DefaultSite = "https://updates.example";
        /// <summary>
        /// Passed as the only command-line argument when Launch starts game.exe.
        /// </summary>
        const string LaunchToken = "Kq7mX2vR9d";
        /// <summary>
        /// Compared case-insensitively with manifest paths. A matching entry triggers SelfUpdate
        /// and is skipped during the normal file sync.
        /// </summary>
        internal const string SelfName = "Updater.exe";
        /// <summary>
        /// A ".gz" entry counts as packed only when the manifest also lists the same path with
        /// ".info" appended, which is exactly InfoSuffix.
        /// </summary>
        const string PackedSuffix = ".gz";
        const string InfoSuffix = ".gz.info";

        readonly string[] args;
        readonly string dir;
        readonly string selfPath;
        string site;
        bool noLaunch, auto;
        /// <summary>
        /// A non-null shotPath switches the Load handler from updating to Demo. The demo value then
        /// chooses which state gets captured.
        /// </summary>
        string shotPath, demo = "";

        Label status, detail, modeInfo;
        GoldProgress bar;
        GoldButton play, retry, exit, settingsBtn;
        Thread worker;
        /// <summary>
        /// Set on the UI thread by FormClosing and read by the worker inside its copy, hash and
        /// unpack loops. Volatile makes the worker see the change without extra locking.
        /// </summary>
        volatile bool closing;
        string logPath;
        /// <summary>
        /// Maps a CacheKey string (path, length, write time) to a lower-case hex SHA-256. It is
        /// reloaded from disk at the start of each Run and written back by SaveCache.
        /// </summary>
        Dictionary<string, string> cache = new Dictionary<string, string>();

        /// <summary>
        /// ReadSettings runs before BuildUi, so the overrides read from updater.ini and the
        /// arguments are in place when the controls and mode label are built.
        /// </summary>
        public UpdaterForm(string[] args)
        {
            this.args = args;
            selfPath = Application.ExecutablePath;
            dir = Path.GetDirectoryName(selfPath);
            logPath = Path.Combine(dir, "updater.log");
            site = DefaultSite;
            ReadSettings();
            BuildUi();
            // The choice between a demo and a real update happens on Load, after the window handle
            // exists. BeginInvoke in Ui needs that handle for the worker's updates to reach the
            // form.
            Load += delegate { if (shotPath != null) Demo(); else Start(); };
            // Once set, Ui stops posting updates and the worker loops return at their next check.
            FormClosing += delegate { closing = true; };
        }

        string IniPath { get { return Path.Combine(dir, "updater.ini"); } }

        /// <summary>
        /// Returns the trimmed text after the first line that starts with "key=", matching the key
        /// case-insensitively. For example, "WinSize=1280x720" yields "1280x720". A missing file, a
        /// missing key or a read error all give "", so callers cannot tell these cases apart.
        /// </summary>
        string ReadSetting(string key)
        {
            try
            {
                if (File.Exists(IniPath))
                    foreach (string raw in File.ReadAllLines(IniPath, Encoding.UTF8))
                        if (raw.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                            return raw.Substring(key.Length + 1).Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Rewrites the whole file. Every existing line for the key is dropped and one new line is
        /// appended at the end, so duplicate entries collapse into one. An empty value writes
        /// "key=", which ReadSetting returns as "", the same as an absent key. Write errors are
        /// swallowed and the setting is simply not stored.
        /// </summary>
        void WriteSetting(string key, string value)
        {
            try
            {
                var lines = new List<string>();
                if (File.Exists(IniPath))
                    foreach (string raw in File.ReadAllLines(IniPath, Encoding.UTF8))
                        if (!raw.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                            lines.Add(raw);
                lines.Add(key + "=" + value);
                File.WriteAllLines(IniPath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        protected override string SiteBase
        {
            get { return site; }
        }

        /// <summary>
        /// Precedence is DefaultSite, then the ini "Site" value, then --site arguments; a later
        /// --site wins over an earlier one. An option that needs a value is ignored when it is the
        /// last argument.
        /// </summary>
        void ReadSettings()
        {
            Trust.Install();
            string s = ReadSetting("Site");
            if (s.Length > 0) site = s;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--site" && i + 1 < args.Length) site = args[++i];
                else if (args[i] == "--no-launch") noLaunch = true;
                else if (args[i] == "--auto") auto = true;
                else if (args[i] == "--fake-screen" && i + 1 < args.Length)
                {
                    // "--fake-screen 1280x720" gives FakeScreen 0,0,1280,720. A value with no 'x',
                    // extra parts or non-numbers leaves FakeScreen empty.
                    string[] p = args[++i].Split('x');
                    int w, h;
                    if (p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h))
                        FakeScreen = new Rectangle(0, 0, w, h);
                }
                else if (args[i] == "--shot" && i + 1 < args.Length) shotPath = args[++i];
                else if (args[i] == "--demo" && i + 1 < args.Length) demo = args[++i];
            }
            site = site.TrimEnd('/');
            // Setting these protocol flags can throw where they are not supported. The failure is
            // ignored and the runtime's default protocols stay in effect.
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
        }

        void BuildUi()
        {
            // The controls below use fixed pixel positions inside the 900×540 client area set up
            // here.
            InitChrome(new Size(900, 540), true, true);
            status = new Label { Text = "Подключение к серверу…", Left = 36, Top = 402, Width = 630,
                Height = 44, Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                ForeColor = Theme.Text, BackColor = Color.Transparent };
            detail = new Label { Text = "", Left = 36, Top = 446, Width = 630, Height = 22,
                Font = new Font("Segoe UI", 9.5f), ForeColor = Theme.Muted,
                BackColor = Color.Transparent };
            bar = new GoldProgress { Left = 36, Top = 472, Width = 630, Height = 22 };
            settingsBtn = new GoldButton { Text = "Настройки", Left = 36, Top = 498,
                Width = 140, Height = 32, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            modeInfo = new Label { Left = 188, Top = 504, Width = 230, Height = 22,
                Font = new Font("Segoe UI", 9.5f), ForeColor = Theme.Muted,
                BackColor = Color.Transparent };
            retry = new GoldButton { Text = "Повторить", Left = 430, Top = 498, Width = 130,
                Height = 32, Visible = false,
                Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            // Play starts disabled. Only a successful Run, or a Fail that allows playing without
            // checks, enables it.
            play = new GoldButton { Text = "Играть", Left = 690, Top = 408, Width = 180,
                Height = 64, Enabled = false, Primary = true,
                Font = new Font("Segoe UI", 15, FontStyle.Bold) };
            exit = new GoldButton { Text = "Выход", Left = 690, Top = 482, Width = 180, Height = 36,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
            play.Click += delegate { Launch(); };
            // Retry starts a fresh worker thread, which reloads the cache and reads the manifest
            // again.
            retry.Click += delegate { Start(); };
            exit.Click += delegate { Close(); };
            settingsBtn.Click += delegate {
                using (var s = new SettingsForm(this)) s.ShowDialog(this); };
            Controls.AddRange(new Control[] { status, detail, bar, settingsBtn, modeInfo,
                retry, play, exit });
            MakeDraggable(status);
            MakeDraggable(detail);
            // Reads CONFIG.INI and updater.ini to fill the mode label before the form is shown.
            UpdateModeInfo();
        }

        /// <summary>
        /// Uses the "Mode" setting when present. Otherwise it falls back to a "Windowed" key, where
        /// "1" means windowed and anything else means borderless. Any other Mode text is returned
        /// unchanged.
        /// </summary>
        string Mode
        {
            get
            {
                string mode = ReadSetting("Mode");
                if (mode.Length == 0)
                    mode = ReadSetting("Windowed") == "1" ? "windowed" : "borderless";
                return mode;
            }
        }

        /// <summary>
        /// Any value other than "fullscreen" or "windowed", including unknown text, gets the
        /// borderless label.
        /// </summary>
        static string ModeName(string mode)
        {
            return mode == "fullscreen" ? "на весь экран"
                 : mode == "windowed" ? "в окне" : "в окне без рамки";
        }

        /// <summary>
        /// In windowed mode the label shows WindowSize, which is the saved WinSize or the maximized
        /// client area. For example, with WinSize absent, WindowAuto is true and the label shows
        /// the maximized size with the "развёрнуто" suffix. Other modes show the size from
        /// GetVideo.
        /// </summary>
        void UpdateModeInfo()
        {
            string mode;
            int w, h;
            GetVideo(out mode, out w, out h);
            if (mode == "windowed")
            {
                int[] s = WindowSize();
                modeInfo.Text = s[0] + " × " + s[1] + (WindowAuto ? " · в окне, развёрнуто" : " · в окне");
            }
            else modeInfo.Text = w + " × " + h + " · " + ModeName(mode);
        }

        /// <summary>
        /// True when WinSize is empty or "auto". A value such as "abc" makes this false, even
        /// though WindowSize still falls back to the maximized client size.
        /// </summary>
        internal bool WindowAuto
        {
            get
            {
                string s = ReadSetting("WinSize");
                return s.Length == 0 || s == "auto";
            }
        }

        /// <summary>
        /// Returns a two-element array {width, height}. A saved WinSize is used only when both
        /// parts parse and are positive; otherwise MaximizedClient supplies the size.
        /// </summary>
        internal int[] WindowSize()
        {
            string[] p = ReadSetting("WinSize").Split('x');
            int w, h;
            if (p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h)
                && w > 0 && h > 0)
                return new[] { w, h };
            Size m = MaximizedClient();
            return new[] { m.Width, m.Height };
        }

        /// <summary>
        /// A FakeScreen set from --fake-screen wins over the real screen. If the DPI call is
        /// missing or throws, or the metrics come back as zero, the size falls back to the primary
        /// screen's Bounds.
        /// </summary>
        internal static Rectangle ScreenBounds()
        {
            if (!FakeScreen.IsEmpty) return FakeScreen;
            try
            {
                // The system-DPI-aware context (-2) makes the metrics report physical pixels, not
                // DPI-scaled ones. The previous context is always restored afterward.
                IntPtr old = SetThreadDpiAwarenessContext(new IntPtr(-2));
                try
                {
                    int w = GetSystemMetrics(0), h = GetSystemMetrics(1);
                    if (w > 0 && h > 0) return new Rectangle(0, 0, w, h);
                }
                finally { if (old != IntPtr.Zero) SetThreadDpiAwarenessContext(old); }
            }
            catch { }
            return Screen.PrimaryScreen.Bounds;
        }

        /// <summary>
        /// Leaves 16 px of width and 80 px of height for the window frame. On a 1920×1080 screen,
        /// 1280×720 fits (1296 ≤ 1920, 800 ≤ 1080) but 1920×1000 does not, because 1936 &gt; 1920.
        /// </summary>
        internal static bool WindowFits(int w, int h)
        {
            Rectangle s = ScreenBounds();
            return w + 16 <= s.Width && h + 80 <= s.Height;
        }

        /// <summary>
        /// Returns 0 for any non-windowed mode. Windowed mode returns 2 when the size is auto or
        /// would not fit the screen, and 1 otherwise. For example, WinSize=1280x720 on a 1920×1080
        /// screen gives 1.
        /// </summary>
        int WindowModeValue(string mode)
        {
            if (mode != "windowed") return 0;
            int[] s = WindowSize();
            return WindowAuto || !WindowFits(s[0], s[1]) ? 2 : 1;
        }

        /// <summary>
        /// Size priority is the LastSize setting in updater.ini, then SIZE_X/SIZE_Y from
        /// CONFIG.INI, then 1920×1080. A missing CONFIG.INI returns the empty default, which fails
        /// to parse and selects the fallback.
        /// </summary>
        internal void GetVideo(out string mode, out int w, out int h)
        {
            mode = Mode;
            string cfg = Path.Combine(dir, "CONFIG.INI");
            StringBuilder sizeX = new StringBuilder(32);
            StringBuilder sizeY = new StringBuilder(32);
            GetPrivateProfileString("VIDEO", "SIZE_X", "", sizeX, 32, cfg);
            GetPrivateProfileString("VIDEO", "SIZE_Y", "", sizeY, 32, cfg);
            if (!int.TryParse(sizeX.ToString(), out w) || w <= 0) w = 1920;
            if (!int.TryParse(sizeY.ToString(), out h) || h <= 0) h = 1080;
            string[] p = ReadSetting("LastSize").Split('x');
            int lw, lh;
            if (p.Length == 2 && int.TryParse(p[0], out lw)
                && int.TryParse(p[1], out lh) && lw > 0 && lh > 0)
            { w = lw; h = lh; }
        }

        /// <summary>
        /// The ini settings are written before ApplyVideoMode and UpdateModeInfo run, because both
        /// read them back. EnsureConfig seeds CONFIG.INI first so the profile writes land in a file
        /// holding a starting size.
        /// </summary>
        internal void SaveVideo(string mode, int w, int h)
        {
            EnsureConfig();
            WriteSetting("Mode", mode);
            WriteSetting("BorderlessSize", "");
            // In windowed mode a non-positive size is stored as "auto". In other modes a
            // non-positive size leaves the previous LastSize untouched.
            if (mode == "windowed")
                WriteSetting("WinSize", w > 0 && h > 0 ? w + "x" + h : "auto");
            else if (w > 0 && h > 0) WriteSetting("LastSize", w + "x" + h);
            ApplyVideoMode(mode);
            UpdateModeInfo();
            Log("настройки графики: " + mode + ", "
                + (mode == "windowed" && WindowAuto ? "авто" : w + "x" + h));
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting. It does nothing once closing is set
        /// or the form is disposed, and swallows BeginInvoke failures such as a destroyed handle.
        /// Calls made from the UI thread are queued as well, so they run after the current handler
        /// returns.
        /// </summary>
        void Ui(Action a)
        {
            if (closing || IsDisposed) return;
            try { BeginInvoke(a); }
            catch { }
        }

        /// <summary>
        /// Status text also goes to the log; detail text from SetDetail does not.
        /// </summary>
        void SetStatus(string text)
        {
            Ui(() => status.Text = text);
            Log(text);
        }

        void SetDetail(string text) { Ui(() => detail.Text = text); }

        /// <summary>
        /// Maps progress onto the bar's 0–1000 range and caps it at 1000. For example, done=3 and
        /// total=8 give 3000/8 = 375. A total of zero or less shows 0.
        /// </summary>
        void SetProgress(long done, long total)
        {
            int v = total <= 0 ? 0 : (int)Math.Min(1000, done * 1000 / total);
            Ui(() => bar.Value = v);
        }

        /// <summary>
        /// Appends a line stamped with local time. Any write failure is ignored, so logging can
        /// never stop an update.
        /// </summary>
        void Log(string text)
        {
            try
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + " " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Undoes what Fail changed (status font, visible retry button) before starting a new
        /// worker. The thread is marked as background so it cannot keep the process alive after the
        /// form closes.
        /// </summary>
        void Start()
        {
            retry.Visible = false;
            play.Enabled = false;
            status.Font = new Font("Segoe UI", 12.5f, FontStyle.Bold);
            bar.Value = 0;
            worker = new Thread(Run) { IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// Sets up fixed UI states for screenshots. An unrecognised demo value captures the default
        /// state.
        /// </summary>
        void Demo()
        {
            if (demo == "settings")
            {
                // Deferred through BeginInvoke so the modal dialog opens only after the Load
                // handler has returned. The form closes as soon as the dialog does.
                BeginInvoke((Action)(() =>
                {
                    using (var d = new SettingsForm(this))
                    {
                        d.ShotPath = shotPath;
                        d.ShowDialog(this);
                    }
                    closing = true;
                    Close();
                }));
                return;
            }
            if (demo == "progress")
            {
                status.Text = "Загрузка 3 из 4: data.saf.gz";
                detail.Text = "1.21 ГБ из 2.08 ГБ  ·  24.7 МБ/с  ·  осталось 0:00:36";
                bar.Value = 580;
            }
            else if (demo == "error")
                Fail("Не удалось связаться с сервером: Невозможно разрешить удалённое имя: updates.example", true);
            else if (demo == "done")
            {
                status.Text = "Клиент обновлён (версия 1.1.1)";
                bar.Value = 1000;
                play.Enabled = true;
            }
            // The 700 ms delay lets queued updates, such as the BeginInvoke posted by Fail for the
            // "error" demo, take effect before the form is drawn into the bitmap.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 700 };
            t.Tick += delegate
            {
                // Stopping first makes the tick fire once, so only one capture is taken.
                t.Stop();
                using (Bitmap b = new Bitmap(Width, Height))
                {
                    DrawToBitmap(b, new Rectangle(0, 0, Width, Height));
                    b.Save(shotPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                closing = true;
                Close();
            };
            t.Start();
        }

        /// <summary>
        /// With canPlay true, the play button offers starting the game without a completed check.
        /// With canPlay false it stays disabled and only retry remains. The function is safe to
        /// call from the worker because the UI changes go through Ui.
        /// </summary>
        void Fail(string message, bool canPlay)
        {
            Log("ОШИБКА: " + message);
            Ui(delegate {
                status.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
                status.Text = message; detail.Text = "";
                retry.Visible = true;
                play.Text = canPlay ? "Играть без проверки" : "Играть";
                play.Font = new Font("Segoe UI", canPlay ? 10.5f : 15f, FontStyle.Bold);
                play.Enabled = canPlay;
            });
        }

        /// <summary>
        /// Worker thread body. Its steps run in a fixed order: clean up after a self-update, read
        /// the manifest, check the updater's own hash, sort the entries, verify them, download and
        /// unpack, then enable play. Any uncaught exception ends in Fail.
        /// </summary>
        void Run()
        {
            try
            {
                // SelfUpdate renames the running executable to ".old". The restarted process
                // removes it here, and a failed delete is ignored until the next run.
                string old = selfPath + ".old";
                if (File.Exists(old))
                    try { File.Delete(old); }
                    catch { }
                LoadCache();
                SetStatus("Получаем список файлов…");
                List<FileEntry> all;
                string version;
                // If the manifest cannot be read, playing is still offered when game.exe already
                // exists.
                try { all = ReadManifest(out version); }
                catch (Exception ex)
                {
                    Fail("Не удалось связаться с сервером: " + ex.Message,
                        File.Exists(Path.Combine(dir, "game.exe")));
                    return;
                }

                FileEntry selfEntry = all.Find(f => string.Equals(f.Path, SelfName,
                    StringComparison.OrdinalIgnoreCase));
                // The updater's own hash is always computed fresh, not taken from the cache. When
                // it differs, SelfUpdate starts the new executable and this run ends, so the new
                // process does the sync.
                if (selfEntry != null && !string.Equals(HashOf(selfPath, false),
                        selfEntry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    SelfUpdate(selfEntry);
                    return;
                }

                // Sorting rules: the updater entry is skipped and ".gz.info" entries are synced at
                // once. A ".gz" with a matching ".info" entry counts as packed; everything else,
                // including a ".gz" without an info file, counts as small. For example,
                // "data.saf.gz" plus "data.saf.gz.info" becomes one packed job whose target is
                // "data.saf".
                List<FileEntry> small = new List<FileEntry>();
                List<FileEntry> packed = new List<FileEntry>();
                foreach (FileEntry f in all)
                {
                    if (IsSelf(f)) continue;
                    if (f.Path.EndsWith(InfoSuffix, StringComparison.OrdinalIgnoreCase))
                    { SyncSmall(f); continue; }
                    if (f.Path.EndsWith(PackedSuffix, StringComparison.OrdinalIgnoreCase)
                        && all.Exists(i => string.Equals(i.Path, f.Path + ".info",
                            StringComparison.OrdinalIgnoreCase)))
                        packed.Add(f);
                    else
                        small.Add(f);
                }

                // Jobs are built only after the sorting loop has finished, so every info file they
                // read has already been synced by SyncSmall. A malformed info file throws into the
                // outer catch.
                List<PackJob> jobs = new List<PackJob>();
                foreach (FileEntry gz in packed)
                {
                    PackJob job = new PackJob();
                    job.Gz = gz;
                    job.TargetRel = gz.Path.Substring(0, gz.Path.Length - PackedSuffix.Length);
                    ReadPackInfo(LocalPath(gz.Path + ".info"), job);
                    jobs.Add(job);
                }

                List<FileEntry> toDownload = new List<FileEntry>();
                List<PackJob> toUnpack = new List<PackJob>();
                // The check total uses unpacked sizes for packed jobs, because the unpacked target
                // is what gets hashed, not the ".gz".
                long checkTotal = 0, checkDone = 0;
                foreach (FileEntry f in small) checkTotal += f.Size;
                foreach (PackJob j in jobs) checkTotal += j.Size;

                SetStatus("Проверяем файлы…");
                foreach (FileEntry f in small)
                {
                    if (closing) return;
                    string path = LocalPath(f.Path);
                    SetDetail(f.Path);
                    // Existence and length are checked first, and the file is hashed only when
                    // they match. The cached hash lets unchanged files skip rereading on later
                    // runs. The progress callback adds checkDone so the bar shows the whole check,
                    // not just this file.
                    bool ok = File.Exists(path) && new FileInfo(path).Length == f.Size
                        && string.Equals(HashOf(path, true, n => SetProgress(checkDone + n,
                            checkTotal)), f.Sha256, StringComparison.OrdinalIgnoreCase);
                    // Advanced by the declared size even when hashing was skipped, so the bar
                    // still ends at the total.
                    checkDone += f.Size;
                    SetProgress(checkDone, checkTotal);
                    if (!ok) toDownload.Add(f);
                }
                foreach (PackJob j in jobs)
                {
                    if (closing) return;
                    string dest = LocalPath(j.TargetRel);
                    SetDetail(j.TargetRel);
                    // Packed jobs are judged by their unpacked target against the size and hash
                    // from the info file. Only failures go on to the download-and-unpack stage.
                    bool ok = File.Exists(dest) && new FileInfo(dest).Length == j.Size
                        && string.Equals(HashOf(dest, true, n => SetProgress(checkDone + n,
                            checkTotal)), j.Sha, StringComparison.OrdinalIgnoreCase);
                    checkDone += j.Size;
                    SetProgress(checkDone, checkTotal);
                    if (!ok) toUnpack.Add(j);
                }
                // Saves the hashes computed during the check, even if the later download stage
                // fails.
                SaveCache();

                if (toDownload.Count > 0 || toUnpack.Count > 0)
                {
                    // dlTotal counts small files plus ".gz" sizes. extra counts, for each unpack,
                    // the ".gz" and the unpacked file together, because both are on disk during
                    // Unpack. For example, a 500 MB ".gz" that unpacks to 2 GB adds 2.5 GB to
                    // extra.
                    long dlTotal = 0, extra = 0;
                    foreach (FileEntry f in toDownload) dlTotal += f.Size;
                    foreach (PackJob j in toUnpack)
                    {
                        dlTotal += j.Gz.Size;
                        extra += j.Gz.Size + j.Size;
                    }
                    CheckSpace(toDownload, extra);
                    // before holds the bytes of files already finished. The clock starts with the
                    // download stage, so Reporter's speed covers only this stage.
                    long before = 0;
                    Stopwatch clock = Stopwatch.StartNew();
                    int n = toDownload.Count + toUnpack.Count, step = 0;

                    foreach (FileEntry f in toDownload)
                    {
                        step++;
                        SetStatus("Загрузка " + step + " из " + n + ": " + f.Path);
                        // Download returns quietly when closing is set, so the check after it
                        // stops the run. Download has already verified the hash, so storing it
                        // under the new file's key avoids rehashing it next time.
                        Download(f, LocalPath(f.Path), Reporter(before, dlTotal, clock));
                        if (closing) return;
                        before += f.Size;
                        HashCached(LocalPath(f.Path), f.Sha256);
                    }
                    foreach (PackJob j in toUnpack)
                    {
                        step++;
                        SetStatus("Загрузка " + step + " из " + n + ": " + j.Gz.Path);
                        string gzPath = LocalPath(j.Gz.Path);
                        // A ".gz" left behind by an unpack interrupted at closing is reused when
                        // its size and uncached hash still match, and no new download happens.
                        bool have = File.Exists(gzPath) && new FileInfo(gzPath).Length == j.Gz.Size
                            && string.Equals(HashOf(gzPath, false), j.Gz.Sha256,
                                StringComparison.OrdinalIgnoreCase);
                        if (!have) Download(j.Gz, gzPath, Reporter(before, dlTotal, clock));
                        if (closing) return;
                        before += j.Gz.Size;
                        SetStatus("Распаковка " + j.TargetRel + "…");
                        // Unpack also returns quietly on closing, hence the same check before the
                        // hash is cached for the target.
                        Unpack(gzPath, LocalPath(j.TargetRel), j);
                        if (closing) return;
                        HashCached(LocalPath(j.TargetRel), j.Sha);
                    }
                    SaveCache();
                }

                // File.Delete does not throw for a file that does not exist, so these removals
                // only fail on real errors, which are ignored.
                foreach (string leftover in new[] { "game_window.exe", "game_window_max.exe" })
                    try { File.Delete(Path.Combine(dir, leftover)); }
                    catch { }
                // 1 of 1 fills the bar to 1000.
                SetProgress(1, 1);
                SetStatus("Клиент обновлён (версия " + version + ")");
                SetDetail("");
                // Even after a successful sync, play stays disabled when the release did not
                // contain game.exe.
                if (!File.Exists(Path.Combine(dir, "game.exe")))
                    Fail("Не найден game.exe: файл не входит в релиз.", false);
                else Ui(delegate { play.Text = "Играть"; play.Enabled = true; play.Focus();
                    // With --auto, the game starts as soon as play is enabled.
                    if (auto) Launch(); });
            }
            catch (ThreadAbortException) { }
            catch (Exception ex)
            {
                Fail("Ошибка обновления: " + ex.Message,
                    File.Exists(Path.Combine(dir, "game.exe")));
            }
        }

        /// <summary>
        /// got is the byte count of the current file; before turns it into an overall figure. Speed
        /// is averaged over the whole stage, with elapsed time floored at 0.5 s. For example,
        /// before=100 MB, got=50 MB, 10 s and total=300 MB give 15 MB/s and "0:00:10". At 1 B/s or
        /// less the ETA shows "…".
        /// </summary>
        Action<long> Reporter(long before, long total, Stopwatch clock)
        {
            return got =>
            {
                long done = before + got;
                SetProgress(done, total);
                double sec = Math.Max(0.5, clock.Elapsed.TotalSeconds);
                double speed = done / sec;
                string eta = speed > 1 ? TimeSpan.FromSeconds((total - done) / speed).ToString(@"h\:mm\:ss") : "…";
                SetDetail(Human(done) + " из " + Human(total) + "  ·  " + Human((long)speed) + "/с  ·  осталось " + eta);
            };
        }

        /// <summary>
        /// Info files are checked without the cache and downloaded without progress. Any exception
        /// goes up to Run's outer catch.
        /// </summary>
        void SyncSmall(FileEntry f)
        {
            string path = LocalPath(f.Path);
            if (File.Exists(path) && new FileInfo(path).Length == f.Size
                && string.Equals(HashOf(path, false), f.Sha256, StringComparison.OrdinalIgnoreCase))
                return;
            Download(f, path, got => { });
        }

        /// <summary>
        /// Reads "size=" and "sha256=" lines, with later lines overriding earlier ones. A bad
        /// number makes long.Parse throw. The result must have a positive size and a 64-character
        /// hash, otherwise the whole update fails.
        /// </summary>
        void ReadPackInfo(string path, PackJob job)
        {
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.StartsWith("size=", StringComparison.OrdinalIgnoreCase))
                    job.Size = long.Parse(line.Substring(5).Trim());
                else if (line.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
                    job.Sha = line.Substring(7).Trim();
            }
            if (job.Size <= 0 || job.Sha == null || job.Sha.Length != 64)
                throw new Exception("неверный файл " + path);
        }

        /// <summary>
        /// Decompresses into target + ".part" and hashes the same bytes as they are written, so no
        /// second read is needed. The target is replaced only after the size and hash match. On
        /// closing it returns early and leaves the ".part" and ".gz" files in place. Progress here
        /// is shown for this file alone, relative to job.Size.
        /// </summary>
        void Unpack(string gz, string target, PackJob job)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string part = target + ".part";
            using (FileStream input = new FileStream(gz, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1048576))
            using (System.IO.Compression.GZipStream unzip = new System.IO.Compression.GZipStream(
                input, System.IO.Compression.CompressionMode.Decompress))
            using (SHA256 sha = SHA256.Create())
            {
                long done = 0;
                using (FileStream output = new FileStream(part, FileMode.Create,
                    FileAccess.Write, FileShare.None, 1048576))
                {
                    byte[] buf = new byte[4 * 1024 * 1024];
                    int r;
                    DateTime shown = DateTime.MinValue;
                    while ((r = unzip.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (closing) return;
                        output.Write(buf, 0, r);
                        sha.TransformBlock(buf, 0, r, null, 0);
                        done += r;
                        // UI updates are throttled to one every 200 ms so the 4 MiB read loop is
                        // not slowed by posting messages.
                        if ((DateTime.UtcNow - shown).TotalMilliseconds > 200)
                        {
                            shown = DateTime.UtcNow;
                            SetProgress(done, job.Size);
                            SetDetail("Распаковано " + Human(done) + " из " + Human(job.Size));
                        }
                    }
                }
                // Completes the hash without adding bytes; sha.Hash is valid only after this call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.Hash) hex.Append(b.ToString("x2"));
                if (done != job.Size
                    || !string.Equals(hex.ToString(), job.Sha, StringComparison.OrdinalIgnoreCase))
                {
                    // Removing the ".gz" as well makes the next run download it again, not reuse
                    // an archive that produced bad output.
                    try { File.Delete(part); File.Delete(gz); } catch { }
                    throw new Exception("после распаковки " + job.TargetRel
                        + " контрольная сумма не совпала; файл будет скачан заново");
                }
            }
            // Attributes are cleared so a read-only target can be deleted, because File.Move fails
            // when the destination already exists.
            if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
            File.Move(part, target);
            try { File.Delete(gz); } catch { }
        }

        bool IsSelf(FileEntry f)
        {
            return string.Equals(f.Path, SelfName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects manifest paths that contain "..", ':' or a backslash, or that start with '/'.
        /// This includes harmless names such as "a..b". Forward slashes become the platform
        /// separator, so "data/sub/a.bin" maps to dir\data\sub\a.bin.
        /// </summary>
        string LocalPath(string rel)
        {
            if (rel.Contains("..") || rel.StartsWith("/") || rel.Contains(":") || rel.Contains("\\"))
                throw new Exception("недопустимый путь в списке файлов: " + rel);
            return Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Expects an object with "version" and a "files" array of {path, size, sha256}. A missing
        /// key throws, and an empty list throws "релиз пуст". MaxJsonLength is raised because the
        /// serializer's default limit would reject a large manifest.
        /// </summary>
        List<FileEntry> ReadManifest(out string version)
        {
            string json = GetText(site + "/updater/manifest.json");
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> m = ser.Deserialize<Dictionary<string, object>>(json);
            version = Convert.ToString(m["version"]);
            List<FileEntry> files = new List<FileEntry>();
            foreach (object o in (System.Collections.IEnumerable)m["files"])
            {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                files.Add(new FileEntry { Path = Convert.ToString(f["path"]),
                    Size = Convert.ToInt64(f["size"]), Sha256 = Convert.ToString(f["sha256"]) });
            }
            if (files.Count == 0) throw new Exception("релиз пуст");
            return files;
        }

        /// <summary>
        /// The body is always decoded as UTF-8. A non-success status makes GetResponse throw a
        /// WebException.
        /// </summary>
        string GetText(string url)
        {
            HttpWebRequest req = NewRequest(url);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Both the connect and read timeouts are 30 s. Requests go through the system default
        /// proxy.
        /// </summary>
        HttpWebRequest NewRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "RenvolixUpdater/1";
            req.Proxy = WebRequest.DefaultWebProxy;
            return req;
        }

        /// <summary>
        /// Each path segment is escaped on its own, so '/' stays a separator. For example, "data/my
        /// file.bin" becomes site + "/updater/files/data/my%20file.bin".
        /// </summary>
        string FileUrl(string rel)
        {
            string[] parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return site + "/updater/files/" + string.Join("/", parts);
        }

        /// <summary>
        /// Counts only the bytes still missing for each file, crediting any existing ".part". For
        /// example, a 1 GB file with a 400 MB ".part" adds 600 MB. A 200 MiB margin is required on
        /// top. DriveInfo throws ArgumentException for a root it cannot handle, and then the check
        /// is skipped.
        /// </summary>
        void CheckSpace(List<FileEntry> needed, long extra)
        {
            long bytes = extra;
            foreach (FileEntry f in needed)
            {
                string part = LocalPath(f.Path) + ".part";
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                bytes += Math.Max(0, f.Size - have);
            }
            try
            {
                DriveInfo d = new DriveInfo(Path.GetPathRoot(dir));
                if (d.AvailableFreeSpace < bytes + 200L * 1024 * 1024)
                    throw new Exception("Не хватает места на диске " + d.Name + ": нужно "
                        + Human(bytes) + ", свободно " + Human(d.AvailableFreeSpace));
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// The loop exits only by return or throw. IOExceptions get at most three attempts, 1.5 s
        /// apart. Other errors get up to six attempts with waits of 2, 4, 6, 8 and 10 s, which is
        /// the "/5" shown to the user. Both kinds share one attempt counter.
        /// </summary>
        void Download(FileEntry f, string target, Action<long> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Zero-byte files are written directly, with no request and no hash check.
            if (f.Size == 0)
            {
                if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                File.WriteAllBytes(target, new byte[0]);
                return;
            }
            string part = target + ".part";
            string url = FileUrl(f.Path);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A ".part" longer than the expected size cannot be resumed, so it is
                    // discarded.
                    if (have > f.Size) { File.Delete(part); have = 0; }
                    // A ".part" that already has the full size skips the request and goes straight
                    // to verification.
                    if (have < f.Size)
                    {
                        HttpWebRequest req = NewRequest(url);
                        if (have > 0) req.AddRange(have);
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            // A server that ignores the Range header answers with the whole file
                            // and a status other than 206. Resetting have makes the stream open in
                            // Create mode and overwrite the partial data.
                            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                            using (Stream s = resp.GetResponseStream())
                            using (FileStream fs = new FileStream(part, have > 0
                                ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                byte[] buf = new byte[256 * 1024];
                                long done = have;
                                int r;
                                DateTime shown = DateTime.MinValue;
                                while ((r = s.Read(buf, 0, buf.Length)) > 0)
                                {
                                    // Returning on closing keeps the ".part" for a later resume;
                                    // the caller checks closing itself.
                                    if (closing) return;
                                    fs.Write(buf, 0, r);
                                    done += r;
                                    if ((DateTime.UtcNow - shown).TotalMilliseconds > 200)
                                    {
                                        progress(done);
                                        shown = DateTime.UtcNow;
                                    }
                                }
                                progress(done);
                            }
                        }
                    }
                    // A connection closed early leaves a short ".part". The generic exception
                    // sends it to the retry path, which resumes from the new length.
                    if (new FileInfo(part).Length != f.Size)
                        throw new Exception("получено байт: " + new FileInfo(part).Length + " из " + f.Size);
                    SetDetail("Проверяем " + f.Path + "…");
                    // A bad hash deletes the ".part" so the next attempt starts from byte zero,
                    // not resuming corrupt data.
                    if (!string.Equals(HashOf(part, false), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    { File.Delete(part); throw new Exception("контрольная сумма не совпала"); }
                    if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                    File.Move(part, target);
                    return;
                }
                catch (IOException ex)
                {
                    // FileNotFound and DirectoryNotFound are subclasses of IOException and leave
                    // at once. Other I/O errors, such as a target held open by another process,
                    // get retried. A rethrow from this block is not caught by the next catch.
                    if (ex is FileNotFoundException || ex is DirectoryNotFoundException) throw;
                    if (attempt >= 3) throw new Exception("не удаётся записать " + f.Path
                        + " (закройте игру и повторите): " + ex.Message);
                    Thread.Sleep(1500);
                }
                catch (Exception ex)
                {
                    Log("попытка " + attempt + ": " + f.Path + ": " + ex.Message);
                    if (attempt >= 6) throw new Exception(f.Path + ": " + ex.Message);
                    SetDetail("Ошибка связи, повтор " + attempt + "/5…");
                    Thread.Sleep(2000 * attempt);
                }
            }
        }

        /// <summary>
        /// Downloads to ".new", renames the running executable to ".old", moves the new file into
        /// its place, and starts it with the same arguments joined by spaces. If closing interrupts
        /// the download, it returns before any rename, so the current executable stays in place.
        /// </summary>
        void SelfUpdate(FileEntry self)
        {
            SetStatus("Обновляем апдейтер…");
            string part = selfPath + ".new";
            Download(self, part, got => SetProgress(got, self.Size));
            if (closing) return;
            string old = selfPath + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(selfPath, old);
            File.Move(part, selfPath);
            ProcessStartInfo si = new ProcessStartInfo(selfPath, string.Join(" ", args));
            si.WorkingDirectory = dir;
            si.UseShellExecute = false;
            Process.Start(si);
            Ui(delegate { closing = true; Close(); });
        }

        /// <summary>
        /// Holds one "key=hash" line per cache entry.
        /// </summary>
        string CachePath { get { return Path.Combine(dir, ".updater_cache"); } }

        /// <summary>
        /// Splits at the last '=', because the key contains a path that may itself contain '='
        /// while the hex hash never does. Lines without an '=' after the first character are
        /// skipped. Read errors leave the cache empty.
        /// </summary>
        void LoadCache()
        {
            cache.Clear();
            try
            {
                if (File.Exists(CachePath))
                    foreach (string line in File.ReadAllLines(CachePath, Encoding.UTF8))
                    {
                        int i = line.LastIndexOf('=');
                        if (i > 0) cache[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites the file with all entries in memory. A failed write is ignored and only costs
        /// rehashing later.
        /// </summary>
        void SaveCache()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in cache) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(CachePath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Lower-cased path, length and last-write ticks joined by '|'. Any change in length or
        /// write time gives a new key, so a modified file misses the cache.
        /// </summary>
        static string CacheKey(string path)
        {
            FileInfo fi = new FileInfo(path);
            return path.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Records the expected hash for the file as it is now on disk; a failure (for example, the
        /// file is missing) is ignored.
        /// </summary>
        void HashCached(string path, string hash)
        {
            try { cache[CacheKey(path)] = hash.ToLowerInvariant(); }
            catch { }
        }

        string HashOf(string path, bool useCache)
        {
            return HashOf(path, useCache, null);
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite so it can be hashed while another process has it
        /// open. Returns lower-case hex. With useCache, a hit skips reading entirely and a miss
        /// stores the new result.
        /// </summary>
        string HashOf(string path, bool useCache, Action<long> progress)
        {
            string key = null;
            string known;
            if (useCache)
            {
                key = CacheKey(path);
                if (cache.TryGetValue(key, out known)) return known;
            }
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 1048576))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buf = new byte[4 * 1024 * 1024];
                long done = 0;
                int r;
                DateTime shown = DateTime.MinValue;
                while ((r = input.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, r, null, 0);
                    done += r;
                    if (progress != null && (DateTime.UtcNow - shown).TotalMilliseconds > 200)
                    {
                        progress(done);
                        shown = DateTime.UtcNow;
                    }
                }
                // Zero bytes from buf finish the hash; the buffer contents are not used.
                sha.TransformFinalBlock(buf, 0, 0);
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.Hash) hex.Append(b.ToString("x2"));
                string hash = hex.ToString();
                if (key != null) cache[key] = hash;
                return hash;
            }
        }

        /// <summary>
        /// Runs only when CONFIG.INI is absent. It picks the first, and therefore largest, listed
        /// size that fits the screen. For example, a 1680×1050 screen gets 1600×900. Screens
        /// smaller than every entry still get 1024×768. Failures are logged, not thrown.
        /// </summary>
        void EnsureConfig()
        {
            try
            {
                string cfg = Path.Combine(dir, "CONFIG.INI");
                if (File.Exists(cfg)) return;
                Rectangle sb = ScreenBounds();
                int[][] sizes = new[] { new[] { 1920, 1080 }, new[] { 1600, 900 },
                    new[] { 1280, 720 }, new[] { 1024, 768 } };
                int sx = 1024, sy = 768;
                foreach (int[] s in sizes)
                    if (s[0] <= sb.Width && s[1] <= sb.Height) { sx = s[0]; sy = s[1]; break; }
                File.WriteAllText(cfg, "[VIDEO]\r\nFULLSCREEN=FALSE\r\nSIZE_X="
                    + sx + "\r\nSIZE_Y=" + sy + "\r\n", Encoding.ASCII);
                Log("создан стартовый CONFIG.INI " + sx + "x" + sy);
            }
            catch (Exception ex) { Log("CONFIG.INI не создан: " + ex.Message); }
        }

        /// <summary>
        /// Under the system-DPI context, the rectangle filled by SystemParametersInfo minus the
        /// metric cap gives the size. Its return value is not checked: a rectangle left at zero
        /// fails the width and height test and falls back to WorkingArea minus CaptionHeight.
        /// </summary>
        internal static Size MaximizedClient()
        {
            try
            {
                IntPtr old = SetThreadDpiAwarenessContext(new IntPtr(-2));
                try
                {
                    WorkRect wr = new WorkRect();
                    SystemParametersInfo(48, 0, ref wr, 0);
                    int cap = GetSystemMetricsForDpi(4, GetDpiForSystem());
                    if (wr.Right > wr.Left && wr.Bottom - wr.Top > cap)
                        return new Size(wr.Right - wr.Left, wr.Bottom - wr.Top - cap);
                }
                finally { if (old != IntPtr.Zero) SetThreadDpiAwarenessContext(old); }
            }
            catch { }
            Rectangle w = Screen.PrimaryScreen.WorkingArea;
            return new Size(w.Width, w.Height - SystemInformation.CaptionHeight);
        }

        /// <summary>
        /// FULLSCREEN and WINDOWMODE are always rewritten. The size comes from WindowSize in
        /// windowed mode and from a valid LastSize otherwise. Without a LastSize, the existing
        /// SIZE_X and SIZE_Y stay. Errors are logged, and launching goes ahead anyway.
        /// </summary>
        void ApplyVideoMode(string mode)
        {
            try
            {
                string cfg = Path.Combine(dir, "CONFIG.INI");
                WritePrivateProfileString("VIDEO", "FULLSCREEN",
                    mode == "fullscreen" ? "TRUE" : "FALSE", cfg);
                WritePrivateProfileString("VIDEO", "WINDOWMODE",
                    WindowModeValue(mode).ToString(), cfg);
                if (mode == "windowed")
                {
                    int[] s = WindowSize();
                    WritePrivateProfileString("VIDEO", "SIZE_X", s[0].ToString(), cfg);
                    WritePrivateProfileString("VIDEO", "SIZE_Y", s[1].ToString(), cfg);
                    Log("в окне: " + s[0] + "x" + s[1]
                        + (WindowAuto ? " (развёрнуто, авто)" : ""));
                }
                else
                {
                    string[] p = ReadSetting("LastSize").Split('x');
                    int w, h;
                    if (p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h)
                        && w > 0 && h > 0)
                    {
                        WritePrivateProfileString("VIDEO", "SIZE_X", w.ToString(), cfg);
                        WritePrivateProfileString("VIDEO", "SIZE_Y", h.ToString(), cfg);
                    }
                }
            }
            catch (Exception ex) { Log("режим окна не применён: " + ex.Message); }
        }

        /// <summary>
        /// The config is seeded and the mode applied first, so game.exe starts with the current
        /// settings. --no-launch skips the start but still closes the form. If the start fails, a
        /// message box appears and the form stays open.
        /// </summary>
        void Launch()
        {
            EnsureConfig();
            string mode = Mode;
            ApplyVideoMode(mode);
            string game = Path.Combine(dir, "game.exe");
            try
            {
                if (!noLaunch)
                {
                    ProcessStartInfo si = new ProcessStartInfo(game, LaunchToken);
                    si.WorkingDirectory = dir;
                    si.UseShellExecute = true;
                    Process.Start(si);
                }
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось запустить игру: " + ex.Message, "Shaiya Renvolix",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Static so the static ScreenBounds can read it; Rectangle.Empty means the real screen is
        /// used.
        /// </summary>
        internal static Rectangle FakeScreen = Rectangle.Empty;

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int index);

        /// <summary>
        /// GetPrivateProfileString uses ANSI strings. Callers pass 32 as the buffer size, matching
        /// the StringBuilder capacity.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern int GetPrivateProfileString(string section, string key, string def,
            StringBuilder ret, int size, string file);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern bool WritePrivateProfileString(string section, string key, string value,
            string file);

        [DllImport("user32.dll")]
        static extern bool SystemParametersInfo(int action, int param, ref WorkRect rect, int winIni);

        [DllImport("user32.dll")]
        static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        [DllImport("user32.dll")]
        static extern int GetSystemMetricsForDpi(int index, uint dpi);

        [DllImport("user32.dll")]
        static extern uint GetDpiForSystem();

        /// <summary>
        /// Four ints in Left, Top, Right, Bottom order, the field layout of a Win32 RECT, filled by
        /// reference through SystemParametersInfo.
        /// </summary>
        struct WorkRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
