/*
 * Draws borderless, rounded, draggable launcher windows and builds two of them. LauncherForm
 * supplies the shared chrome: a background from an embedded image, close and minimize glyphs, an
 * optional row of site links, and custom painting. SettingsForm reads the video mode and size from
 * its UpdaterForm owner, shows the resolutions that fit the screen as chip buttons, and writes the
 * chosen mode and size back on save. InstallForm collects a folder, shows the free disk space, and
 * passes the target, the startup arguments and the shortcut choice to Installer. Either subclass
 * can save a PNG of itself after a short timer and then close, when given a shot path.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Renvolix
{
    /// <summary>
    /// Subclasses set dialog and then call InitChrome from their constructor; OnPaint reads
    /// background, dialog and shadeTop on every repaint.
    /// </summary>
    class LauncherForm : Form
    {
        /// <summary>
        /// Stays null when the embedded image can't be loaded, and OnPaint then skips drawing it.
        /// </summary>
        protected Image background;
        protected Label minBox, closeBox;
        /// <summary>
        /// When true, the window centers on its parent, stays out of the taskbar and is painted
        /// with a flat dark overlay instead of the bottom gradient. It must be set before
        /// InitChrome, which reads it.
        /// </summary>
        protected bool dialog;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int w, int h);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr handle);

        /// <summary>
        /// Prefix for the paths passed to OpenSite. Here it is an empty string, so link targets are
        /// only the bare paths unless a subclass overrides it, as InstallForm does.
        /// </summary>
        protected virtual string SiteBase { get { return ""; } }

        /// <summary>
        /// Uses binary units: 1 GiB and up gets two decimals, 1 MiB and up gets one, and anything
        /// smaller is whole kilobytes by integer division. For example, 1,572,864 gives 1.5 МБ and
        /// 1,500 gives 1 КБ. The decimal separator follows the current culture.
        /// </summary>
        protected static string Human(long bytes)
        {
            if (bytes >= 1L << 30) return (bytes / (double)(1L << 30)).ToString("0.00") + " ГБ";
            if (bytes >= 1L << 20) return (bytes / (double)(1L << 20)).ToString("0.0") + " МБ";
            return (bytes / (1 << 10)) + " КБ";
        }

        protected void MakeDraggable(Control c)
        {
            c.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                // Only the left button starts a drag; other buttons fall through to the control's
                // normal handling.
                if (e.Button != MouseButtons.Left) return;
                ReleaseCapture();
                // Sends WM_NCLBUTTONDOWN with HTCAPTION to the form's own handle, even when c is a
                // child label, so Windows moves the whole window as if its title bar were dragged.
                SendMessage(Handle, 0xA1, 2, 0);
            };
        }

        /// <summary>
        /// Builds a fixed 28×26 label at y=10 for the window buttons, whose color switches between
        /// Theme.Muted and Theme.Gold on hover.
        /// </summary>
        protected static Label Glyph(string text, int left)
        {
            Label l = new Label();
            l.Text = text; l.Left = left; l.Top = 10; l.Width = 28; l.Height = 26;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Font = new Font("Segoe UI Symbol", 11);
            l.ForeColor = Theme.Muted; l.BackColor = Color.Transparent;
            l.Cursor = Cursors.Hand;
            l.MouseEnter += delegate { l.ForeColor = Theme.Gold; };
            l.MouseLeave += delegate { l.ForeColor = Theme.Muted; };
            return l;
        }

        protected static Label Caption(string text, int left, int top, int width, float size, FontStyle style, Color color)
        {
            Label l = new Label();
            // The height is 2.2 times the point size, truncated: size 16 gives 35 and size 10.5
            // gives 23.
            l.Text = text; l.Left = left; l.Top = top; l.Width = width; l.Height = (int)(size * 2.2f);
            l.Font = new Font("Segoe UI", size, style);
            l.ForeColor = color; l.BackColor = Color.Transparent;
            return l;
        }

        protected void InitChrome(Size size, bool minimize, bool links)
        {
            Text = "Shaiya Renvolix";
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = size;
            // The dialog flag must already be set, since it picks the start position and taskbar
            // presence.
            StartPosition = dialog ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            ShowInTaskbar = !dialog;
            BackColor = Color.Black;
            DoubleBuffered = true;
            // If icon extraction fails, the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            try
            {
                // If the resource is missing, s is null, CopyTo throws and the catch leaves
                // background null. The MemoryStream stays open because GDI+ needs the source
                // stream for the image's whole lifetime.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvolix.bg.jpg");
                MemoryStream ms = new MemoryStream();
                using (s)
                {
                    s.CopyTo(ms);
                    background = Image.FromStream(ms);
                }
            }
            catch { }

            // Runs after ClientSize is set, because the region is computed from the current Width
            // and Height.
            ApplyRegion();

            // Glyphs are placed from the right edge: on a 900-wide window, close sits at x=858 and
            // minimize at x=826.
            closeBox = Glyph("✕", size.Width - 42);
            closeBox.Click += delegate { Close(); };
            Controls.Add(closeBox);
            if (minimize)
            {
                minBox = Glyph("—", size.Width - 74);
                minBox.Click += delegate { WindowState = FormWindowState.Minimized; };
                Controls.Add(minBox);
            }

            if (links) AddLinks();

            MakeDraggable(this);
        }

        protected void ApplyRegion()
        {
            // CreateRoundRectRgn excludes the right and bottom edges, so adding 1 keeps the last
            // pixel column and row visible. Region.FromHrgn copies the native region, which is
            // then deleted. Failures are ignored, and the window then stays rectangular.
            try
            {
                IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 16, 16);
                Region = Region.FromHrgn(rgn);
                DeleteObject(rgn);
            }
            catch { }
        }

        /// <summary>
        /// Lays the labels out left to right from x=28, each one starting after the previous text's
        /// measured width plus a 16 px gap. Each click opens SiteBase plus that label's path.
        /// </summary>
        void AddLinks()
        {
            string[][] items = { new string[] { "Сайт", "/" }, new string[] { "Регистрация", "/register" },
                new string[] { "Кабинет", "/cabinet" }, new string[] { "Магазин", "/shop" }, new string[] { "Вики", "/wiki" } };
            int left = 28;
            foreach (string[] item in items)
            {
                // Copied into a local so that each Click handler keeps its own path.
                string path = item[1];
                Label l = new Label();
                l.Text = item[0]; l.AutoSize = true; l.Left = left; l.Top = 14;
                l.Font = new Font("Segoe UI", 10, FontStyle.Bold);
                l.ForeColor = Theme.Muted; l.BackColor = Color.Transparent; l.Cursor = Cursors.Hand;
                l.MouseEnter += delegate { l.ForeColor = Theme.Gold; };
                l.MouseLeave += delegate { l.ForeColor = Theme.Muted; };
                l.Click += delegate { OpenSite(path); };
                Controls.Add(l);
                left += TextRenderer.MeasureText(item[0], l.Font).Width + 16;
            }
        }

        protected void OpenSite(string path)
        {
            // Shell execution lets the system's default handler open the combined string. Any
            // failure is swallowed, so a click may do nothing.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SiteBase + path) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Renders the form and its child controls into a Width×Height bitmap and writes it as PNG.
        /// Errors from Save are not caught here.
        /// </summary>
        protected void SaveShot(string path)
        {
            using (Bitmap bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (background != null)
            {
                // Cover scaling takes the larger of the two ratios, so the image fills the form
                // with no gaps. A 1920×1080 image in 900×540 gets scale 0.5 and is drawn 960×540
                // at x=-30; any overflow below is cropped.
                float scale = Math.Max((float)Width / background.Width, (float)Height / background.Height);
                int w = (int)(background.Width * scale), h = (int)(background.Height * scale);
                g.DrawImage(background, (Width - w) / 2, 0, w, h);
            }
            if (dialog)
            {
                // Alpha 208 of 255 darkens the background enough for the dialog controls to read
                // on top of it.
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(208, 8, 6, 4)))
                    g.FillRectangle(dim, 0, 0, Width, Height);
            }
            else
            {
                // A vertical gradient (90°) runs from fully transparent at shadeTop to nearly
                // opaque dark at the bottom. A faint gold rule follows 12 px below shadeTop with
                // 36 px side margins.
                using (LinearGradientBrush shade = new LinearGradientBrush(
                    new Rectangle(0, shadeTop, Width, Height - shadeTop), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(235, 8, 6, 4), 90f))
                    g.FillRectangle(shade, 0, shadeTop, Width, Height - shadeTop);
                using (Pen line = new Pen(Color.FromArgb(70, 232, 190, 92), 1f))
                    g.DrawLine(line, 36, shadeTop + 12, Width - 36, shadeTop + 12);
            }
            // Drawn at Width-1 and Height-1 so the right and bottom lines fall inside the client
            // area.
            using (Pen border = new Pen(Color.FromArgb(150, 160, 118, 40), 1.5f))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            base.OnPaint(e);
        }

        /// <summary>
        /// The y where the bottom shade begins; 380 places it just above InstallForm's title at
        /// 396.
        /// </summary>
        protected int shadeTop = 380;
    }

    class SettingsForm : LauncherForm
    {
        /// <summary>
        /// Candidate resolutions, ascending by width. Refill keeps only those that fit within the
        /// screen bounds.
        /// </summary>
        static readonly int[][] Sizes = new int[][] {
            new int[] {800, 600}, new int[] {1024, 768}, new int[] {1280, 720}, new int[] {1280, 1024},
            new int[] {1360, 768}, new int[] {1600, 900}, new int[] {1680, 1050}, new int[] {1920, 1080},
            new int[] {1920, 1200}, new int[] {2560, 1440}, new int[] {2560, 1600}, new int[] {3440, 1440}, new int[] {3840, 2160}
        };

        readonly UpdaterForm owner;
        public string ShotPath;
        readonly System.Collections.Generic.List<GoldButton> chips = new System.Collections.Generic.List<GoldButton>();
        /// <summary>
        /// Sizes currently offered, in the same order as chips. An entry of {0,0} stands for the
        /// automatic windowed size and appears only at index 0 in windowed mode.
        /// </summary>
        readonly System.Collections.Generic.List<int[]> listed = new System.Collections.Generic.List<int[]>();
        /// <summary>
        /// Index into listed and chips; it is -1 until the first Refill picks one.
        /// </summary>
        int selected = -1;
        GoldCheck rFull, rWindow, rBorderless;
        Label note, modeCaption;
        GoldButton saveBtn, cancelBtn;
        Size autoSize;
        /// <summary>
        /// Remembers whether the automatic entry was chosen, so a mode switch and Refill can
        /// restore it.
        /// </summary>
        bool autoWindow;
        /// <summary>
        /// Guards the radio handlers while checkboxes are set from code, which stops recursion and
        /// repeated Refill calls.
        /// </summary>
        bool loading;
        string mode;
        /// <summary>
        /// The last concrete size, used to reselect the matching chip after the list is rebuilt.
        /// </summary>
        int curW, curH;

        public SettingsForm(UpdaterForm owner)
        {
            this.owner = owner;
            dialog = true;
            InitChrome(new Size(520, 520), false, false);

            // Fills mode, curW and curH before the first Refill uses them.
            owner.GetVideo(out mode, out curW, out curH);

            Label title = Caption("Настройки графики", 32, 28, 440, 16, FontStyle.Bold, Theme.Gold);
            Controls.Add(title);
            Controls.Add(Caption("Разрешение", 32, 84, 300, 10.5f, FontStyle.Bold, Theme.Text));
            modeCaption = Caption("Режим окна", 32, 232, 300, 10.5f, FontStyle.Bold, Theme.Text);
            Controls.Add(modeCaption);
            rFull = Radio("На весь экран", 262);
            rWindow = Radio("В окне", 294);
            rBorderless = Radio("В окне без рамки", 326);
            note = new Label();
            note.Left = 32; note.Top = 372; note.Width = 456; note.Height = 56;
            note.Font = new Font("Segoe UI", 9.5f); note.ForeColor = Theme.Muted; note.BackColor = Color.Transparent;

            autoSize = UpdaterForm.MaximizedClient();
            autoWindow = owner.WindowAuto;

            saveBtn = new GoldButton();
            saveBtn.Text = "Сохранить"; saveBtn.Left = 232; saveBtn.Top = 454; saveBtn.Width = 130; saveBtn.Height = 42;
            saveBtn.Primary = true; saveBtn.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            cancelBtn = new GoldButton();
            cancelBtn.Text = "Отмена"; cancelBtn.Left = 372; cancelBtn.Top = 454; cancelBtn.Width = 116; cancelBtn.Height = 42;
            cancelBtn.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);

            saveBtn.Click += delegate
            {
                // The automatic entry is saved as 0×0. With nothing selected, the form just closes
                // without saving.
                if (selected >= 0 && selected < listed.Count)
                    owner.SaveVideo(mode, listed[selected][0], listed[selected][1]);
                Close();
            };
            cancelBtn.Click += delegate { Close(); };
            Controls.Add(rFull); Controls.Add(rWindow); Controls.Add(rBorderless);
            Controls.Add(note); Controls.Add(saveBtn); Controls.Add(cancelBtn);

            MakeDraggable(title);

            // Any mode other than fullscreen or windowed, null included, checks the borderless
            // radio. Refill then runs once, after loading is cleared.
            loading = true;
            rFull.Checked = mode == "fullscreen";
            rWindow.Checked = mode == "windowed";
            rBorderless.Checked = !rFull.Checked && !rWindow.Checked;
            loading = false;
            Refill();

            Shown += delegate
            {
                // Screenshot mode: 600 ms after the form first shows, it saves a PNG to ShotPath
                // and closes.
                if (ShotPath == null) return;
                Timer t = new Timer(); t.Interval = 600;
                t.Tick += delegate { t.Stop(); SaveShot(ShotPath); Close(); };
                t.Start();
            };
        }

        /// <summary>
        /// Builds one radio of a hand-made exclusive group. Turning one on unchecks the others
        /// under loading, so their handlers return early; it then sets mode and rebuilds the chips.
        /// Unchecking alone is ignored.
        /// </summary>
        GoldCheck Radio(string text, int top)
        {
            GoldCheck r = new GoldCheck();
            r.Text = text; r.Radio = true; r.Left = 32; r.Top = top; r.Width = 300; r.Height = 28;
            r.Font = new Font("Segoe UI", 11);
            r.CheckedChanged += delegate
            {
                if (loading || !r.Checked) return;
                loading = true;
                GoldCheck[] all = { rFull, rWindow, rBorderless };
                foreach (GoldCheck c in all) if (c != r) c.Checked = false;
                loading = false;
                mode = r == rFull ? "fullscreen" : r == rWindow ? "windowed" : "borderless";
                Refill();
            };
            return r;
        }

        void Refill()
        {
            // Stores the outgoing selection first: a concrete size goes into curW and curH and
            // clears autoWindow, while the automatic entry sets autoWindow.
            if (selected >= 0 && selected < listed.Count)
            {
                if (listed[selected][0] > 0) { curW = listed[selected][0]; curH = listed[selected][1]; }
                else autoWindow = true;
                if (listed[selected][0] > 0) autoWindow = false;
            }
            Rectangle screen = UpdaterForm.ScreenBounds();
            listed.Clear();
            foreach (GoldButton old in chips) { Controls.Remove(old); old.Dispose(); }
            chips.Clear();

            if (mode == "windowed") listed.Add(new int[] { 0, 0 });
            foreach (int[] size in Sizes)
                if (size[0] <= screen.Width && size[1] <= screen.Height) listed.Add(size);
            // Fallback for screens smaller than 800×600, so the list never becomes empty.
            if (listed.Count == 0) listed.Add(new int[] { 1024, 768 });

            // Defaults to the largest fitting size. An exact match for curW×curH overrides that,
            // and in windowed mode an automatic choice overrides both.
            selected = listed.Count - 1;
            for (int i = 0; i < listed.Count; i++)
                if (listed[i][0] == curW && listed[i][1] == curH) selected = i;
            if (mode == "windowed" && autoWindow) selected = 0;

            int start = mode == "windowed" ? 1 : 0;
            int normal = listed.Count - start;
            // Counts the auto row plus the concrete chips at four per row. For example, windowed
            // mode with 9 fitting sizes gives start=1, normal=9 and rows=1+3=4.
            int rows = start + (normal + 3) / 4;

            for (int i = 0; i < listed.Count; i++)
            {
                // Copied so that each click handler keeps its own chip index.
                int index = i;
                bool automatic = listed[i][0] == 0;
                int n = i - start;
                GoldButton b = new GoldButton();
                b.Text = automatic ? "Авто · " + autoSize.Width + " × " + autoSize.Height + " · окно, развёрнутое под экран"
                    : listed[i][0] + " × " + listed[i][1];
                b.Left = automatic ? 32 : 32 + (n % 4) * 116;
                b.Top = automatic ? 106 : 106 + start * 38 + (n / 4) * 38;
                b.Width = automatic ? 456 : 108; b.Height = 32;
                b.Primary = i == selected;
                b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                // A click only changes the selection, the highlight and the note; curW and
                // autoWindow are updated on the next Refill.
                b.Click += delegate
                {
                    selected = index;
                    for (int k = 0; k < chips.Count; k++) { chips[k].Primary = k == index; chips[k].Invalidate(); }
                    UpdateNote(); 
                };
                chips.Add(b);
                Controls.Add(b);
            }

            Relayout(rows);
            UpdateNote();
        }

        /// <summary>
        /// The base layout holds three chip rows. Each extra row moves the lower controls down 38
        /// px and grows the form, and fewer rows move them up: 4 rows give shift=38 and height 558.
        /// The region is rebuilt because the size changed.
        /// </summary>
        void Relayout(int rows)
        {
            int shift = (rows - 3) * 38;
            modeCaption.Top = 232 + shift;
            rFull.Top = 262 + shift; rWindow.Top = 294 + shift; rBorderless.Top = 326 + shift;
            note.Top = 372 + shift;
            saveBtn.Top = cancelBtn.Top = 454 + shift;
            ClientSize = new Size(520, 520 + shift);
            ApplyRegion();
            Invalidate();
        }

        void UpdateNote()
        {
            if (mode == "fullscreen")
            {
                note.Text = "Игра занимает весь экран и меняет его режим. Подходит, если нужна максимальная производительность.";
                return;
            }
            if (mode == "borderless")
            {
                note.Text = "Окно без рамки размером с экран: выглядит как полный экран, но быстро переключается на другие окна.";
                return;
            }
            // The warning applies only to a concrete windowed size that fails WindowFits. The
            // automatic entry and sizes that fit clear the note.
            if (selected >= 0 && selected < listed.Count && listed[selected][0] > 0 && !UpdaterForm.WindowFits(listed[selected][0], listed[selected][1]))
                note.Text = "Этот размер не помещается на экран вместе с рамкой: окно откроется развёрнутым, картинка немного сожмётся по высоте.";
            else note.Text = "";
        }
    }

    class InstallForm : LauncherForm
    {
        readonly string[] args;
        readonly string siteBase;
        readonly string shotPath;
        TextBox pathBox;
        GoldCheck shortcut;
        Label info;

        /// <summary>
        /// The link row opens addresses built from the site passed to the constructor.
        /// </summary>
        protected override string SiteBase { get { return siteBase; } }

        public InstallForm(string[] args, string site, string shotPath)
        {
            this.args = args;
            siteBase = site;
            this.shotPath = shotPath;
            // Passes minimize=true and links=true. Because dialog stays false, the window centers
            // on screen, appears in the taskbar and gets the gradient shade.
            InitChrome(new Size(900, 540), true, true);

            Label title = Caption("Установка игры", 36, 396, 630, 15, FontStyle.Bold, Theme.Text);
            Controls.Add(title);
            Controls.Add(Caption("Папка установки", 36, 432, 300, 9.5f, FontStyle.Regular, Theme.Muted));

            pathBox = new TextBox();
            pathBox.Left = 36; pathBox.Top = 454; pathBox.Width = 470;
            pathBox.Font = new Font("Segoe UI", 11);
            pathBox.BorderStyle = BorderStyle.FixedSingle;
            pathBox.BackColor = Color.FromArgb(24, 21, 17);
            pathBox.ForeColor = Theme.Text;
            pathBox.Text = Installer.DefaultFolder();
            GoldButton browse = new GoldButton();
            browse.Text = "Выбрать…"; browse.Left = 516; browse.Top = 451; browse.Width = 150; browse.Height = 32;
            browse.Font = new Font("Segoe UI", 10, FontStyle.Bold);

            shortcut = new GoldCheck();
            shortcut.Text = "Ярлык на рабочем столе"; shortcut.Left = 36; shortcut.Top = 494; shortcut.Width = 260; shortcut.Height = 26;
            shortcut.Checked = true;
            info = new Label();
            info.Left = 306; info.Top = 498; info.Width = 360; info.Height = 22;
            info.Font = new Font("Segoe UI", 9.5f); info.ForeColor = Theme.Muted; info.BackColor = Color.Transparent;
            info.TextAlign = ContentAlignment.MiddleRight;

            GoldButton install = new GoldButton();
            install.Text = "Установить"; install.Left = 690; install.Top = 408; install.Width = 180; install.Height = 64;
            install.Primary = true; install.Font = new Font("Segoe UI", 15, FontStyle.Bold);
            GoldButton cancel = new GoldButton();
            cancel.Text = "Выход"; cancel.Left = 690; cancel.Top = 482; cancel.Width = 180; cancel.Height = 36;
            cancel.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);

            browse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Выберите, куда установить Shaiya Renvolix";
                    dlg.ShowNewFolderButton = true;
                    try
                    {
                        // The browser opens at the parent of the target for the current text.
                        // Errors from malformed paths are ignored, and the dialog then uses its
                        // default start.
                        string parent = Path.GetDirectoryName(Installer.TargetFor(pathBox.Text));
                        if (parent != null && Directory.Exists(parent)) dlg.SelectedPath = parent;
                    }
                    catch { }
                    // The picked folder goes through TargetFor before it is shown, so the box
                    // holds the same kind of target path that DoInstall uses.
                    if (dlg.ShowDialog(this) == DialogResult.OK) pathBox.Text = Installer.TargetFor(dlg.SelectedPath);
                }
            };
            pathBox.TextChanged += delegate { UpdateInfo(); };
            // Focusing the box leaves its text unselected instead of highlighting all of it.
            pathBox.Enter += delegate { pathBox.SelectionLength = 0; };
            install.Click += delegate { DoInstall(); };
            cancel.Click += delegate { Close(); };

            Controls.Add(pathBox); Controls.Add(browse); Controls.Add(shortcut); Controls.Add(info);
            Controls.Add(install); Controls.Add(cancel);

            MakeDraggable(title);

            UpdateInfo();
            Load += delegate
            {
                // Puts the caret at the end of the path and the focus on the install button. With
                // a shot path set, the form saves a PNG after 700 ms and closes.
                pathBox.SelectionStart = pathBox.Text.Length; pathBox.SelectionLength = 0;
                install.Select();
                if (shotPath == null) return;
                Timer t = new Timer(); t.Interval = 700;
                t.Tick += delegate { t.Stop(); SaveShot(shotPath); Close(); };
                t.Start();
            };
        }

        void UpdateInfo()
        {
            long free = -1;
            string p = pathBox.Text.Trim();
            // free stays -1 for empty or relative paths, and any negative value shows the
            // full-path prompt.
            if (p.Length > 0 && Path.IsPathRooted(p)) free = Installer.FreeSpace(p);
            info.Text = free < 0 ? "Укажите полный путь к папке"
                : "Нужно около 4,5 ГБ · свободно на диске: " + Human(free);
            // Turns red below 5 GiB (5,368,709,120 bytes), a margin above the roughly 4.5 GB
            // quoted in the text.
            info.ForeColor = (free >= 0 && free < 5L * 1024 * 1024 * 1024) ? Color.FromArgb(235, 120, 95) : Theme.Muted;
        }

        /// <summary>
        /// Checks the input in order: a rooted path, then free space on the target's disk, where a
        /// negative result does not block. Only a successful Perform closes the form; on an
        /// exception the error is shown with the target and the form stays open for another try.
        /// </summary>
        void DoInstall()
        {
            string path = pathBox.Text.Trim();
            if (path.Length == 0 || !Path.IsPathRooted(path))
            {
                MessageBox.Show("Укажите полный путь к папке, например " + Installer.DefaultFolder(), "Shaiya Renvolix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string target = Installer.TargetFor(path);
            long free = Installer.FreeSpace(target);
            if (free >= 0 && free < 5L * 1024 * 1024 * 1024)
            {
                MessageBox.Show("На этом диске не хватает места: нужно около 4,5 ГБ, свободно " + Human(free) + ".", "Shaiya Renvolix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                Installer.Perform(target, args, shortcut.Checked);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось установить в «" + target + "»: " + ex.Message, "Shaiya Renvolix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
