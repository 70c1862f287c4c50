/*
 * Custom-drawn WinForms controls that take scaled sizes, colors and rounded shapes from Theme,
 * plus a helper that picks one finding from a report. Segmented rebuilds its segment rectangles
 * from the item labels for each size query, mouse event and paint, so hit-testing and drawing
 * share one layout. Every selection change goes through SelectedIndex, which raises
 * SelectedIndexChanged. FieldBox hosts a native input control without its border and paints a
 * rounded frame that follows that control's focus and enabled state. HomeResult.Pick ranks the
 * confirmed non-local findings to choose Best and lists the rest, and Brand maps identity text
 * plus the MAC vendor to a brand name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BmcKit
{
    // 透明段控件。按文字测量每段宽度并从左向右摆放，文字在段内居中。
    public class Segmented : Control, IRetext
    {
        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// Changing Items neither resizes nor repaints the control; call Relayout afterwards.
        /// </summary>
        public readonly List<object> Items = new List<object>();
        /// <summary>
        /// Used for both measuring and drawing, so replacing it also needs Relayout.
        /// </summary>
        public Func<object, string> Label = item => item.ToString();
        /// <summary>
        /// -1 means nothing is selected; hover uses -1 for a pointer outside every segment.
        /// </summary>
        private int selected = -1;
        private int hover = -1;

        public Segmented()
        {
            // Selectable lets the control take focus so it can receive the arrow keys.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Ui(9f);
            Height = Theme.S(34);
            AutoSize = true;
            TabStop = true;
            Cursor = Cursors.Hand;
            Margin = Theme.Pad(0, 0, 10, 0);
        }

        /// <summary>
        /// Labels come from Label rather than the given text function, so this only re-measures.
        /// </summary>
        void IRetext.Retext(Func<string, string> text) { Relayout(); }

        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                // With 3 items the valid range is -1 to 2, and -1 clears the selection;
                // reassigning the current value raises no event.
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("value");
                if (value == selected) return;
                selected = value;
                Invalidate();
                // Raised for programmatic changes as well as clicks and keys.
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get { return selected < 0 ? null : Items[selected]; }
        }

        // Segment width = text + 24.
        private List<Rectangle> Segments()
        {
            List<Rectangle> list = new List<Rectangle>();
            // If Theme.S returns its argument unchanged, labels 30 and 50 wide give rectangles at
            // x=3 (width 54) and x=57 (width 74), and the preferred width is 131+3=134.
            int x = Theme.S(3);
            foreach (object item in Items)
            {
                // Unbounded size and NoPadding measure the bare single-line text; the extra 24
                // leaves 12 on each side once the text is centered.
                int w = TextRenderer.MeasureText(Label(item), Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(24);
                list.Add(new Rectangle(x, Theme.S(3), w, Height - Theme.S(6)));
                x += w;
            }
            return list;
        }

        public override Size GetPreferredSize(Size proposed)
        {
            List<Rectangle> segs = Segments();
            // With no items the width is just the 3-unit end strip; the height ignores the
            // proposed size.
            return new Size((segs.Count == 0 ? 0 : segs.Last().Right) + Theme.S(3), Theme.S(34));
        }

        /// <summary>
        /// Asking the parent to lay out again lets flow containers move the siblings after a width
        /// change.
        /// </summary>
        public void Relayout() { Size = GetPreferredSize(Size.Empty); Invalidate(); if (Parent != null) Parent.PerformLayout(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Segments are contiguous, so -1 results only over the outer 3-unit border.
            int h = Segments().FindIndex(r => r.Contains(e.Location));
            if (h != hover) { hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Clicking also gives keyboard focus, so the arrow keys work afterwards.
            Focus();
            int index = Segments().FindIndex(r => r.Contains(e.Location));
            if (Enabled && index >= 0) SelectedIndex = index;
            base.OnMouseDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, Left and Right would move focus to other controls instead of reaching
            // OnKeyDown.
            if (keyData == Keys.Left || keyData == Keys.Right) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // No wrap-around; with nothing selected, Right picks item 0 and Left does nothing.
            if (e.KeyCode == Keys.Left && selected > 0) SelectedIndex = selected - 1;
            if (e.KeyCode == Keys.Right && selected < Items.Count - 1) SelectedIndex = selected + 1;
            base.OnKeyDown(e);
        }

        /// <summary>
        /// The enabled state changes the text and hover colors, so repaint.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        /// <summary>
        /// The selected segment's border shows focus, so repaint on focus changes.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's back color makes the rounded corners look transparent.
            g.Clear(Theme.BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, Theme.Back(Tone.Neutral), new RectangleF(0, 0, Width, Height), Theme.S(9));
            List<Rectangle> segs = Segments();
            for (int i = 0; i < segs.Count; i++)
            {
                Rectangle r = segs[i];
                if (i == selected)
                {
                    Theme.FillRound(g, Theme.SegmentOn, r, Theme.S(7));
                    // The half-pixel inset puts the 1-pixel line on pixel centers; the accent
                    // color appears only while focused with focus cues shown.
                    Theme.DrawRound(g, Focused && ShowFocusCues ? Theme.AccentText : Theme.Border, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f), Theme.S(7), 1f);
                }
                else if (i == hover && Enabled)
                    Theme.FillRound(g, Theme.SegmentHover, r, Theme.S(7));
                // The regular font is cloned so that the using block disposes the copy and never
                // the control's own Font.
                using (Font font = i == selected ? new Font(Font, FontStyle.Bold) : (Font)Font.Clone())
                    TextRenderer.DrawText(g, Label(Items[i]), font, r, !Enabled ? Theme.Disabled : i == selected ? Theme.Text : Theme.Fore(Tone.Neutral), TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    // 白色带边框的输入框：自绘成圆角面板，原生框去掉边框贴在内容区。
    public class FieldBox : Panel
    {
        /// <summary>
        /// An empty glyph means no icon is drawn and no room is reserved for one.
        /// </summary>
        private readonly Control inner;
        private readonly string glyph;

        /// <summary>
        /// Width is given in unscaled units and passed through Theme.S; the height is fixed at 34.
        /// </summary>
        public FieldBox(Control inner, string glyph, int width)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.inner = inner;
            this.glyph = glyph ?? "";
            BackColor = Theme.Surface;
            Size = new Size(Theme.S(width), Theme.S(34));
            Margin = Theme.Pad(0, 0, 8, 0);
            // Only text boxes and up-down controls lose their native border.
            TextBoxBase box = inner as TextBoxBase;
            if (box != null) box.BorderStyle = BorderStyle.None;
            UpDownBase spin = inner as UpDownBase;
            if (spin != null) spin.BorderStyle = BorderStyle.None;
            inner.BackColor = Theme.Surface;
            inner.Margin = Padding.Empty;
            Controls.Add(inner);
            // Focus decides the border color and width in OnPaint.
            inner.GotFocus += (s, e) => Invalidate();
            inner.LostFocus += (s, e) => Invalidate();
            // The panel and the inner control share HeaderBack when disabled, so the whole field
            // looks greyed.
            inner.EnabledChanged += (s, e) => { BackColor = inner.BackColor = inner.Enabled ? Theme.Surface : Theme.HeaderBack; Invalidate(); };
            Cursor = Cursors.IBeam;
            // Clicks on the padding or the icon area move focus into the hosted control.
            MouseDown += (s, e) => inner.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // With Theme.S unchanged, a 200-wide box with an icon puts the control at x=32 with
            // width 200-32-8=160; without an icon it sits at x=10.
            int left = Theme.S(glyph.Length > 0 && Theme.HasIcons ? 32 : 10);
            inner.Width = Width - left - Theme.S(8);
            inner.Location = new Point(left, (Height - inner.Height) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Theme.FillRound(g, BackColor, r, Theme.S(8));
            // ContainsFocus also counts focus held by a child of the hosted control.
            Theme.DrawRound(g, inner.ContainsFocus ? Theme.AccentText : Theme.ControlLine, r, Theme.S(8), inner.ContainsFocus ? 1.5f : 1f);
            if (glyph.Length > 0)
                Theme.Glyph(g, glyph, Theme.S(14), Theme.Muted, new Rectangle(Theme.S(10), 0, Theme.S(16), Height));
        }
    }

    // 首页决策：从已确认的发现里挑出最可信的一条，其余放进 Others。
    // Pending 只表示最佳结果的 ACK 已发送、尚待验证。
    public sealed class HomeResult
    {
        /// <summary>
        /// Stays null when no finding qualifies.
        /// </summary>
        public Finding Best;
        public bool Pending;
        /// <summary>
        /// True only when Best came from the IPv6 link-local fallback.
        /// </summary>
        public bool Ipv6Only;
        /// <summary>
        /// Every non-local finding except Best, unconfirmed ones included, in the report's sorted
        /// order.
        /// </summary>
        public readonly List<Finding> Others = new List<Finding>();

        public static HomeResult Pick(Report report, bool running)
        {
            HomeResult h = new HomeResult();
            if (report == null) return h;
            // Local findings are dropped from both Best and Others.
            List<Finding> all = report.Sorted().Where(f => !f.Local).ToList();
            List<Finding> confirmed = all.Where(DirectLink.IsConfirmed).ToList();
            // Ranked by source-observed, then DHCP ACK, then any other confidence; ties prefer a
            // known identity, then a higher count. Two ACK findings with counts 9 and 2 pick the
            // count-2 one if only it has an identity.
            h.Best = confirmed.Where(f => DirectLink.IsIpv4(f.Ip))
                .OrderBy(f => f.Confidence == "源地址已观测" ? 0 : f.Confidence == "DHCP ACK" ? 1 : 2)
                .ThenBy(f => report.IdentityFor(f.Mac).Length > 0 ? 0 : 1)
                .ThenByDescending(f => f.Count).FirstOrDefault();
            // IPv4 优先（上面）；没有 IPv4 时才退回 IPv6 链路本地地址，扫描中不退。
            if (h.Best == null && !running)
            {
                // The fallback takes the first match in sorted order, with no ranking.
                h.Best = confirmed.FirstOrDefault(f => DirectLink.IsLinkLocalIpv6(f.Ip));
                h.Ipv6Only = h.Best != null;
            }
            h.Pending = h.Best != null && h.Best.Confidence == "ACK已发送/待验证";
            // Removes Best by reference; when Best is null, every finding is listed.
            h.Others.AddRange(all.Where(f => f != h.Best));
            return h;
        }

        // 按表中顺序取第一个出现的品牌。
        private static readonly string[] Brands = { "Huawei", "Inspur", "Lenovo",
            "Dell", "IBM", "HPE", "Hitachi", "H3C", "xFusion", "ZTE", "Sugon", "MacroSAN",
            "Fujitsu", "Supermicro", "Gigabyte", "Cisco", "Brocade", "ASUS" };

        // 别名先于品牌表匹配。
        private static readonly string[][] Aliases = {
            new[] { "Hewlett", "HPE" }, new[] { "Hpe", "HPE" }, new[] { "Super Micro", "Supermicro" },
            new[] { "Giga-Byte", "Gigabyte" }, new[] { "ASUSTek", "ASUS" }, new[] { "XFUSION", "xFusion" } };

        /// <summary>
        /// Matching is a case-insensitive substring search, so "Super Micro Computer" returns
        /// "Supermicro" through the alias table; text that matches nothing yields an empty string.
        /// </summary>
        public static string Brand(string identity, string mac)
        {
            string text = (identity ?? "") + " " + MacVendors.Lookup(mac);
            foreach (string[] a in Aliases)
                if (text.IndexOf(a[0], StringComparison.OrdinalIgnoreCase) >= 0) return a[1];
            return Brands.FirstOrDefault(b => text.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0) ?? "";
        }
    }

}
