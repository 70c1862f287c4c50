/*
 * Shows a help dialog that reads an embedded text resource chosen by the UI language, normalises
 * it into `plain`, and renders it line by line into a read-only RichTextBox with per-line fonts,
 * colours and paragraph spacing. Heading lines are found with the `Heading` regex; their character
 * offsets go into `sectionStarts`, which runs parallel to the `toc` button list, so button i jumps
 * to offset i. Clicking a button scrolls through EM_LINESCROLL, and scrolling the text box
 * highlights the section whose start sits at the top. Offsets taken from `plain` are used directly
 * as character indices in the box, so both must hold the same text with one '\n' per line break.
 * Search counts matches in `plain` and moves the selection with RichTextBox.Find. `TocButton`
 * draws each heading's numeral and title in its own rounded style.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BmcKit
{
    /// <summary>详细使用说明：读取内嵌文本资源，目录可直接跳转，支持查找与复制全文。</summary>
    public sealed class QuickGuideDialog : Form
    {
        internal static readonly Regex Heading = new Regex(@"^(?:(?<n>[一二三四五六七八九十]+)、|(?<n>X|IX|IV|V?I{1,3}|V)\. )(?<t>.+)$");
        private const int EmSetParaFormat = 0x0447;   // EM_SETPARAFORMAT
        /// <summary>
        /// EM_GETFIRSTVISIBLELINE returns the zero-based index of the topmost visible line;
        /// EM_LINESCROLL scrolls by the line count passed in lParam.
        /// </summary>
        private const int EmGetFirstVisibleLine = 0xCE;
        private const int EmLineScroll = 0xB6;
        /// <summary>
        /// PARAFORMAT mask bits: the control applies only the ParaFormat2 fields whose bit is set
        /// and leaves the rest of the paragraph's format unchanged.
        /// </summary>
        private static readonly uint PfmOffset = 0x00000004u;
        private static readonly uint PfmSpaceBefore = 0x00000040u;
        private static readonly uint PfmSpaceAfter = 0x00000080u;
        private static readonly uint PfmLineSpacing = 0x00000100u;

        /// <summary>
        /// Mirrors the native PARAFORMAT2 layout field for field, so the order and sizes must not
        /// change; cbSize tells the control which structure version it receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct ParaFormat2
        {
            public int cbSize;
            public uint dwMask;
            public short wNumbering;
            public short wEffects;
            public int dxStartIndent, dxRightIndent, dxOffset;
            public short wAlignment;
            public short cTabCount;
            /// <summary>
            /// The marshaller needs exactly 32 elements here, so Paragraph always allocates the
            /// array even though no tabs are set.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public int[] rgxTabs;
            public int dySpaceBefore, dySpaceAfter, dyLineSpacing;
            public short sStyle;
            public byte bLineSpacingRule, bOutlineLevel;
            public short wShadingWeight, wShadingStyle, wNumberingStart, wNumberingStyle;
            public short wNumberingTab, wBorderSpace, wBorderWidth, wBorders;
        }

        /// <summary>
        /// This overload passes the structure by reference for EM_SETPARAFORMAT; the one below
        /// passes raw values for line queries and scrolling.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref ParaFormat2 lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly RichTextBox content = new RichTextBox();
        private readonly TextBox findBox = new TextBox();
        private readonly Label findState = new Label();
        /// <summary>
        /// Character offset in `plain` of each heading line, at the same index as its button in
        /// `toc`.
        /// </summary>
        private readonly List<int> sectionStarts = new List<int>();
        private readonly List<TocButton> toc = new List<TocButton>();
        private readonly string plain;                 // 纯文本版，用于查找、复制与段落定位
        /// <summary>
        /// True while Highlight runs, so a SyncToc triggered during it returns at once.
        /// </summary>
        private bool syncing;

        public QuickGuideDialog()
        {
            Text = L.T("管理口IP工具箱 · 使用说明", "BMC Kit · User guide");
            // The icon is cloned so the form keeps a copy after the stream and the loaded icon are
            // disposed.
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("BMCKit.Icon"))
                using (Icon embedded = new Icon(icon)) Icon = (Icon)embedded.Clone();
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.Ui(9.5f);
            BackColor = Theme.Ground;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;
            // The minimum and initial sizes are clamped to the working area of the screen under
            // the cursor, so the dialog fits on small displays.
            Rectangle screen = Screen.FromPoint(Cursor.Position).WorkingArea;
            MinimumSize = new Size(Math.Min(Theme.S(720), screen.Width), Math.Min(Theme.S(480), screen.Height));
            Size = new Size(Math.Min(Theme.S(1000), screen.Width), Math.Min(Theme.S(740), screen.Height));
            // CRLF becomes LF and trailing newlines are trimmed, so every line break counts as one
            // character and no empty lines trail the text.
            using (Stream text = Assembly.GetExecutingAssembly().GetManifestResourceStream(HelpResource))
                using (StreamReader reader = new StreamReader(text, Encoding.UTF8))
                    plain = reader.ReadToEnd().Replace("\r\n", "\n").TrimEnd('\n');
            Version v = Assembly.GetExecutingAssembly().GetName().Version;

            Label caption = Theme.Caption(L.T("使用说明", "User guide"), Theme.Ui(15, FontStyle.Bold), Theme.Text);
            caption.Margin = Theme.Pad(0, 0, 12, 0);
            Theme.Cue(findBox, L.T("查找，Enter 跳到下一处", "Find; Enter for the next match"));
            findState.AutoSize = true;
            findState.ForeColor = Theme.Muted;
            findState.Font = Theme.Ui(9);
            findState.Margin = Theme.Pad(0, 0, 10, 0);
            FieldBox find = new FieldBox(findBox, "\uE721", 260) { Margin = Padding.Empty };
            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(64), BackColor = Theme.Surface, Padding = Theme.Pad(24, 0, 20, 0) };
            header.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            TableLayoutPanel headBar = Theme.Bar(new Control[] { caption, new Chip(L.F("管理口IP工具箱 {0}", "BMC Kit {0}", v.Major + "." + v.Minor + "." + v.Build), Tone.Info, false) }, new Control[] { findState, find });
            headBar.Dock = DockStyle.Fill;
            header.Controls.Add(headBar);

            FlatButton copy = new FlatButton(L.T("复制全部", "Copy all"), ButtonKind.Secondary, "\uE8C8", ButtonSize.Normal);
            FlatButton close = new FlatButton(L.T("关闭", "Close"), ButtonKind.Primary, null, ButtonSize.Normal)
            { DialogResult = DialogResult.Cancel, MinWidth = Theme.S(88), Margin = Padding.Empty };
            copy.Click += (s, e) =>
            {
                try { Clipboard.SetText(plain.Replace("\n", "\r\n")); findState.Text = L.T("已复制全文", "Whole guide copied"); }
                catch (System.Runtime.InteropServices.ExternalException ex) { findState.Text = L.F("复制失败：{0}", "Copying failed: {0}", ex.Message); }
            };
            BrandLink = Brand.Link(Theme.Muted, Theme.AccentText, false);
            Label hint = Theme.Caption(L.T("可选中复制 · Ctrl+F 查找 · Esc 关闭", "Select to copy · Ctrl+F to find · Esc to close"), Theme.Ui(9), Theme.Muted);
            hint.Margin = Theme.Pad(16, 0, 0, 0);
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(58), BackColor = Theme.Surface, Padding = Theme.Pad(24, 0, 20, 0) };
            footer.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            TableLayoutPanel foot = Theme.Bar(new Control[] { BrandLink, hint }, new Control[] { copy, close });
            foot.Dock = DockStyle.Fill;
            footer.Controls.Add(foot);
            CancelButton = close;

            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground, Padding = Theme.Pad(20, 16, 24, 16) };
            RoundPanel surface = new RoundPanel { Dock = DockStyle.Fill, Padding = Theme.Pad(28, 18, 6, 14) };
            content.Dock = DockStyle.Fill;
            content.BorderStyle = BorderStyle.None;
            content.ReadOnly = true;
            content.BackColor = Theme.Surface;
            content.WordWrap = true;
            content.ScrollBars = RichTextBoxScrollBars.Vertical;
            content.HideSelection = false;
            content.DetectUrls = true;
            content.ShortcutsEnabled = true;
            surface.Controls.Add(content);

            // This local StackPanel shadows the `toc` field; inside the constructor, `toc` is the
            // panel and `this.toc` is the button list.
            StackPanel toc = new StackPanel
            {
                Dock = DockStyle.Left, Width = Theme.S(256), BackColor = Theme.Ground,
                AutoScroll = true, Padding = Theme.Pad(0, 2, 12, 0), Spacing = Theme.S(2)
            };
            Label tocTitle = Theme.Caption(L.T("目录", "Contents"), Theme.Ui(9, FontStyle.Bold), Theme.Muted);
            tocTitle.Margin = Theme.Pad(10, 0, 0, 6);
            toc.Controls.Add(tocTitle);
            // WinForms docks in reverse order of the Controls collection, so `toc`, added last,
            // takes the left edge first and `surface` fills what remains; header and footer are
            // claimed before body the same way.
            body.Controls.Add(surface);
            body.Controls.Add(toc);

            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);

            // Formatting waits for Load, while the TOC below is built right away from `plain`,
            // which is already read.
            Load += (s, e) => Fill();
            foreach (KeyValuePair<int, string> heading in Headings())
            {
                TocButton item = new TocButton(heading.Value);
                // A fresh local on each pass, so every click handler captures its own section
                // number rather than the final count.
                int index = this.toc.Count;
                item.Click += (s, e) => ShowSection(index);
                this.toc.Add(item);
                sectionStarts.Add(heading.Key);
                toc.Controls.Add(item);
            }
            if (this.toc.Count > 0) this.toc[0].Selected = true;
            content.VScroll += (s, e) => SyncToc();
            content.LinkClicked += (s, e) => { if (Brand.IsOwnLink(e.LinkText)) Brand.Open(this); };
            content.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.A) { content.SelectAll(); e.SuppressKeyPress = true; }
            };
            findBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { FindNext(findBox.Text); e.SuppressKeyPress = true; }
            };
            findBox.TextChanged += (s, e) =>
            {
                // Clearing the box only clears the status; the selection stays where it is.
                if (findBox.Text.Length == 0) { findState.Text = ""; return; }
                // Searching from the selection start keeps the current match while the user
                // extends the query, instead of skipping to the next one.
                FindNext(findBox.Text, true);
            };
            KeyDown += (s, e) =>
            {
                // KeyPreview lets the form see Ctrl+F even when the text box or a TOC button has
                // focus.
                if (e.Control && e.KeyCode == Keys.F) { findBox.Focus(); findBox.SelectAll(); e.SuppressKeyPress = true; }
            };
            Shown += (s, e) =>
            {
                // Puts the caret at the very top after showing, so the text opens at its first
                // line.
                content.Select(0, 0); content.ScrollToCaret();
                content.Focus();
            };
            Theme.Attach(this);
        }

        internal RichTextBox Content { get { return content; } }
        internal LinkLabel BrandLink { get; private set; }
        internal int SectionCount { get { return toc.Count; } }
        /// <summary>
        /// Yields -1 when no button is selected.
        /// </summary>
        internal int SelectedSection { get { return toc.FindIndex(t => t.Selected); } }
        internal int FirstVisibleLine { get { return (int)SendMessage(content.Handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero); } }
        internal string FindStatus { get { return findState.Text; } }
        /// <summary>
        /// English mode loads the resource with the ".en" suffix; every other mode loads the base
        /// resource.
        /// </summary>
        private static string HelpResource { get { return L.Current == LanguageMode.English ? "BMCKit.HelpText.en" : "BMCKit.HelpText"; } }

        private static bool IsHeading(string line) { return Heading.IsMatch(line); }

        private IEnumerable<KeyValuePair<int, string>> Headings()
        {
            int offset = 0;
            foreach (string line in plain.Split('\n'))
            {
                if (IsHeading(line)) yield return new KeyValuePair<int, string>(offset, line);
                // Adds 1 for the '\n' removed by Split; for lines "Title" and "一、A", the heading
                // starts at offset 6.
                offset += line.Length + 1;
            }
        }

        private void Fill()
        {
            Color prose = Theme.Body;
            // The text box keeps drawing with these fonts, so they are disposed with the dialog.
            Font bodyFont = Theme.Ui(10.5f), titleFont = Theme.Ui(16, FontStyle.Bold), sectionFont = Theme.Ui(12.5f, FontStyle.Bold), noteFont = Theme.Ui(9);
            // The fonts stay in use by the text box for as long as it draws, so they are released
            // only on Disposed.
            Disposed += (s, e) => { bodyFont.Dispose(); titleFont.Dispose(); sectionFont.Dispose(); noteFont.Dispose(); };
            {
                string[] lines = plain.Split('\n');
                content.Clear();
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    Font font = i == 0 ? titleFont : IsHeading(line) ? sectionFont
                        : line.StartsWith("©", StringComparison.Ordinal) ? noteFont : bodyFont;
                    Color color = i == 0 ? Theme.Text : IsHeading(line) ? Theme.AccentText
                        : line.StartsWith("©", StringComparison.Ordinal) ? Theme.Muted : prose;
                    // A caret with no selection at the end takes the font and colour set next, so
                    // the appended text inherits them.
                    content.SelectionStart = content.TextLength;
                    content.SelectionLength = 0;
                    content.SelectionFont = font;
                    content.SelectionColor = color;
                    // The last line gets no trailing '\n', so the box holds exactly `plain` and
                    // offsets line up.
                    content.AppendText(i < lines.Length - 1 ? line + "\n" : line);
                }
            }
            // Body spacing goes on the whole text first; the loop below then overrides empty
            // lines, headings and numbered lines.
            Paragraph(0, content.TextLength, 0, 40, 26, 0);
            int start = 0;
            // Walks the lines with the same offset arithmetic as Headings, so `start` is each
            // line's first character.
            foreach (string line in plain.Split('\n'))
            {
                // A zero-length selection still targets the paragraph containing the caret, so
                // empty lines can be reformatted.
                if (line.Length == 0) Paragraph(start, 0, 0, 0, 9, 0);                  // 空行
                else if (IsHeading(line)) Paragraph(start, line.Length, 160, 60, 22, 0); // 标题
                else if (Regex.IsMatch(line, @"^\d+\. ")) Paragraph(start, line.Length, 0, 40, 26, 300); // 带缩进的明文编号
                start += line.Length + 1;
            }
            content.Select(0, 0);
        }

        /// <summary>行距以 1/20 行计：正文 1.3 倍（26）、标题行 1.1 倍（22）、空行 0.45 倍（9）。
        /// 段前/段后为 twips，悬挂距离供带缩进的明文编号用。</summary>
        private void Paragraph(int start, int length, int before, int after, int lineTwentieths, int hanging)
        {
            content.Select(start, length);
            ParaFormat2 format = new ParaFormat2();
            format.rgxTabs = new int[32];
            format.cbSize = Marshal.SizeOf(typeof(ParaFormat2));
            // PFM_OFFSET is included only when a hang is requested, so other paragraphs keep their
            // existing offset.
            format.dwMask = PfmLineSpacing | PfmSpaceBefore | PfmSpaceAfter | (hanging > 0 ? PfmOffset : 0);
            format.dySpaceBefore = before;
            format.dySpaceAfter = after;
            format.dyLineSpacing = lineTwentieths;
            format.bLineSpacingRule = 5;   // dyLineSpacing / 20 行
            format.dxOffset = hanging;     // 带缩进的明文编号的悬挂距离
            SendMessage(content.Handle, EmSetParaFormat, IntPtr.Zero, ref format);
        }

        internal void ShowSection(int index)
        {
            // Indexes outside the section list are ignored.
            if (index < 0 || index >= sectionStarts.Count) return;
            int line = content.GetLineFromCharIndex(sectionStarts[index]);
            SendMessage(content.Handle, EmLineScroll, IntPtr.Zero, (IntPtr)(line - FirstVisibleLine));
            // Places the caret at the heading without selecting it, so the next search starts from
            // this section.
            content.Select(sectionStarts[index], 0);
            Highlight(index);
        }

        private void SyncToc()
        {
            if (syncing || sectionStarts.Count == 0) return;
            // The character just inside the top-left corner identifies the text at the top of the
            // view.
            int top = content.GetCharIndexFromPosition(new Point(Theme.S(4), Theme.S(4)));
            // Picks the last section starting at or above that character; above the first heading,
            // FindLastIndex returns -1, which is clamped to section 0.
            int current = sectionStarts.FindLastIndex(start => start <= top + 1);
            Highlight(Math.Max(0, current));
        }

        private void Highlight(int index)
        {
            syncing = true;
            for (int i = 0; i < toc.Count; i++)
            {
                // Only buttons whose state actually changes are repainted, because Selected is a
                // plain field that does not redraw itself.
                if (toc[i].Selected != (i == index)) { toc[i].Selected = i == index; toc[i].Invalidate(); }
            }
            syncing = false;
        }

        internal bool FindNext(string query, bool fromSelection = false)
        {
            // A blank or null query returns false without touching the status text.
            query = (query ?? "").Trim();
            if (query.Length == 0) return false;
            // Counts non-overlapping, case-insensitive matches: "aa" in "aaaa" counts 2.
            int total = 0, pos = plain.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            while (pos >= 0) { total++; pos = plain.IndexOf(query, pos + query.Length, StringComparison.OrdinalIgnoreCase); }
            if (total == 0) { findState.Text = L.T("未找到", "Not found"); return false; }
            // When extending a query, the search starts at the selection start; when going to the
            // next match, it starts one past the selection start, or past the whole selection when
            // it is longer.
            int origin = fromSelection ? content.SelectionStart : content.SelectionStart + Math.Max(1, content.SelectionLength);
            // RichTextBoxFinds.None searches without regard to case, like the count above; if
            // nothing lies ahead, the next line wraps to the start.
            int hit = origin < content.TextLength ? content.Find(query, origin, RichTextBoxFinds.None) : -1;
            if (hit < 0) hit = content.Find(query, 0, RichTextBoxFinds.None);
            content.Select(hit, query.Length);
            content.ScrollToCaret();
            // The match's position is the number of matches in `plain` starting at or before
            // `hit`: with matches at 5, 30 and 80 and hit = 30, the status reads "2 of 3".
            int current = 0, scan = plain.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            while (scan >= 0 && scan <= hit) { current++; scan = plain.IndexOf(query, scan + query.Length, StringComparison.OrdinalIgnoreCase); }
            findState.Text = L.F("第 {0} / {1} 处", "{0} of {1}", current, total);
            return true;
        }

    }

    /// <summary>说明文档目录里的章节按钮：圆角样式的 Button（悬停/选中着重）。</summary>
    internal sealed class TocButton : Button
    {
        /// <summary>
        /// Setting this does not repaint; callers invalidate the button themselves, as Highlight
        /// does.
        /// </summary>
        public bool Selected;
        private bool hover;
        private readonly string number;
        private readonly string title;
        private readonly Font titleFont = Theme.Ui(9.5f);
        private readonly Font selectedFont = Theme.Ui(9.5f, FontStyle.Bold);

        /// <summary>heading：章节标题行的完整文字</summary>
        public TocButton(string heading)
        {
            // Fully owner-drawn and double-buffered, so OnPaint replaces the standard flat button
            // look.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Match match = QuickGuideDialog.Heading.Match(heading);
            number = match.Groups["n"].Value;
            // Removes both full-width and ASCII parenthetical parts: "III. Setup (optional)" gives
            // number "III" and title "Setup".
            title = Regex.Replace(match.Groups["t"].Value, @"（[^）]*）|\s*\([^)]*\)", "").Trim();
            // Text keeps the whole heading, but OnPaint draws only the number and the shortened
            // title.
            Text = heading;
            Height = Theme.S(36);
            Margin = Padding.Empty;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            Disposed += (s, e) => { titleFont.Dispose(); selectedFont.Dispose(); };
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's background makes the rounded corners blend into the panel.
            g.Clear(Theme.BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset makes antialiased one-pixel outlines fall on whole pixels.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            if (Selected)
            {
                Theme.FillRound(g, Theme.Surface, rect, Theme.S(8));
                Theme.DrawRound(g, Theme.Border, rect, Theme.S(8), 1f);
            }
            else if (hover)
            {
                Theme.FillRound(g, Theme.SecondaryDown, rect, Theme.S(8));
            }
            if (Focused && ShowFocusCues)
                Theme.DrawRound(g, Theme.AccentText, new RectangleF(1.5f, 1.5f, Width - 3, Height - 3), Theme.S(7), 1f);
            TextFormatFlags center = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // The numeral sits in a fixed column from 10 to 38 scaled pixels; the title starts at
            // 40 and ends 6 short of the right edge, with an ellipsis if it is too long.
            TextRenderer.DrawText(g, number, titleFont, new Rectangle(Theme.S(10), 0, Theme.S(28), Height),
                Selected ? Theme.AccentText : Theme.Disabled, center);
            TextRenderer.DrawText(g, title, Selected ? selectedFont : titleFont, new Rectangle(Theme.S(40), 0, Width - Theme.S(46), Height),
                Selected ? Theme.AccentText : Theme.Text, center);
        }
    }
}
