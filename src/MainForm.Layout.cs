/*
 * Builds the main window's chrome (sidebar navigation, top adapter bar, status bar, log drawer and
 * the listen page) and holds the helpers that switch pages, log, report errors, reload adapters,
 * restart elevated and recompute which controls are enabled. The builders mostly place controls
 * that are fields of the class and set up elsewhere, but they also assign fields that later
 * methods read: brandRow and brandCard for FitBrandCard, logToggle and logDrawer for ShowLog. Both
 * the status bar and the log drawer must be built before the log can be toggled. Navigation
 * buttons pass their position to SelectFeaturePage, which shows one page and updates the export
 * and progress controls. ControlsState derives enabled flags from backend.OwnsCapture, busy,
 * probing and dhcpService.Running.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BmcKit
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Stacks the sidebar as one column, top to bottom: brand header, three navigation buttons,
        /// a divider, folder and help, a stretching spacer, the brand card, and the icon strip.
        /// Each AddRow call appends the next row, so call order is row order. The brand card row is
        /// added by hand instead of through AddRow so that its RowStyle can be kept in brandRow and
        /// resized later.
        /// </summary>
        Control BuildSidebar()
        {
            Panel sidebar = new Panel { Dock = DockStyle.Left, Width = Theme.S(200), BackColor = Theme.Side, Padding = Theme.Pad(12, 14, 12, 14) };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Theme.Side, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            brandHeader = new BrandHeader();
            AddRow(layout, brandHeader, SizeType.Absolute, 54);

            // pageNames and glyphs are parallel arrays indexed together, and the loop index
            // doubles as the page index, so a new page needs an entry in both arrays in the same
            // position as its page.
            Txt[] pageNames = new[] { L.T("探测 IP 地址", "Find IP address"), L.T("DHCP 服务器", "DHCP server"), L.T("默认管理口 IP", "Default IPs") };
            string[] glyphs = { "\uE9D9", "\uE968", "\uE8FD" };
            for (int index = 0; index < pageNames.Length; index++)
            {
                NavButton nav = new NavButton(pageNames[index], glyphs[index]);
                // A per-iteration copy is needed because a for-loop variable is shared by every
                // lambda; capturing index directly would make every button call
                // SelectFeaturePage(3) after the loop ends.
                int pageIndex = index;
                nav.Click += (s, e) => SelectFeaturePage(pageIndex);
                // navigation is filled in page order; SelectFeaturePage marks navigation[i]
                // selected for page i.
                navigation.Add(nav);
                AddRow(layout, nav, SizeType.Absolute, 44);
            }
            // If Theme.S and Theme.Pad return their inputs, the 17-pixel row minus 8 top and 8
            // bottom margin leaves a 1-pixel divider line.
            AddRow(layout, new Panel { Dock = DockStyle.Fill, BackColor = Theme.SideDivider, Margin = Theme.Pad(8, 8, 8, 8) }, SizeType.Absolute, 17);

            AddRow(layout, folder, SizeType.Absolute, 44);
            AddRow(layout, help, SizeType.Absolute, 44);

            // Extra height goes here, as blank space above the card, never stretching the card.
            AddRow(layout, new Panel { Dock = DockStyle.Fill, BackColor = Theme.Side, Margin = new Padding(0) }, SizeType.Percent, 100);

            // The brand card lives in its own cell at the bottom. When the panel is too short for everything,
            // this cell simply clips what falls outside it; the rows above it never move or shrink.
            Card brand = new Card { Fill = Theme.SideHover, Line = Color.Empty, Radius = Theme.S(8), Padding = Theme.Pad(12, 10, 12, 12), Spacing = Theme.S(10), Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Kept in a field so FitBrandCard can measure it on every layout pass.
            brandCard = brand;
            brandText = new Label { Text = "© 2026 TorbeLix", Font = Theme.Ui(9F), ForeColor = Theme.SideText, BackColor = Color.Transparent, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0), UseMnemonic = false };
            // The label is not auto-sized, so its height is set to the measured single-line height
            // of the same string in the same font.
            Size metrics = TextRenderer.MeasureText("© 2026 TorbeLix", brandText.Font);
            brandText.Height = metrics.Height;
            siteButton = Btn(L.T("访问官网", "Visit website"), ButtonKind.Primary, "\uE8A7", ButtonSize.Small);
            // AutoSize is turned off so the fixed scaled height of 32 holds instead of the button
            // sizing itself.
            siteButton.AutoSize = false;
            siteButton.Height = Theme.S(32);
            siteButton.Margin = new Padding(0);
            siteButton.Click += (s, e) => Brand.Open(this);
            tips.SetToolTip(siteButton, L.T("在浏览器中打开 kitsite-cn.example", "Open kitsite.example in the browser"));
            brand.Controls.Add(brandText);
            brand.Controls.Add(siteButton);
            // 100 scaled pixels is only the starting height; FitBrandCard replaces it with the
            // card's measured need.
            brandRow = new RowStyle(SizeType.Absolute, Theme.S(100));
            layout.RowStyles.Add(brandRow);
            // RowStyles.Count - 1 is the row whose style was just added, so the card lands in its
            // own row.
            layout.Controls.Add(brand, 0, layout.RowStyles.Count - 1);
            // Every layout pass of the column re-fits the card to the current sidebar width.
            layout.Layout += (s, e) => FitBrandCard();

            // Three equal percentage columns, 100F / 3 ≈ 33.3 percent each, one per side button.
            sideIcons = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 3, BackColor = Theme.Side, Margin = Theme.Pad(0, 8, 0, 0), Padding = new Padding(0) };
            sideIcons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            SideButton[] sideButtons = new SideButton[] { updateButton, languageButton, feedbackButton };
            for (int column = 0; column < sideButtons.Length; column++)
            {
                sideIcons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / sideButtons.Length));
                // Anchor None centres each button inside its cell instead of stretching it.
                sideButtons[column].Anchor = AnchorStyles.None;
                sideIcons.Controls.Add(sideButtons[column], column, 0);
            }
            // Added last, so the icon strip sits below the brand card at the very bottom.
            AddRow(layout, sideIcons, SizeType.Absolute, 44);
            sidebar.Controls.Add(layout);
            return sidebar;
        }

        /// <summary>
        /// Lets the card track its wrapping text, growing upward as needed. Never grows past what the
        /// descriptions actually need, so the card is never a skyscraper on a tall window.
        /// </summary>
        void FitBrandCard()
        {
            // Both checks cover layout passes that run before the row style exists or before the
            // card has been placed in its parent.
            if (brandRow == null || brandCard.Parent == null) return;
            // The card reports the height it needs when laid out at its parent's current client
            // width.
            int need = brandCard.Measure(brandCard.Parent.ClientSize.Width);
            // A result no larger than the card's own vertical padding means there is no content to
            // show, so the row keeps its previous height instead of collapsing.
            if (need <= brandCard.Padding.Vertical) return;
            // Assigning a RowStyle height triggers another layout and so another call here;
            // comparing first means the follow-up pass finds the same value and stops.
            if ((int)brandRow.Height != need) brandRow.Height = need;
        }

        /// <summary>
        /// Appends one row to layout and fills it with control. Absolute heights are scaled with
        /// Theme.S, while percentage values are passed through unchanged, e.g. Percent 100 stays
        /// 100 percent. Docking the control to Fill makes it take the whole cell.
        /// </summary>
        static void AddRow(TableLayoutPanel layout, Control control, SizeType type, int height)
        {
            layout.RowStyles.Add(new RowStyle(type, type == SizeType.Absolute ? Theme.S(height) : height));
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, 0, layout.RowStyles.Count - 1);
        }

        /// <summary>
        /// Builds the 62-pixel header. Its five-column bar holds caption, adapter combo, link chip,
        /// device-type chip and refresh; only the combo's column stretches.
        /// </summary>
        Control BuildTopBar()
        {
            Panel top = new Panel { Dock = DockStyle.Top, Height = Theme.S(62), BackColor = Theme.Surface, Padding = Theme.Pad(24, 0, 20, 0) };
            // The bottom border is drawn at Height - 1 so it stays inside the panel's client area.
            top.Paint += (s, e) => { using (Pen pen = new Pen(Theme.Border)) { e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1); } };

            // Owner-drawn at a fixed item height, so every list item and the closed box are
            // painted by DrawAdapter.
            adapters.DrawMode = DrawMode.OwnerDrawFixed;
            adapters.ItemHeight = Theme.S(26);
            adapters.Font = Theme.Ui(9.5F);
            adapters.Margin = Theme.Pad(0, 0, 12, 0);
            // BMC / AST names and MACs are longer than the combo; the opened list must be wider than the box.
            adapters.DropDownWidth = Theme.S(640);
            adapters.DrawItem += DrawAdapter;

            TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 5, Margin = Padding.Empty };
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label caption = Theme.Caption(L.T("选择网卡", "Select adapter"), Theme.Ui(10F, FontStyle.Bold), Theme.Text);
            caption.Margin = Theme.Pad(0, 0, 12, 0);
            refresh.Margin = Theme.Pad(6, 0, 0, 0);
            Control[] cells = { caption, adapters, linkChip, kindChip, refresh };
            for (int column = 0; column < cells.Length; column++)
            {
                // Column 1 takes all remaining width as a 100 percent column; every other column
                // sizes to its content.
                bar.ColumnStyles.Add(column == 1 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));
                // Left-and-right anchoring lets the combo stretch with its column; the other cells
                // stay left-aligned and vertically centred.
                cells[column].Anchor = column == 1 ? (AnchorStyles.Left | AnchorStyles.Right) : AnchorStyles.Left;
                bar.Controls.Add(cells[column], column, 0);
            }
            top.Controls.Add(bar);
            return top;
        }

        /// <summary>
        /// Paints one adapter entry as a bold name followed by a muted detail line. The closed box
        /// uses a shorter detail line than the open list.
        /// </summary>
        void DrawAdapter(object sender, DrawItemEventArgs e)
        {
            // An index of -1 falls back to the current selection, so the closed box can still show
            // the chosen adapter.
            int index = e.Index >= 0 ? e.Index : adapters.SelectedIndex;
            // The highlight applies only to rows in the open list, never to the closed edit area.
            bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            // The background is painted before the index check, so an empty or out-of-range entry
            // still gets a clean surface.
            using (SolidBrush back = new SolidBrush(selected ? Theme.Selection : Theme.Surface)) e.Graphics.FillRectangle(back, e.Bounds);
            if (index < 0 || index >= adapters.Items.Count) return;
            AdapterInfo info = adapters.Items[index] as AdapterInfo;
            // The text box is inset 6 pixels from the left, and its width is reduced by 8, leaving
            // 2 pixels on the right.
            Rectangle box = new Rectangle(e.Bounds.X + Theme.S(6), e.Bounds.Y, e.Bounds.Width - Theme.S(8), e.Bounds.Height);
            // Items that are not AdapterInfo are drawn as their ToString text, ellipsised.
            if (info == null) { TextRenderer.DrawText(e.Graphics, adapters.Items[index].ToString(), adapters.Font, box, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); return; }
            Color title = adapters.Enabled ? Theme.Text : Theme.Disabled;
            Color detail = adapters.Enabled ? Theme.Muted : Theme.Disabled;
            using (Font strongFont = new Font(adapters.Font, FontStyle.Bold))
            {
                const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                // The bold name is measured within the box size so the detail text can start right
                // after it.
                int titleWidth = TextRenderer.MeasureText(e.Graphics, L.Now(info.Name), strongFont, box.Size, flags).Width;
                TextRenderer.DrawText(e.Graphics, L.Now(info.Name), strongFont, box, title, flags | TextFormatFlags.EndEllipsis);
                // In the closed box the text is description and MAC only; list rows prepend the
                // translated state and device type.
                string detailText = ((e.State & DrawItemState.ComboBoxEdit) != 0 ? "" : L.D(info.State) + " · " + L.D(info.DeviceType) + " · ") + info.Description + "  ·  " + info.Mac;
                // The detail starts 12 scaled pixels after the name. With a 400-pixel box and a
                // 120-pixel name it starts at box.X + 132 and is 268 wide; a name wider than the
                // box clamps the width to 0.
                Rectangle detailBox = new Rectangle(box.X + titleWidth + Theme.S(12), box.Y, Math.Max(0, box.Width - titleWidth - Theme.S(12)), box.Height);
                TextRenderer.DrawText(e.Graphics, detailText, adapters.Font, detailBox, detail, flags | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Builds the bottom status row. The status text takes a 100 percent column and six
        /// auto-sized columns follow: progress, modified chip, restore, export, admin and log
        /// toggle.
        /// </summary>
        Control BuildStatusBar()
        {
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(44), BackColor = Theme.Surface, Padding = Theme.Pad(24, 0, 12, 0) };
            // The separator line is drawn at y = 0 because the bar is docked to the bottom.
            bar.Paint += (s, e) => { using (Pen pen = new Pen(Theme.Border)) { e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0); } };
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 7, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 6; i++) row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            status.Text = L.T("就绪 · 点“开始探测 IP”，再插 / 重插管理口网线", "Ready · click Start IP probe, then plug in or replug the cable");
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft;
            // AutoEllipsis trims long messages because the text shares the row with the auto-sized
            // controls.
            status.AutoEllipsis = true;
            status.ForeColor = Theme.Secondary;
            status.Font = Theme.Ui(9F);
            progress.Size = new Size(Theme.S(160), Theme.S(6));
            progress.Margin = Theme.Pad(12, 0, 12, 0);
            progress.Anchor = AnchorStyles.None;
            // The progress bar starts hidden; SelectFeaturePage and ControlsState decide when it
            // shows.
            progress.Visible = false;
            restore.Anchor = AnchorStyles.None;
            modifiedChip.Anchor = AnchorStyles.None;
            modifiedChip.Margin = Theme.Pad(0, 0, 8, 0);
            modifiedChip.Visible = restore.Visible = false;
            export.Anchor = AnchorStyles.None;
            export.Margin = Theme.Pad(8, 0, 0, 0);
            admin.Anchor = AnchorStyles.None;
            admin.Margin = Theme.Pad(8, 0, 0, 0);
            // logToggle is created here and read by ShowLog.
            logToggle = Btn(L.T("日志", "Log"), ButtonKind.Ghost, "\uE70E", ButtonSize.Small);
            logToggle.Anchor = AnchorStyles.None;
            logToggle.Margin = Theme.Pad(6, 0, 0, 0);
            // Toggles from the drawer's current visibility, so BuildLogDrawer must have run before
            // the first click.
            logToggle.Click += (s, e) => ShowLog(!logDrawer.Visible);
            // Column indices match the order in which the column styles were added: column 0 is
            // the stretching one.
            row.Controls.Add(status, 0, 0);
            row.Controls.Add(progress, 1, 0);
            row.Controls.Add(modifiedChip, 2, 0);
            row.Controls.Add(restore, 3, 0);
            row.Controls.Add(export, 4, 0);
            row.Controls.Add(admin, 5, 0);
            row.Controls.Add(logToggle, 6, 0);
            bar.Controls.Add(row);
            return bar;
        }

        Control BuildLogDrawer()
        {
            // The drawer starts hidden and 180 scaled pixels tall, docked above the status bar
            // area.
            logDrawer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(180), BackColor = Theme.Surface, Padding = Theme.Pad(24, 0, 12, 6), Visible = false };
            logDrawer.Paint += (s, e) => { using (Pen pen = new Pen(Theme.Border)) { e.Graphics.DrawLine(pen, 0, 0, logDrawer.Width, 0); } };
            FlatButton hide = Btn(L.T("收起", "Hide"), ButtonKind.Ghost, "\uE70D", ButtonSize.Small);
            hide.Click += (s, e) => ShowLog(false);
            Control title = Theme.Caption(L.T("日志", "Log"), Theme.Ui(9.5F, FontStyle.Bold), Theme.Text);
            TableLayoutPanel header = Theme.Bar(new Control[] { title }, new Control[] { hide });
            header.Dock = DockStyle.Top;
            header.Height = Theme.S(38);
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.Dock = DockStyle.Fill;
            log.BackColor = Theme.Surface;
            log.BorderStyle = BorderStyle.None;
            log.Font = Theme.Ui(9F);
            // The fill-docked log is added before the top-docked header. The header, added later,
            // is docked first, so it claims its strip and the log fills the rest.
            logDrawer.Controls.Add(log);
            logDrawer.Controls.Add(header);
            return logDrawer;
        }

        /// <summary>
        /// Shows or hides the drawer and swaps the toggle glyph to match. On show, the caret moves
        /// to the end and the box scrolls there, so the newest entries are visible.
        /// </summary>
        void ShowLog(bool visible)
        {
            logDrawer.Visible = visible;
            logToggle.Glyph = visible ? "\uE70D" : "\uE70E";
            if (visible) { log.SelectionStart = log.TextLength; log.ScrollToCaret(); }
        }

        Panel BuildListenPage()
        {
            // The page is a scrolling stack whose last card, set as FillChild below, takes the
            // leftover height.
            StackPanel page = new StackPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Ground, Padding = Theme.Pad(24, 16, 24, 16), Spacing = Theme.S(12) };
            listenPage = page;

            // The duration is limited to 10 to 600 seconds and starts at 60.
            seconds.Minimum = 10;
            seconds.Maximum = 600;
            seconds.Value = 60;
            seconds.TextAlign = HorizontalAlignment.Right;
            resultCount.AutoSize = true;
            resultCount.ForeColor = Theme.Muted;
            resultCount.Font = Theme.Ui(9F);
            resultCount.Margin = Theme.Pad(0, 0, 10, 0);

            // The result area is the part this page exists for, so it takes the remaining height.
            Card results = new Card { Padding = Theme.Pad(8), Spacing = Theme.S(6), MinimumSize = new Size(0, Theme.S(280)) };

            Card selectionCard = new Card { Fill = Theme.SelectionBar, Line = Color.Empty, Radius = Theme.S(8), Padding = Theme.Pad(12, 6, 6, 2) };
            selectionLabel = Theme.Caption("", Theme.Ui(9F), Theme.Muted);
            selOpen = Btn(L.T("打开网页", "Open web"), ButtonKind.Primary, "\uE8A7", ButtonSize.Small);
            selSsh = Btn("SSH", ButtonKind.Secondary, "\uE756", ButtonSize.Small);
            selTelnet = Btn("Telnet", ButtonKind.Secondary, "\uE756", ButtonSize.Small);
            selCopy = Btn(L.T("复制 IP", "Copy IP"), ButtonKind.Secondary, "\uE8C8", ButtonSize.Small);
            selConfigure = Btn(L.T("本机配同网段 IP…", "Add same-subnet IP…"), ButtonKind.Secondary, null, ButtonSize.Small);
            selClear = Btn(L.T("清除此网段 IP…", "Clear subnet IPs…"), ButtonKind.Secondary, null, ButtonSize.Small);
            tips.SetToolTip(selOpen, L.T("打开网页（自动选 HTTPS / HTTP），直接访问设备地址", "Open web (HTTPS or HTTP automatically) at the device's own address"));
            tips.SetToolTip(selSsh, L.T("用 PuTTY 或 Windows 自带的 ssh.exe 打开 SSH", "Open SSH in PuTTY or the ssh.exe built into Windows"));
            tips.SetToolTip(selTelnet, L.T("23 端口开放；用 PuTTY 或 Windows 自带的 telnet.exe 打开", "Port 23 is open; opens in PuTTY or the telnet.exe built into Windows"));
            // Each selection button forwards to an existing control's click, so the action logic
            // lives in one place and both entry points behave the same.
            selOpen.Click += (s, e) => browser.PerformClick();
            selSsh.Click += (s, e) => sshItem.PerformClick();
            selTelnet.Click += (s, e) => telnetItem.PerformClick();
            selCopy.Click += (s, e) => copy.PerformClick();
            selConfigure.Click += (s, e) => configure.PerformClick();
            selClear.Click += (s, e) => clearSubnet.PerformClick();

            selectionLabel.Margin = Theme.Pad(0, 0, 14, 0);
            selectionCard.Controls.Add(Theme.Flow(new Control[] { resultCount, selectionLabel, selOpen, selSsh, selTelnet, selCopy, selConfigure, selClear }));
            results.Controls.Add(selectionCard);

            grid.Dock = DockStyle.None; // cell of the surrounding flow
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Theme.StyleGrid(grid);
            // headers and weights are parallel arrays of ten entries each; a column added to one
            // needs a matching entry in the other.
            Txt[] headers = { L.T("地址 / 状态", "Address / state"), L.T("MAC", "MAC"), L.T("设备角色", "Role"), L.T("可信程度", "Confidence"), L.T("识别线索", "Identity hints"), L.T("发现依据", "Evidence"), L.T("掩码", "Mask"), L.T("VLAN", "VLAN"), L.T("次数", "Count"), L.T("MAC 注册厂商", "MAC vendor") };
            int[] weights = { 150, 150, 130, 190, 170, 200, 115, 80, 50, 130 };
            for (int i = 0; i < headers.Length; i++)
            {
                // Columns are named c0 to c9 by position.
                int column = grid.Columns.Add("c" + i, headers[i]);
                // The same weight drives both the fill share and a scaled minimum width, e.g. the
                // Evidence column gets fill weight 200 and a minimum of S(200).
                grid.Columns[column].FillWeight = weights[i];
                grid.Columns[column].MinimumWidth = Theme.S(weights[i]);
            }
            // The address and MAC columns use a monospaced font.
            grid.Columns[0].DefaultCellStyle.Font = Theme.Mono(9.5F);
            grid.Columns[1].DefaultCellStyle.Font = Theme.Mono(9F);
            // Column 3 is the Confidence column in the header list above.
            grid.CellPainting += (s, e) => PaintConfidence(grid, e, 3);
            results.Controls.Add(grid);
            results.FillChild = grid;

            results.Controls.Add(new TextBlock(L.T("双击行打开网页，右键行有更多操作。MAC 厂商只作参考，不能据此确认是 BMC。", "Double-click a row to open its web page; right-click it for more. The MAC vendor is only a hint and does not confirm a BMC."), Theme.Ui(8.5F), Theme.Muted) { Padding = Theme.Pad(6, 2, 6, 0) });

            // Run row (start / stop / duration) pinned to the top; the result history grows below it.
            Card run = new Card { Padding = Theme.Pad(14, 10, 14, 6), Spacing = Theme.S(8) };
            Label durationLabel = Theme.Caption(L.T("时长", "Duration"), Theme.Ui(9.5F), Theme.Text);
            durationLabel.Margin = Theme.Pad(8, 0, 6, 0);
            run.Controls.Add(new TailRow(new Control[] { start, stop, durationLabel, new FieldBox(seconds, null, 66), Theme.Caption(L.T("秒", "s"), Theme.Ui(9.5F), Theme.Text), Theme.VerticalRule(), ScopeNote() }));
            // AddRunLine adds further content to the run card below the controls row.
            AddRunLine(run);
            page.Controls.Add(run);
            page.Controls.Add(results);
            // The results card receives the page's remaining height.
            page.FillChild = results;
            return page;
        }

        /// <summary>
        /// Paints the grid's classification column as a tone-colored pill rather than plain text.
        /// Leaves every other column to the grid's own formatting.
        /// </summary>
        static void PaintConfidence(DataGridView view, DataGridViewCellPaintingEventArgs e, int column)
        {
            // Header cells (row -1) and other columns return without setting Handled, so the grid
            // paints them normally.
            if (e.RowIndex < 0 || e.ColumnIndex != column) return;
            // The background, including any selection highlight, is painted first.
            e.PaintBackground(e.CellBounds, true);
            // Convert.ToString turns a null value into an empty string; an empty cell gets only
            // the background and is still marked handled.
            string value = Convert.ToString(e.FormattedValue);
            if (value.Length > 0)
            {
                // Graphics state is saved and clipped to the cell so the pill cannot draw over
                // neighbouring cells, then restored afterwards.
                GraphicsState saved = e.Graphics.Save();
                e.Graphics.SetClip(e.CellBounds);
                // The width is the text measured in the grid's font plus 20 scaled pixels.
                int width = TextRenderer.MeasureText(e.Graphics, value, view.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(20);
                // The tone comes from the row's Finding when the row carries one; otherwise the
                // displayed text itself picks the tone.
                Finding finding = view.Rows[e.RowIndex].Tag as Finding;
                using (Font font = Theme.Ui(8.5F))
                Theme.Pill(e.Graphics, value, font, Theme.ConfidenceTone(finding != null ? finding.Confidence : value), e.CellBounds.Left + Theme.S(8) + width, e.CellBounds.Top + e.CellBounds.Height / 2);
                e.Graphics.Restore(saved);
            }
            // Handled stops the grid from drawing its own text over the pill.
            e.Handled = true;
        }

        // ---------------- UI helpers ----------------

        public void SelectFeaturePage(int index)
        {
            // Shows only the page at index and keeps the matching navigation button selected.
            // index must be a valid position in pages.
            currentPage = index;
            // pages can outnumber navigation buttons, so selection is only set where a button
            // exists.
            for (int i = 0; i < pages.Count; i++) { pages[i].Visible = i == index; if (i < navigation.Count) navigation[i].Selected = i == index; }
            pages[index].BringToFront();
            // Showing a page after this form has already laid out leaves newly-Fill children unpositioned.
            pages[index].PerformLayout();
            // Export is offered only on page 0.
            export.Visible = index == 0;
            // Uses the same progress rule as ControlsState: visible only while this process owns a
            // running capture with the timer on and page 0 is not showing.
            progress.Visible = backend.OwnsCapture && timer.Enabled && index != 0;
            if (index == 0) UpdateHome();
        }

        internal int SelectedFeaturePage { get { return currentPage; } }

        private void UpdatePermission()
        {
            bool administrator = Backend.IsAdmin();
            // The restart-as-admin button is hidden once the process already has administrator
            // rights.
            admin.Visible = !administrator;
            tips.SetToolTip(admin, L.T("此功能需要管理员权限，\r\n请点击此按钮重启软件。", "This feature needs administrator rights.\r\nClick this button to restart BMC Kit."));
        }
        private void Log(string message)
        {
            // Messages that arrive while or after the form is disposed are dropped.
            if (IsDisposed || Disposing) return;
            // Each line is prefixed with the local time as HH:mm:ss and ends with CRLF.
            log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + "\r\n");
        }
        /// <summary>
        /// Reports a failure three ways: a log line, the status text, and a modal warning. The log
        /// drawer is opened first if it exists and is hidden.
        /// </summary>
        private void Error(Exception ex)
        {
            Log(ex.Message);
            status.Text = L.T("操作失败 · 详见日志", "Failed · see the log");
            if (logDrawer != null && !logDrawer.Visible) ShowLog(true);
            MessageBox.Show(this, ex.Message, Brand.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Reloads the adapter list while keeping the previous choice. The selected adapter's Id is
        /// remembered, the list is rebuilt, and the item with the same Id is reselected. If that Id
        /// is gone, the first item is used. Any exception goes to Error.
        /// </summary>
        private void RefreshAdapters()
        {
            try
            {
                string selected = adapters.SelectedItem is AdapterInfo ? ((AdapterInfo)adapters.SelectedItem).Id : "";
                adapters.Items.Clear();
                foreach (AdapterInfo adapter in Backend.Adapters()) adapters.Items.Add(adapter);
                int selectedIndex = 0;
                // Every item was just added as an AdapterInfo, so the cast holds. If two items
                // share the Id, the later one wins.
                for (int i = 0; i < adapters.Items.Count; i++) if (((AdapterInfo)adapters.Items[i]).Id == selected) selectedIndex = i;
                if (adapters.Items.Count > 0) adapters.SelectedIndex = selectedIndex;
                else { linkChip.Set(L.T("未发现网卡", "No adapter"), Tone.Warn); kindChip.Set("", Tone.Neutral); status.Text = L.T("未发现可用网卡。请连接 USB 网卡后刷新。", "No usable adapter found. Connect a USB adapter and refresh."); }
                UpdatePermission();
                // Reads IsAdmin again to log the current rights next to the refresh.
                Log(L.F("已刷新网卡；当前权限：{0}", "Adapters refreshed; rights: {0}", Backend.IsAdmin() ? L.T("管理员", "administrator") : L.T("非管理员；开始采集前需以管理员重开", "not administrator; restart as admin before capturing")));
            }
            catch (Exception ex) { Error(ex); }
        }

        private void AdapterChanged()
        {
            // Refreshes everything that depends on the chosen adapter; a non-adapter selection is
            // ignored.
            AdapterInfo adapter = adapters.SelectedItem as AdapterInfo;
            if (adapter == null) return;
            AdapterTexts(adapter);
            // A stored home run for a different adapter is discarded, unless this process still
            // owns a capture.
            if (homeRun != null && homeRun.AdapterId != adapter.Id && !backend.OwnsCapture) homeRun = null;
            WatchLink();
            NetworkControls();
            DefaultsControls();
            UpdateHome();
        }

        private void AdapterTexts(AdapterInfo adapter)
        {
            // The raw State is compared with a fixed literal to pick the Ok tone; any other state
            // is Neutral.
            linkChip.Set(L.D(adapter.State), adapter.State == "已连接" ? Tone.Ok : Tone.Neutral);
            // Anything other than Physical == true gives the Neutral tone.
            kindChip.Set(L.D(adapter.DeviceType), adapter.Physical == true ? Tone.Blue : Tone.Neutral);
            // The classification-reason line is appended only when the reason is non-empty.
            tips.SetToolTip(adapters, L.F("{0}（{1} · {2}）\r\nMAC：{3}    IPv6 接口索引：{4}{5}", "{0} ({1} · {2})\r\nMAC: {3}    IPv6 interface index: {4}{5}", L.Now(adapter.Name), L.D(adapter.State), L.D(adapter.DeviceType), adapter.Mac, adapter.IfIndex, adapter.ClassificationReason.Length > 0 ? L.F("\r\n类型依据：{0}", "\r\nType based on: {0}", L.D(adapter.ClassificationReason)) : L.Mix("")));
        }

        private void Elevate(bool resumeListen = false)
        {
            AdapterInfo adapter = adapters.SelectedItem as AdapterInfo;
            // For a resumed listen the arguments are "--resume-listen", the quoted adapter Id and
            // the whole-second duration, e.g. 60. Otherwise they are empty.
            ElevationArguments = resumeListen && adapter != null ? "--resume-listen " + Backend.Quote(adapter.Id) + " " + ((int)seconds.Value) : "";
            // The arguments are set before the override runs, so a replacement handler can read
            // them.
            if (ElevationOverride != null) { ElevationOverride(resumeListen); return; }
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, ElevationArguments);
                // The runas verb with shell execute asks for elevation. This instance closes only
                // after the new process has started.
                info.Verb = "runas";
                info.UseShellExecute = true;
                Process.Start(info);
                Close();
            }
            catch (Win32Exception ex)
            {
                // Native error code 1223 is handled as the cancel case, logged only, and the
                // window stays; any other Win32Exception goes through Error.
                if (ex.NativeErrorCode == 1223) Log(L.T("已取消管理员启动，当前窗口保留。", "The administrator start was cancelled; this window stays open."));
                else Error(ex);
            }
        }

        /// <summary>
        /// Recomputes enabled and visible states from the shared flags. For example, with a capture
        /// running and not busy, start is disabled and stop enabled. Setting busy disables both.
        /// </summary>
        private void ControlsState()
        {
            bool running = backend.OwnsCapture;
            progress.Visible = running && timer.Enabled && currentPage != 0;
            DefaultsControls();
            start.Enabled = !busy && !running;
            stop.Enabled = busy ? false : (running);
            seconds.Enabled = !busy && !running && !probing;
            // The adapter choice and refresh are locked while any capture, DHCP service, probe or
            // busy operation is active.
            refresh.Enabled = adapters.Enabled = !busy && !running && !dhcpService.Running && !probing;
            admin.Enabled = !busy && !running && !dhcpService.Running && !probing && !Backend.IsAdmin();
            DirectLinkControls();
            // Export needs a report that has at least one entry.
            export.Enabled = !busy && report != null && report.Entries.Count > 0;
            SelectionChanged();
            folder.Enabled = !busy;
            UpdateHome();
        }
    }
}
