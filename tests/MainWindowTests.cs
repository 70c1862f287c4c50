using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BmcKit.Tests
{
    public class MainWindowTests
    {
        static List<DefaultProfile> Listed(MainForm form)
        {
            return form.defaultsGrid.Rows.Cast<DataGridViewRow>().Select(r => (DefaultProfile)r.Tag).ToList();
        }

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
                for (int page = 2; page >= 0; page--)
                {
                    form.SelectFeaturePage(page);
                    Assert.Equal(page, form.SelectedFeaturePage);
                    Assert.Equal(new[] { 0, 1, 2 }.Select(i => i == page), form.pages.Select(p => p.Visible));
                    Assert.Equal(new[] { 0, 1, 2 }.Select(i => i == page), form.navigation.Select(n => n.Selected));
                }

                form.SelectFeaturePage(2);
                var all = DefaultProfiles.All;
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
                Assert.StartsWith(brand + "（", form.defaultBrand.SelectedItem.ToString());
                Assert.Equal(all.Count(p => DefaultProfiles.Brand(p) == brand), Listed(form).Count);
                // A search that matches nothing empties the table and leaves nothing to probe.
                form.directLink.Checked = true;
                form.defaultSearch.Text = "no-such-model";
                Assert.Empty(Listed(form));
                Assert.False(form.scanAll.Enabled || form.scanSelected.Enabled);
                form.defaultSearch.Text = "";
                Assert.NotEmpty(Listed(form));
            }
        }

        [Fact]
        public void UserGuideHasItsSevenChaptersInBothLanguages()
        {
            try
            {
                foreach (var language in new[] { LanguageMode.Chinese, LanguageMode.English })
                {
                    L.Use(language);
                    // The English text must be in the program itself, not in a satellite assembly.
                    using (var guide = new QuickGuideDialog())
                    {
                        guide.Show();
                        Application.DoEvents();
                        Assert.StartsWith(language == LanguageMode.English ? "BMC Kit 1.6.0 User guide" : "管理口IP工具箱 1.6.0 使用说明", guide.Content.Text);
                        Assert.Equal(7, guide.SectionCount);
                        Assert.True(guide.Content.Lines.Length <= 60);
                    }
                }
            }
            finally { L.Use(LanguageMode.Chinese); }
        }

        [Fact]
        public void SearchTextIgnoresWidthAndExtraSpaces()
        {
            Assert.Equal("iDRAC9 192.168.0.120", GuiSupport.NormalizeSearch("  ｉＤＲＡＣ９\u3000 １９２．１６８．０．１２０ "));
            Assert.Equal("", GuiSupport.NormalizeSearch(null));
        }
    }
}
