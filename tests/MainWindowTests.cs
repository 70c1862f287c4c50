/*
 * These tests drive the main window through its exposed fields. They switch between the three
 * feature pages, filter the default-IP reference table by kind, brand and search text, export the
 * visible results to CSV through the real save dialog, and normalise search text. Listed and
 * IndexOf read the grid and combo boxes back, so expectations can be built directly from
 * DefaultProfiles. Chinese is selected first because filter labels and the default file name are
 * matched literally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Each grid row carries its DefaultProfile in Tag, so this returns the shown profiles in
        /// displayed order.
        /// </summary>
        static List<DefaultProfile> Listed(MainForm form)
        {
            return form.defaultsGrid.Rows.Cast<DataGridViewRow>().Select(r => (DefaultProfile)r.Tag).ToList();
        }

        /// <summary>
        /// Combo items read as a name followed by a full-width bracketed count, so an item is found
        /// by ordinal prefix. Returns -1 when nothing matches.
        /// </summary>
        static int IndexOf(ComboBox box, string start)
        {
            return box.Items.Cast<object>().Select(x => x.ToString()).ToList().FindIndex(x => x.StartsWith(start, StringComparison.Ordinal));
        }

        [Fact]
        public void WindowReachesItsThreePagesAndFiltersTheReferenceTable()
        {
            L.Use(LanguageMode.Chinese);
            using (var form = new MainForm(true))
            {
                form.Show();
                Application.DoEvents();
                Assert.Equal(new Panel[] { form.listenPage, form.dhcpPage, form.defaultsPage }, form.pages);
                // Walks from the last page to the first so that each call actually changes the
                // page. Exactly one page is visible and one navigation entry is selected.
                for (int page = 2; page >= 0; page--)
                {
                    form.SelectFeaturePage(page);
                    Assert.Equal(page, form.SelectedFeaturePage);
                    Assert.Equal(new[] { 0, 1, 2 }.Select(i => i == page), form.pages.Select(p => p.Visible));
                    Assert.Equal(new[] { 0, 1, 2 }.Select(i => i == page), form.navigation.Select(n => n.Selected));
                }

                form.SelectFeaturePage(2);
                var all = DefaultProfiles.All;
                // With no filter, the table lists every profile in ListOrder.
                Assert.Equal(DefaultProfiles.ListOrder(all), Listed(form));
                // Storage only: the brand list then counts storage entries alone.
                form.defaultKind.SelectedIndex = IndexOf(form.defaultKind, "存储（");
                var storage = all.Where(p => p.Kind == "存储").ToList();
                Assert.Equal(DefaultProfiles.ListOrder(storage), Listed(form));
                Assert.Equal("全部品牌（" + storage.Count + "）", form.defaultBrand.Items[0].ToString());
                string brand = DefaultProfiles.Brand(storage[0]);
                form.defaultBrand.SelectedIndex = IndexOf(form.defaultBrand, brand + "（");
                Assert.All(Listed(form), p => Assert.True(p.Kind == "存储" && DefaultProfiles.Brand(p) == brand));
                // Back to every kind: the brand stays chosen and the list widens to all its entries.
                form.defaultKind.SelectedIndex = 0;
                // The brand choice survives the kind change, and the count now spans all kinds.
                Assert.StartsWith(brand + "（", form.defaultBrand.SelectedItem.ToString());
                Assert.Equal(all.Count(p => DefaultProfiles.Brand(p) == brand), Listed(form).Count);
                // A search that matches nothing empties the table and leaves nothing to probe.
                form.directLink.Checked = true;
                form.defaultSearch.Text = "no-such-model";
                Assert.Empty(Listed(form));
                Assert.False(form.scanAll.Enabled || form.scanSelected.Enabled);
                form.defaultSearch.Text = "";
                // Clearing the search brings the rows back.
                Assert.NotEmpty(Listed(form));
            }
        }

        [Fact]
        public void ExportCsvSavesTheRowsTheListShows()
        {
            L.Use(LanguageMode.Chinese);
            // A unique temp name, so repeated or parallel runs don't collide. The finally block
            // deletes it.
            string file = Path.Combine(Path.GetTempPath(), "BMCKit-export-" + Guid.NewGuid().ToString("N") + ".csv");
            using (var form = new MainForm(true))
            using (var save = new Timer { Interval = 50 })
            {
                form.Show();
                Application.DoEvents();
                // Loads a capture file so the list has devices to export.
                form.LoadPreview(Data("demo.pcapng"));
                // The save dialog is answered with this test's file name.
                save.Tick += (s, e) =>
                {
                    // The save dialog is found as the other open form with an AcceptButton. Until
                    // its file-name box shows the default name, the handler returns and retries on
                    // the next tick.
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.AcceptButton != null);
                    ComboBox name = dialog == null ? null : Descendants(dialog).OfType<ComboBox>().FirstOrDefault(c => c.Text == "BMC发现结果.csv");
                    if (name == null) return;
                    // Stopped before answering, so a later tick cannot act on the dialog again.
                    save.Stop();
                    name.Text = file;
                    dialog.AcceptButton.PerformClick();
                };
                save.Start();
                // The click blocks inside the modal save dialog. The timer still ticks in that
                // dialog's message loop, which is what lets it answer.
                form.export.PerformClick();
                try
                {
                    // Read back as UTF-8 with the program's own CSV reader, so the check covers
                    // the written format.
                    var rows = RecordStore.ReadCsv(File.ReadAllText(file, Encoding.UTF8));
                    // The device's link-local IPv6 stays hidden behind its IPv4, as in the list.
                    Assert.Contains(rows, r => r[0] == "172.23.8.66" && r[1] == "02:00:00:00:00:02");
                    Assert.DoesNotContain(rows, r => r[0] == "fe80::1234");
                    Assert.Contains("已导出当前显示的结果", form.log.Text);
                }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void SearchTextIgnoresWidthAndExtraSpaces()
        {
            // Full-width letters, digits and dots, an ideographic space, and leading, trailing and
            // doubled spaces all collapse to ASCII text with single spaces.
            Assert.Equal("iDRAC9 192.168.0.120", GuiSupport.NormalizeSearch("  ｉＤＲＡＣ９\u3000 １９２．１６８．０．１２０ "));
            // Null yields an empty string rather than an exception.
            Assert.Equal("", GuiSupport.NormalizeSearch(null));
        }
    }
}
