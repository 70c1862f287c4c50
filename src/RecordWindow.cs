/*
 * Lists saved listening records on the left and shows the selected record's results grid or
 * details text on the right. It also deletes selected records, clears all records and converts ETL
 * captures. Showing the form runs RefreshRecords, which lists records through RecordStore and
 * selects one; the selection change runs LoadSelected, which reads the record and hands the data
 * to Display. A shared sequence counter goes up on every refresh and load, so a read that finishes
 * after a newer refresh or selection is dropped. Deleting and clearing first check CaptureRunning,
 * then ask for confirmation, then refresh without selecting so their summary stays visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit
{
    /// <summary>
    /// Browser for saved listening records.
    /// </summary>
    public class RecordWindow : Form
    {
        /// <summary>
        /// Folder that RecordStore lists, reads from and clears; it is also shown to the user when
        /// there are no records.
        /// </summary>
        private readonly string directory;
        /// <summary>
        /// Passed unchanged to RecordStore.Read with every record this window loads.
        /// </summary>
        private readonly HashSet<string> locals;
        /// <summary>
        /// Takes a record's Readable path and returns an output string; a non-null result refreshes
        /// the list. When this is null the Convert button is never enabled.
        /// </summary>
        private readonly Func<string, Task<string>> convert;
        private readonly ListBox records = new ListBox();
        private readonly DataGridView results = new DataGridView();
        private readonly TextBox details = new TextBox();
        private readonly Label state = new Label();
        private readonly FlatButton convertButton;
        private readonly FlatButton clearButton;
        private readonly FlatButton deleteButton;
        private readonly Chip count = new Chip("", Tone.Neutral);
        /// <summary>
        /// Snapshot from the latest RecordStore.List call; RefreshRecords puts these same objects
        /// into the list box, so reference comparisons against SelectedItem hold.
        /// </summary>
        private List<CaptureRecord> entries = new List<CaptureRecord>();
        /// <summary>
        /// Generation counter: RefreshRecords, LoadSelected and LoadPreview all increment it, and a
        /// load only displays its data if the value it captured is still current.
        /// </summary>
        private int sequence;

        /// <summary>
        /// Counts the last listed snapshot, not the rows or items currently shown.
        /// </summary>
        public int RecordCount { get { return entries.Count; } }
        public int ResultCount { get { return results.Rows.Count; } }
        internal FlatButton ClearButton { get { return clearButton; } }
        internal FlatButton DeleteButton { get { return deleteButton; } }
        internal ListBox Records { get { return records; } }
        internal string StateText { get { return state.Text; } }

        public RecordWindow(string folder, HashSet<string> localMacs, Func<string, Task<string>> convertEtl)
        {
            directory = folder;
            locals = localMacs;
            convert = convertEtl;
            Text = L.T("管理口IP工具箱 · 历史记录", "BMC Kit · History");
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BMCKit.Icon"))
            using (Icon brand = new Icon(stream)) Icon = (Icon)brand.Clone();
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.Ui(9.5f);
            BackColor = Theme.Ground;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // Sizes are clamped to the working area of the screen under the cursor; e.g. a scaled
            // width of 1160 on a 1024-wide work area becomes 1024.
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            MinimumSize = new Size(Math.Min(Theme.S(900), work.Width), Math.Min(Theme.S(560), work.Height));
            Size = new Size(Math.Min(Theme.S(1160), work.Width), Math.Min(Theme.S(740), work.Height));

            Label caption = Theme.Caption(L.T("历史记录", "History"), Theme.Ui(15f, FontStyle.Bold), Theme.Text);
            caption.Margin = Theme.Pad(0, 0, 12, 0);
            FlatButton refresh = new FlatButton(L.T("刷新", "Refresh"), ButtonKind.Secondary, "\uE72C");
            convertButton = new FlatButton(L.T("转换并查看 ETL", "Convert and view ETL"), ButtonKind.Secondary)
            { Enabled = false, Margin = Padding.Empty };
            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(64), BackColor = Theme.Surface, Padding = Theme.Pad(24, 0, 20, 0) };
            // Draws a one-pixel divider along the header's bottom edge; the footer draws the same
            // line along its top edge.
            header.Paint += (s, e) => { using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1); };
            TableLayoutPanel headerBar = Theme.Bar(new Control[] { caption, count }, new Control[] { refresh, convertButton });
            headerBar.Dock = DockStyle.Fill;
            header.Controls.Add(headerBar);

            deleteButton = new FlatButton(L.T("清空所选记录…", "Clear selected records…"), ButtonKind.Danger) { Enabled = false };
            clearButton = new FlatButton(L.T("一键清除所有…", "Clear all…"), ButtonKind.Danger);
            FlatButton close = new FlatButton(L.T("关闭", "Close"), ButtonKind.Primary)
            { DialogResult = DialogResult.Cancel, MinWidth = Theme.S(88), Margin = Padding.Empty };
            CancelButton = close;
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(58), BackColor = Theme.Surface, Padding = Theme.Pad(24, 0, 20, 0) };
            footer.Paint += (s, e) => { using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
            TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 4, Margin = Padding.Empty };
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Column 0 (status text) takes the leftover width, and the three AutoSize columns hold
            // the delete, clear and close buttons.
            for (int i = 0; i < 3; i++) bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            state.Dock = DockStyle.Fill;
            state.TextAlign = ContentAlignment.MiddleLeft;
            state.AutoEllipsis = true;
            state.ForeColor = Theme.Muted;
            state.Font = Theme.Ui(9f);
            state.Margin = Theme.Pad(0, 0, 12, 0);
            // Anchor None keeps each button centered in its cell instead of stretched.
            deleteButton.Anchor = clearButton.Anchor = close.Anchor = AnchorStyles.None;
            bar.Controls.Add(state, 0, 0);
            bar.Controls.Add(deleteButton, 1, 0);
            bar.Controls.Add(clearButton, 2, 0);
            bar.Controls.Add(close, 3, 0);
            footer.Controls.Add(bar);

            Panel scene = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground, Padding = Theme.Pad(20, 16, 24, 16) };
            RoundPanel list = new RoundPanel { Dock = DockStyle.Left, Width = Theme.S(300), Padding = Theme.Pad(6, 8, 6, 8) };
            records.Dock = DockStyle.Fill;
            records.BorderStyle = BorderStyle.None;
            // With IntegralHeight off, the list fills its docked panel exactly instead of
            // shrinking to a whole number of items.
            records.IntegralHeight = false;
            records.BackColor = Theme.Surface;
            records.Font = Theme.Ui(9f);
            records.DrawMode = DrawMode.OwnerDrawFixed;
            records.ItemHeight = Theme.S(48);
            // Multi-selection feeds DeleteSelected; SelectedItem still returns one item, which is
            // the record that loading and converting use.
            records.SelectionMode = SelectionMode.MultiExtended;
            records.DrawItem += DrawRecord;
            list.Controls.Add(records);

            RoundPanel detail = new RoundPanel { Dock = DockStyle.Fill, Padding = Theme.Pad(14, 10, 14, 12) };
            Segmented tabs = new Segmented { Margin = Padding.Empty };
            tabs.Items.Add(L.T("地址结果", "Addresses"));
            tabs.Items.Add(L.T("记录详情", "Record details"));
            tabs.Label = item => item.ToString();
            tabs.SelectedIndex = 0;
            tabs.Relayout();
            Panel switcher = new Panel { Dock = DockStyle.Top, Height = tabs.Height + Theme.S(10) };
            switcher.Controls.Add(tabs);
            Panel card = new Panel { Dock = DockStyle.Fill };
            results.Dock = DockStyle.Fill;
            results.ReadOnly = true;
            results.AllowUserToAddRows = results.AllowUserToDeleteRows = false;
            Theme.StyleGrid(results);
            results.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            card.Controls.Add(results);
            details.Dock = DockStyle.Fill;
            details.Multiline = details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Both;
            details.WordWrap = false;
            details.BorderStyle = BorderStyle.None;
            details.BackColor = Theme.Surface;
            details.Font = Theme.Ui(9.5f);
            details.Visible = false;
            card.Controls.Add(details);
            detail.Controls.Add(card);
            detail.Controls.Add(switcher);

            // Docking is applied in reverse order of adding, so the list docks left first, then
            // the spacer, and the detail panel fills what is left; header and footer are added
            // last so they claim the top and bottom before the scene fills.
            scene.Controls.Add(detail);
            scene.Controls.Add(new Panel { Dock = DockStyle.Left, Width = Theme.S(14), BackColor = Theme.Ground });
            scene.Controls.Add(list);
            Controls.Add(scene);
            Controls.Add(footer);
            Controls.Add(header);

            refresh.Click += (s, e) => RefreshRecords();
            // The delete button follows whether anything is selected; every selection change then
            // starts a new load.
            records.SelectedIndexChanged += async (s, e) =>
            {
                deleteButton.Enabled = records.SelectedItems.Count > 0;
                await LoadSelected();
            };
            clearButton.Click += (s, e) => ClearRecords();
            deleteButton.Click += (s, e) => DeleteSelected();
            convertButton.Click += async (s, e) =>
            {
                CaptureRecord record = records.SelectedItem as CaptureRecord;
                // Without a selected record or a converter there is nothing to do, so the finally
                // block below only runs when a converter exists.
                if (record == null || convert == null) return;
                convertButton.Enabled = false;
                try
                {
                    state.Text = L.T("正在转换记录…", "Converting the record…");
                    string output = await convert(record.Readable);
                    // Passing the record name makes the refresh reselect the same record, which
                    // starts a new load of it.
                    if (output != null && !IsDisposed) RefreshRecords(record.Name);
                }
                catch (Exception ex) { if (!IsDisposed) state.Text = ex.Message; }
                finally
                {
                    // The selection may have changed during the await, so the button state is
                    // worked out again from the record selected now, and enabled only for .etl
                    // files.
                    if (!IsDisposed) convertButton.Enabled = records.SelectedItem is CaptureRecord &&
                        ((CaptureRecord)records.SelectedItem).Readable.EndsWith(".etl", StringComparison.OrdinalIgnoreCase);
                }
            };
            // Only one of the grid and the details text is visible: tab 0 shows results, tab 1
            // shows details.
            tabs.SelectedIndexChanged += (s, e) => { results.Visible = tabs.SelectedIndex == 0; details.Visible = !results.Visible; };
            // The first listing waits until the form is shown, so the records are read after the
            // window exists.
            Shown += (s, e) => RefreshRecords();
            Theme.Attach(this);
        }

        /// <summary>
        /// Owner-draw handler for each 48-unit list item: the time in bold on the top half, the
        /// record name in muted text below.
        /// </summary>
        private void DrawRecord(object sender, DrawItemEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // The background is filled before the index check, so an invalid index still clears
            // its area.
            using (SolidBrush surface = new SolidBrush(Theme.Surface))
                graphics.FillRectangle(surface, e.Bounds);
            if (e.Index < 0 || e.Index >= records.Items.Count) return;
            CaptureRecord record = records.Items[e.Index] as CaptureRecord;
            if (record == null) return;
            Rectangle item = new Rectangle(e.Bounds.X + Theme.S(2), e.Bounds.Y + Theme.S(2), e.Bounds.Width - Theme.S(4), e.Bounds.Height - Theme.S(4));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if ((e.State & DrawItemState.Selected) != 0) Theme.FillRound(graphics, Theme.Selection, item, Theme.S(8));
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // e.g. an ItemHeight of 48 gives an inner rectangle of 44 and half of 22: the time is
            // bottom-aligned in the top 22, and the name sits in the lower 20, starting 2 below
            // the middle.
            int half = item.Height / 2;
            using (Font timeFont = Theme.Ui(9.5f, FontStyle.Bold))
                TextRenderer.DrawText(graphics, record.Time.ToString("yyyy-MM-dd HH:mm:ss"), timeFont,
                    new Rectangle(item.X + Theme.S(10), item.Y, item.Width - Theme.S(16), half), Theme.Text, flags | TextFormatFlags.Bottom);
            TextRenderer.DrawText(graphics, record.Name, records.Font,
                new Rectangle(item.X + Theme.S(10), item.Y + half + Theme.S(2), item.Width - Theme.S(16), half - Theme.S(2)), Theme.Muted, flags);
        }

        /// <summary>
        /// Reloads the record list from disk; preferred picks which record to select by name, and
        /// select false leaves nothing selected so the caller's status text is kept.
        /// </summary>
        private void RefreshRecords(string preferred = "", bool select = true)
        {
            try
            {
                // Increments the counter so any read still running for the old list is ignored
                // when it finishes.
                sequence++;
                entries = RecordStore.List(directory);
                records.Items.Clear();
                records.Items.AddRange(entries.ToArray());
                count.Set(L.F("{0} 条", "{0} records", entries.Count), Tone.Info);
                clearButton.Enabled = entries.Count > 0;
                deleteButton.Enabled = false;
                if (entries.Count > 0 && select != false)
                {
                    // An empty or unknown name gives -1 and falls back to the first record;
                    // setting SelectedIndex raises the selection event that loads it.
                    int index = entries.FindIndex(x => x.Name == preferred);
                    records.SelectedIndex = index < 0 ? 0 : index;
                }
                else if (entries.Count > 0)
                {
                    // Records exist but none is selected, so the previous record's grid and
                    // details are cleared while the status text is left to the caller.
                    results.Rows.Clear();
                    results.Columns.Clear();
                    details.Text = "";
                    convertButton.Enabled = false;
                }
                else
                {
                    // With no records, the details text points to the folder where records will be
                    // saved.
                    results.Columns.Clear();
                    details.Text = L.F("暂无记录。停止监听并分析后，记录会自动保存到：\r\n{0}", "No records yet. After listening stops and is analyzed, records are saved to:\r\n{0}", directory);
                    state.Text = L.T("暂无历史记录。", "No history yet.");
                    convertButton.Enabled = false;
                }
            }
            catch (Exception ex) { state.Text = ex.Message; }
        }

        internal void ClearRecords()
        {
            // Refused while a capture is running.
            if (CaptureRunning != null && CaptureRunning()) { state.Text = L.T("正在监听，停止后才能清空记录。", "Listening is running; stop it before clearing the history."); return; }
            // The count comes from a fresh listing of the folder rather than the cached snapshot.
            int total = RecordStore.List(directory).Count;
            // Nothing on disk to clear: the view is only refreshed to match.
            if (total == 0) { RefreshRecords(); return; }
            string question = L.F("将永久删除全部 {0} 条历史记录（抓包、PCAPNG 和 CSV 文件），无法恢复。\r\n\r\n是否清空？", "All {0} records (capture, PCAPNG and CSV files) will be deleted for good; this cannot be undone.\r\n\r\nClear the history?", total);
            // ConfirmOverride, when set, replaces the message box; the default button is No, so
            // pressing Enter keeps the records.
            bool confirmed = ConfirmOverride != null ? ConfirmOverride(question) :
                MessageBox.Show(this, question, Brand.AppName, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (!confirmed) return;
            int removed;
            // Clear returns the number of files it could not delete and reports how many it
            // removed through the out parameter.
            int blocked = RecordStore.Clear(directory, out removed);
            // Refresh runs before the summary is written because it can set its own status text,
            // which would otherwise hide the result. Records left in use are not auto-selected, as
            // after a delete, so no load overwrites the summary.
            RefreshRecords("", false);
            state.Text = blocked == 0 ? L.F("已清空历史记录，删除 {0} 个文件。", "History cleared: {0} files deleted.", removed) : L.F("已删除 {0} 个文件，另有 {1} 个文件正在使用，未能删除。", "{0} files deleted; {1} files are in use and could not be deleted.", removed, blocked);
        }

        internal void DeleteSelected()
        {
            // The selection is copied before anything changes, since refreshing clears the list
            // box.
            List<CaptureRecord> selected = records.SelectedItems.Cast<object>().OfType<CaptureRecord>().ToList();
            if (selected.Count == 0) { state.Text = L.T("请先在左侧选中要删除的记录，按住 Ctrl 或 Shift 可多选。", "Select the records to delete on the left first; hold Ctrl or Shift to select several."); return; }
            // The selection is checked before the capture check, so with nothing selected the user
            // gets the selection hint first.
            if (CaptureRunning != null && CaptureRunning()) { state.Text = L.T("正在监听，停止后才能清空记录。", "Listening is running; stop it before clearing the history."); return; }
            string question = L.F("将永久删除所选的 {0} 条记录（抓包、PCAPNG 和 CSV 文件），无法恢复。\r\n\r\n是否删除？", "The {0} selected records (capture, PCAPNG and CSV files) will be deleted for good; this cannot be undone.\r\n\r\nDelete them?", selected.Count);
            bool confirmed = ConfirmOverride != null ? ConfirmOverride(question) :
                MessageBox.Show(this, question, Brand.AppName, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (!confirmed) return;
            int removed = 0, blocked = 0;
            // Each record reports its own blocked and removed file counts, which are added up for
            // one summary.
            foreach (CaptureRecord record in selected) { int part; blocked += RecordStore.Delete(record, out part); removed += part; }
            // Refreshes without selecting, as ClearRecords does, so no load replaces the summary
            // written next.
            RefreshRecords("", false);
            state.Text = blocked == 0 ? L.F("已删除所选的 {0} 条记录（{1} 个文件）。", "{0} selected records deleted ({1} files).", selected.Count, removed) : L.F("已删除 {0} 个文件，另有 {1} 个文件正在使用，未能删除。", "{0} files deleted; {1} files are in use and could not be deleted.", removed, blocked);
        }

        /// <summary>
        /// Fills the grid and details from loaded data, moving known columns to the front when an
        /// address column is present.
        /// </summary>
        private void Display(RecordData data)
        {
            int[] order = Enumerable.Range(0, data.Columns.Length).ToArray();
            Txt[] preferred = { L.T("地址 / 状态", "Address / state"), L.T("地址或状态", "Address or state"),
                L.Mix("MAC", new object[0]), L.T("可信程度", "Confidence"), L.T("掩码", "Mask"),
                L.T("设备角色", "Role"), L.Mix("VLAN", new object[0]), L.T("发现依据", "Evidence"), L.T("依据", "Basis") };
            // Matches a column header against either language of each preferred label and returns
            // its rank, or -1 if none matches.
            Func<string, int> rank = name => Array.FindIndex(preferred, p => p.Zh == name || p.En == name);
            // e.g. columns [MAC, Address / state, Notes] rank 2, 0 and unknown (999), giving order
            // [1, 0, 2]; OrderBy is stable, so unknown columns keep their original order at the
            // end.
            if (data.Columns.Any(c => rank(c) == 0 || rank(c) == 1))
                order = order.OrderBy(i => { int r = rank(data.Columns[i]); return r >= 0 ? r : 999; }).ToArray();

            results.Rows.Clear();
            results.Columns.Clear();
            // Columns get internal names c0, c1 and so on, with the original header text shown.
            for (int i = 0; i < order.Length; i++) results.Columns.Add("c" + i, data.Columns[order[i]]);
            // Each row is rearranged with the same order array as the headers.
            foreach (string[] row in data.Rows) results.Rows.Add(order.Select(i => row[i]).ToArray());
            details.Text = data.Details;
            state.Text = L.F("已显示 {0} 条历史结果 · 历史地址需重新验证；此窗口只查看记录", "Showing {0} past results · past addresses need checking again; this window only views records", data.Rows.Count);
        }

        /// <summary>
        /// Reads the selected record and shows it, keeping the result only if no newer refresh or
        /// selection came in meanwhile.
        /// </summary>
        private async Task LoadSelected()
        {
            // Captures this load's generation before the await.
            int revision = ++sequence;
            CaptureRecord record = records.SelectedItem as CaptureRecord;
            if (record == null) return;
            convertButton.Enabled = false;
            state.Text = L.T("正在读取记录…", "Reading the record…");
            try
            {
                // The store read runs on a worker thread; ReadOverride, when set, is awaited
                // directly instead.
                RecordData data = ReadOverride == null ? await Task.Run(() => RecordStore.Read(record, locals))
                    : await ReadOverride(record);
                // The data is shown only if the form is alive, no newer refresh or load has
                // started, and the same record object is still selected.
                if (!IsDisposed && revision == sequence && ReferenceEquals(record, records.SelectedItem))
                {
                    Display(data);
                    convertButton.Enabled = convert != null && record.Readable.EndsWith(".etl", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed && revision == sequence && ReferenceEquals(record, records.SelectedItem))
                {
                    results.Columns.Clear();
                    // On failure the grid is emptied and the record's Readable path is shown in
                    // the details text.
                    details.Text = record.Readable;
                    state.Text = L.F("读取失败：{0}", "Reading failed: {0}", ex.Message);
                }
            }
        }
        /// <summary>
        /// Reads the first record synchronously on the calling thread and shows it; the list box
        /// items are left unchanged.
        /// </summary>
        public void LoadPreview()
        {
            entries = RecordStore.List(directory);
            count.Set(L.F("{0} 条", "{0} records", entries.Count), Tone.Info);
            // Increments the counter so an earlier load still running cannot overwrite this
            // preview.
            if (entries.Count > 0) { sequence++; Display(RecordStore.Read(entries[0], locals)); }
        }

        /// <summary>
        /// When set and returning true, deleting and clearing are refused.
        /// </summary>
        internal Func<bool> CaptureRunning;
        internal Func<string, bool> ConfirmOverride;
        /// <summary>
        /// Replaces the background RecordStore.Read call in LoadSelected.
        /// </summary>
        internal Func<CaptureRecord, Task<RecordData>> ReadOverride;
    }
}
