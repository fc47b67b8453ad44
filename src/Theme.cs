using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Renvolix
{
    /// <summary>
    /// The launcher's colours: gold on dark, as the forms' own paint code draws its rule and
    /// border.
    /// </summary>
    static class Theme
    {
        public static readonly Color Text = Color.FromArgb(240, 230, 210);
        public static readonly Color Muted = Color.FromArgb(168, 156, 134);
        public static readonly Color Gold = Color.FromArgb(232, 190, 92);
        public static readonly Color Border = Color.FromArgb(160, 118, 40);

        /// <summary>
        /// The gold controls paint everything themselves over a transparent background.
        /// </summary>
        public const ControlStyles OwnerDrawn = ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw;

        public static readonly StringFormat Centered = new StringFormat {
            Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    }

    /// <summary>
    /// A primary button is filled gold, any other is outlined; a disabled one is dimmed.
    /// </summary>
    class GoldButton : Button
    {
        public bool Primary { get; set; }

        public GoldButton()
        {
            SetStyle(Theme.OwnerDrawn, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int alpha = Enabled ? 255 : 110;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (SolidBrush fill = new SolidBrush(Primary ? Color.FromArgb(alpha, Theme.Gold)
                : Color.FromArgb(170, 14, 11, 8)))
                g.FillRectangle(fill, r);
            using (Pen border = new Pen(Color.FromArgb(alpha, Primary ? Theme.Gold : Theme.Border), 1f))
                g.DrawRectangle(border, r);
            using (SolidBrush text = new SolidBrush(Primary ? Color.FromArgb(alpha, 24, 18, 10)
                : Color.FromArgb(alpha, Theme.Gold)))
                g.DrawString(Text, Font, text, r, Theme.Centered);
        }
    }

    /// <summary>
    /// A check box, or with Radio a round mark. A click on a checked radio leaves it checked:
    /// the form unchecks the others itself.
    /// </summary>
    class GoldCheck : CheckBox
    {
        static readonly StringFormat Middle = new StringFormat { LineAlignment = StringAlignment.Center };

        public bool Radio { get; set; }

        public GoldCheck()
        {
            SetStyle(Theme.OwnerDrawn, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnClick(EventArgs e)
        {
            if (!Radio || !Checked) base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle box = new Rectangle(1, (Height - 16) / 2, 16, 16);
            using (Pen border = new Pen(Theme.Border, 1.5f))
            using (SolidBrush gold = new SolidBrush(Theme.Gold))
            {
                if (Radio) g.DrawEllipse(border, box); else g.DrawRectangle(border, box);
                box.Inflate(-4, -4);
                if (Checked && Radio) g.FillEllipse(gold, box);
                else if (Checked) g.FillRectangle(gold, box);
            }
            using (SolidBrush text = new SolidBrush(Theme.Text))
                g.DrawString(Text, Font, text, new RectangleF(26, 0, Width - 26, Height), Middle);
        }
    }

    /// <summary>
    /// A gold fill over a dark track; Value runs from 0 to 1000, full at 1000.
    /// </summary>
    class GoldProgress : Control
    {
        int value;

        public int Value
        {
            get { return value; }
            set { this.value = value; Invalidate(); }
        }

        public GoldProgress()
        {
            SetStyle(Theme.OwnerDrawn, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush track = new SolidBrush(Color.FromArgb(170, 14, 11, 8)))
                g.FillRectangle(track, 0, 0, Width - 1, Height - 1);
            using (SolidBrush gold = new SolidBrush(Theme.Gold))
                g.FillRectangle(gold, 2, 2, (Width - 4) * value / 1000, Height - 4);
            using (Pen border = new Pen(Theme.Border, 1f))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
